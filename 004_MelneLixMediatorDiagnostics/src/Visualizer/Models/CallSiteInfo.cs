namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a source location where <c>IMediator.Publish</c> or
/// <c>IMediator.CreateStream</c> is called.
/// </summary>
internal readonly struct CallSiteInfo : IEquatable<CallSiteInfo>
{
    public CallSiteInfo(
        string? filePath,
        int line,
        int column,
        string? enclosingMethod,
        string? enclosingType)
    {
        FilePath        = filePath;
        Line            = line;
        Column          = column;
        EnclosingMethod = enclosingMethod;
        EnclosingType   = enclosingType;
    }

    /// <summary>Absolute path to the source file containing the call site.</summary>
    public string? FilePath { get; }

    /// <summary>1-based line number of the call site.</summary>
    public int Line { get; }

    /// <summary>1-based column number of the call site.</summary>
    public int Column { get; }

    /// <summary>Name of the containing method (null for top-level statements).</summary>
    public string? EnclosingMethod { get; }

    /// <summary>Fully-qualified name of the containing type (null if top-level).</summary>
    public string? EnclosingType { get; }

    /// <summary>
    /// A call site is identified by position alone: file, line and column. Enclosing method and
    /// type are ignored. Two sites with null paths at the same line and column are equal.
    /// </summary>
    public bool Equals(CallSiteInfo other) =>
        FilePath == other.FilePath && Line == other.Line && Column == other.Column;

    public override bool Equals(object? obj) => obj is CallSiteInfo other && Equals(other);

    /// <summary>
    /// Mirrors Equals. A null path contributes 0, so pathless sites differ only by line and column.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (FilePath?.GetHashCode() ?? 0);
            hash = hash * 31 + Line;
            hash = hash * 31 + Column;
            return hash;
        }
    }
}
