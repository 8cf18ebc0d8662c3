namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a request, notification, or stream handler discovered in source code.
/// </summary>
internal readonly struct HandlerInfo : IEquatable<HandlerInfo>
{
    public HandlerInfo(
        string typeName,
        string shortName,
        string? filePath,
        int? line,
        bool isExternal,
        string? assemblyName,
        bool isSelfHandling,
        ServiceLifetime lifetime)
    {
        TypeName        = typeName;
        ShortName       = shortName;
        FilePath        = filePath;
        Line            = line;
        IsExternal      = isExternal;
        AssemblyName    = assemblyName;
        IsSelfHandling  = isSelfHandling;
        Lifetime        = lifetime;
    }

    /// <summary>Fully-qualified type name of the handler class.</summary>
    public string TypeName { get; }

    /// <summary>Display name (short name) suitable for diagrams.</summary>
    public string ShortName { get; }

    /// <summary>Absolute path to the source file where the handler class is declared.</summary>
    public string? FilePath { get; }

    /// <summary>1-based line number of the handler class declaration.</summary>
    public int? Line { get; }

    /// <summary>Whether the handler was found in a referenced (external) assembly.</summary>
    public bool IsExternal { get; }

    /// <summary>Name of the assembly if <see cref="IsExternal"/> is true.</summary>
    public string? AssemblyName { get; }

    /// <summary>Whether the handler is self-handling.</summary>
    public bool IsSelfHandling { get; }

    /// <summary>Registered lifetime.</summary>
    public ServiceLifetime Lifetime { get; }

    /// <summary>
    /// Identity is TypeName plus the external and self-handling flags. The same type seen both
    /// locally and externally counts as two handlers. Lifetime, location and assembly name are
    /// ignored.
    /// </summary>
    public bool Equals(HandlerInfo other) =>
        TypeName == other.TypeName && IsExternal == other.IsExternal && IsSelfHandling == other.IsSelfHandling;

    public override bool Equals(object? obj) => obj is HandlerInfo other && Equals(other);

    /// <summary>
    /// Hashes the same three fields Equals compares, so equal handlers always land in the same
    /// bucket.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (TypeName?.GetHashCode() ?? 0);
            hash = hash * 31 + IsExternal.GetHashCode();
            hash = hash * 31 + IsSelfHandling.GetHashCode();
            return hash;
        }
    }
}
