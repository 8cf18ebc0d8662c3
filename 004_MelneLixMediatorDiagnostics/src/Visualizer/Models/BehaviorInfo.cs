namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a single pipeline behavior (interceptor) discovered in source code.
/// </summary>
internal readonly struct BehaviorInfo : IEquatable<BehaviorInfo>
{
    /// <summary>
    /// Values are stored as given with no checks. Order 0 is used both for an explicit 0 and for no
    /// declared order.
    /// </summary>
    public BehaviorInfo(
        string typeName,
        string shortName,
        PipelineInterfaceKind kind,
        bool isOpenGeneric,
        int order,
        string? closedTypeName,
        ServiceLifetime lifetime,
        string? filePath,
        int? line)
    {
        TypeName = typeName;
        ShortName = shortName;
        Kind = kind;
        IsOpenGeneric = isOpenGeneric;
        Order = order;
        ClosedTypeName = closedTypeName;
        Lifetime = lifetime;
        FilePath = filePath;
        Line = line;
    }

    /// <summary>Fully-qualified type name of the behavior class.</summary>
    public string TypeName { get; }

    /// <summary>Display name (short).</summary>
    public string ShortName { get; }

    /// <summary>Which pipeline interface it implements.</summary>
    public PipelineInterfaceKind Kind { get; }

    /// <summary>Whether the type is declared as an open generic (e.g., LoggingBehavior&lt;TRequest, TResponse&gt;).</summary>
    public bool IsOpenGeneric { get; }

    /// <summary>Explicit order value (0 if not declared).</summary>
    public int Order { get; }

    /// <summary>
    /// Closed type arguments extracted from the base interface (e.g., "string, int").
    /// Null for open-generic behaviors.
    /// </summary>
    public string? ClosedTypeName { get; }

    /// <summary>Lifetime as registered by the source generator.</summary>
    public ServiceLifetime Lifetime { get; }

    /// <summary>Absolute path to the source file where the behavior class is declared.</summary>
    public string? FilePath { get; }

    /// <summary>1-based line number of the behavior class declaration.</summary>
    public int? Line { get; }

    /// <summary>
    /// Identity is TypeName, Kind and Order. The same class with two Order values counts as two
    /// behaviors. ShortName, lifetime, closed arguments and location are ignored.
    /// </summary>
    public bool Equals(BehaviorInfo other) =>
        TypeName == other.TypeName && Kind == other.Kind && Order == other.Order;

    public override bool Equals(object? obj) => obj is BehaviorInfo other && Equals(other);

    /// <summary>
    /// Hashes exactly the fields Equals compares. Kind is mixed in by its integer value.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (TypeName?.GetHashCode() ?? 0);
            hash = hash * 31 + (int)Kind;
            hash = hash * 31 + Order;
            return hash;
        }
    }
}
