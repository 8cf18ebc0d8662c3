using System.Globalization;

namespace MelneLix.Mediator.Profiling.Stats.Internal;

/// <summary>
/// Pure helpers for normalising type/operation names and timestamps pulled from event rows.
/// </summary>
internal static class EventText
{
    // Characters that start a generic part of a type name.
    private static readonly char[] GenericMarkers = { '<', '`' };

    /// <summary>
    /// Canonical name with everything from the first '/' stripped: "Foo.Bar/2/x" → "Foo.Bar".
    /// Null/empty is returned as empty so a row with no TypeName/OperationName still
    /// normalises cleanly.
    /// </summary>
    public static string NormName(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        int slash = raw.IndexOf('/');
        // A leading slash gives an empty name.
        return slash >= 0 ? raw.Substring(0, slash) : raw;
    }

    /// <summary>
    /// Short, readable type/operation name: strips a "global::" prefix, a "[...]" suffix,
    /// the namespace prefix, an arity tick and a generic argument block.
    /// Null/empty → "(unknown)".
    /// </summary>
    public static string ShortName(string? type)
    {
        if (string.IsNullOrEmpty(type)) return "(unknown)";

        // This removes every "global::", including any inside generic arguments.
        var s = type.Replace("global::", "");

        // Cut any bracketed suffix at '['.
        int bracket = s.IndexOf('[');
        // Cutting at the bracket first stops dots in the bracketed part from being taken as the
        // namespace separator.
        if (bracket >= 0) s = s.Substring(0, bracket);

        // Drop the namespace prefix, looking only at the part before any generic marker
        // so dots inside generic arguments are ignored.
        int marker = s.IndexOfAny(GenericMarkers);
        // Search for the dot only before the first generic marker. That way "Ns.List<Other.T>"
        // becomes "List<Other.T>" and not "T>".
        int lastDot = (marker >= 0 ? s.Substring(0, marker) : s).LastIndexOf('.');
        if (lastDot >= 0) s = s.Substring(lastDot + 1);

        // Strip an arity tick ("ImportBatchCommand`1" → "ImportBatchCommand").
        int tick = s.IndexOf('`');
        if (tick >= 0) s = s.Substring(0, tick);

        // Strip a generic argument block ("Foo<Bar>" → "Foo").
        int angle = s.IndexOf('<');
        if (angle >= 0) s = s.Substring(0, angle);

        // Stripping can leave only spaces or nothing. The result may then be empty and not
        // "(unknown)".
        return s.Trim();
    }

    /// <summary>
    /// Parse a row's TimestampUtc string.
    /// Returns false for null/empty/unparseable input.
    /// </summary>
    public static bool TryParseUtc(string? timestampUtc, out System.DateTimeOffset value)
    {
        // Invariant culture keeps parsing independent of the machine's culture settings.
        return System.DateTimeOffset.TryParse(
            timestampUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
    }
}
