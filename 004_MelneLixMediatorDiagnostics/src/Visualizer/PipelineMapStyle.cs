/*
 * Holds the output settings for pipeline reports and answers which report kinds and path style
 * they select. The constructor fills in fallbacks for a missing format, a missing path style or a
 * non-positive HTML cap. The Wants* and path properties compare Format or PathStyle with strings
 * returned by SecretDecryptor.DecryptText, so the matching text is computed on each property read
 * rather than stored. Equality and hashing use the same comparers field by field, so equal styles
 * hash alike.
 */
using System;

namespace MelneLix.Mediator.Diagnostics.Visualizer;

/// <summary>
/// Output settings for the generated pipeline reports.
/// </summary>
internal readonly struct PipelineMapStyle : IEquatable<PipelineMapStyle>
{
    /// <summary>
    /// A default(PipelineMapStyle) skips this constructor, leaving Format and PathStyle null and
    /// HtmlMaxPipelines at 0, which is why the report properties check Format for null.
    /// </summary>
    public PipelineMapStyle(
        string? format,
        string? pathStyle,
        int htmlMaxPipelines,
        bool suppressInterceptors = false,
        string? licenseToken = null,
        bool enabled = true)
    {
        Format               = format ?? "Text,Json";
        PathStyle            = pathStyle ?? "Relative";
        // Any value of zero or below falls back to 500: passing 0 or -5 yields 500, while 20 stays
        // 20.
        HtmlMaxPipelines     = htmlMaxPipelines > 0 ? htmlMaxPipelines : 500;
        SuppressInterceptors = suppressInterceptors;
        LicenseToken         = licenseToken;
        Enabled              = enabled;
    }

    /// <summary>Comma-separated list of requested report formats.</summary>
    public string Format { get; }

    /// <summary>How file paths are written in reports.</summary>
    public string PathStyle { get; }

    /// <summary>Maximum number of pipelines rendered in the HTML report.</summary>
    public int HtmlMaxPipelines { get; }

    public bool SuppressInterceptors { get; }

    public string? LicenseToken { get; }

    public bool Enabled { get; }

    /// <summary>
    /// True when Format contains either decrypted string anywhere, ignoring case, so a match inside
    /// a longer comma-separated entry also counts.
    /// </summary>
    public bool WantsTextReport =>
        Format != null
        && (ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 95, 168, 234, 95, 148, 217, 148, 75, 212, 0, 82, 117, 148, 154, 222, 128, 226, 124, 109, 158, 134, 245, 129, 51, 208, 29, 31, 242, 220, 90, 11, 124, 6, 60, 197, 253, 65, 190, 197, 108, 50, 204, 187, 98, 28, 130, 107, 144 }, 271))
            || ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 16, 200, 86, 170, 108, 216, 234, 167, 13, 252, 87, 68, 187, 12, 46, 116, 147, 245, 54, 227, 136, 66, 172, 12, 175, 181, 58, 55, 158, 10, 29, 27, 28, 98, 179, 50, 138, 184, 153, 216, 44, 126, 174, 20, 107, 29, 205, 155 }, 272)));

    public bool WantsJsonReport =>
        Format != null
        && (ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 45, 170, 14, 115, 2, 197, 20, 108, 244, 1, 229, 83, 128, 153, 127, 7, 102, 163, 204, 69, 168, 15, 17, 59, 132, 125, 199, 96, 146, 194, 84, 143, 78, 179, 211, 3, 251, 72, 251, 1, 227, 253, 245, 87, 220, 81, 193, 29 }, 273))
            || ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 233, 187, 121, 69, 173, 40, 149, 68, 32, 99, 112, 226, 74, 222, 171, 101, 187, 152, 197, 93, 87, 228, 138, 193, 64, 83, 216, 217, 19, 43, 125, 128, 126, 226, 138, 125, 165, 211, 92, 78, 11, 108, 46, 213, 184, 56, 54, 214 }, 274)));

    public bool WantsHtmlReport =>
        Format != null
        && (ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 202, 151, 162, 156, 155, 112, 52, 148, 217, 38, 171, 123, 122, 164, 95, 35, 2, 78, 183, 173, 172, 240, 86, 16, 77, 103, 91, 227, 173, 85, 226, 144, 133, 122, 87, 51, 197, 29, 60, 120, 197, 100, 185, 104, 174, 24, 92, 25 }, 275))
            || ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 127, 234, 46, 255, 119, 130, 228, 3, 230, 239, 106, 84, 49, 60, 127, 96, 252, 73, 208, 12, 131, 198, 69, 94, 118, 21, 1, 8, 128, 236, 71, 184, 185, 38, 140, 125, 211, 247, 169, 236, 124, 146, 100, 103, 29, 57, 120, 158 }, 276)));

    /// <summary>
    /// Unlike the text, JSON and HTML checks, this one tests Format against a single decrypted
    /// string.
    /// </summary>
    public bool WantsMarkdownReport =>
        Format != null
        && ContainsIgnoreCase(Format, SecretDecryptor.DecryptText(new byte[] { 41, 213, 16, 168, 141, 221, 81, 124, 145, 99, 204, 244, 234, 59, 39, 192, 202, 34, 52, 87, 226, 139, 150, 199, 42, 20, 41, 72, 32, 136, 66, 222, 54, 3, 24, 8, 76, 9, 205, 224, 211, 76, 203, 63, 190, 70, 113, 237 }, 277));

    /// <summary>
    /// Each path property compares the whole PathStyle, ignoring case, with its own decrypted
    /// string, so this one is not computed as the negation of IsAbsolutePath.
    /// </summary>
    public bool IsNotAbsolutePath =>
        !string.Equals(PathStyle, SecretDecryptor.DecryptText(new byte[] { 116, 174, 160, 56, 144, 72, 215, 207, 235, 212, 2, 3, 19, 68, 208, 42, 59, 174, 203, 147, 146, 198, 12, 5, 187, 195, 246, 130, 29, 183, 138, 134, 217, 110, 10, 8, 227, 140, 241, 21, 46, 61, 4, 185, 250, 244, 240, 81 }, 278), StringComparison.OrdinalIgnoreCase);

    public bool IsAbsolutePath =>
        string.Equals(PathStyle, SecretDecryptor.DecryptText(new byte[] { 46, 139, 42, 157, 121, 99, 146, 187, 253, 157, 81, 51, 40, 77, 169, 248, 189, 128, 16, 22, 172, 101, 235, 171, 129, 110, 180, 10, 213, 75, 48, 217, 158, 200, 58, 66, 99, 94, 18, 115, 246, 188, 192, 83, 221, 156, 228, 99 }, 279), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A fresh instance is built on each read, passing the HTML cap, flags and token explicitly and
    /// the format and path style as decrypted strings.
    /// </summary>
    public static PipelineMapStyle Default =>
        new PipelineMapStyle(
            SecretDecryptor.DecryptText(new byte[] { 102, 182, 170, 240, 79, 26, 225, 101, 3, 235, 227, 40, 249, 187, 132, 55, 159, 232, 72, 40, 168, 33, 30, 220, 158, 29, 127, 45, 16, 35, 159, 43, 132, 119, 43, 175, 168, 177, 235, 254, 65, 167, 131, 13, 236, 172, 23, 124 }, 280),
            SecretDecryptor.DecryptText(new byte[] { 177, 75, 239, 236, 19, 41, 66, 54, 106, 44, 240, 204, 234, 230, 21, 68, 164, 46, 109, 15, 98, 203, 252, 15, 144, 70, 232, 134, 160, 48, 22, 202, 105, 186, 56, 69, 229, 154, 130, 150, 78, 252, 9, 53, 236, 6, 247, 181 }, 281),
            500,
            false,
            null,
            true);

    /// <summary>
    /// Format and PathStyle compare ignoring case, while LicenseToken must match exactly, so two
    /// styles differing only in token letter case are unequal.
    /// </summary>
    public bool Equals(PipelineMapStyle other) =>
        string.Equals(Format, other.Format, StringComparison.OrdinalIgnoreCase)
        && string.Equals(PathStyle, other.PathStyle, StringComparison.OrdinalIgnoreCase)
        && HtmlMaxPipelines == other.HtmlMaxPipelines
        && SuppressInterceptors == other.SuppressInterceptors
        && string.Equals(LicenseToken, other.LicenseToken, StringComparison.Ordinal)
        && Enabled == other.Enabled;

    public override bool Equals(object? obj) => obj is PipelineMapStyle other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            // Null is hashed as an empty string under the same case-insensitive comparer Equals
            // uses, which keeps equal styles on equal hashes.
            hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(Format ?? "");
            hash = hash * 31 + StringComparer.OrdinalIgnoreCase.GetHashCode(PathStyle ?? "");
            hash = hash * 31 + HtmlMaxPipelines;
            hash = hash * 31 + (SuppressInterceptors ? 1 : 0);
            hash = hash * 31 + StringComparer.Ordinal.GetHashCode(LicenseToken ?? "");
            hash = hash * 31 + (Enabled ? 1 : 0);
            return hash;
        }
    }

    /// <summary>
    /// An ordinal, case-insensitive IndexOf, so culture rules play no part in format matching.
    /// </summary>
    private static bool ContainsIgnoreCase(string source, string value) =>
        source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
}
