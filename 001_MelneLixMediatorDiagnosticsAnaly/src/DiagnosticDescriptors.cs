using Microsoft.CodeAnalysis;

namespace MelneLix.Mediator.Diagnostics.Analyzers;

/// <summary>
/// Centralized diagnostic descriptors for all DSoft Mediator analyzers.
/// </summary>
internal static class DiagnosticDescriptors
{
    /// <summary>
    /// DSOFT006: CQRS command or query class declares implementation of IRequest&lt;T&gt;
    /// when ICommand&lt;T&gt; or IQuery&lt;T&gt; marker interface is semantically preferred.
    /// </summary>
    public static readonly DiagnosticDescriptor PreferCommandQueryRule = new(
        "DSOFT006",
        "Consider using ICommand<T> or IQuery<T> instead of IRequest<T>",
        "Type '{0}' implements IRequest<{1}> directly. Consider using ICommand<{1}> (write) or IQuery<{1}> (read) for CQRS semantic clarity — zero runtime cost.",
        "MelneLix.Mediator.Usage",
        DiagnosticSeverity.Info,
        isEnabledByDefault: true,
        description: "ICommand<T> and IQuery<T> extend IRequest<T> with zero overhead. Using them gives " +
            "pipeline behaviors a runtime type check (if request is ICommand / is IQuery) for " +
            "cross-cutting concerns and makes intent explicit at the type level.");

    /// <summary>
    /// DSOFT101: Send() called in loop — potential N+1 query performance issue.
    /// </summary>
    public static readonly DiagnosticDescriptor BatchSendInLoopRule = new(
        "DSOFT101",
        "Send() called in a loop (N+1 potential)",
        "'{0}' is called inside a '{1}' loop. This may cause N+1 query performance issues. " +
        "Consider using a batch query instead.",
        "MelneLix.Mediator.Diagnostics",
        DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "Calling ISender.Send() inside a loop typically indicates an N+1 query pattern. " +
        "Consider creating a batch query that accepts a collection of identifiers and returns " +
        "all results in a single handler invocation.");

    /// <summary>
    /// DSOFT103: Command handler returns a data type, violating CQRS semantics.
    /// </summary>
    public static readonly DiagnosticDescriptor CommandReturnsDataRule = new(
        "DSOFT103",
        "Command handler returns data (CQRS violation)",
        "Command '{0}' returns '{1}', which is a data type. In CQRS, commands should return only identifiers, status codes, or Unit. Consider using IQuery<{1}> instead, or change the return type to an identifier.",
        "MelneLix.Mediator.Diagnostics",
        DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "CQRS commands should not return domain data. Allowlisted return types: Unit, bool, int, long, Guid, string, types ending in 'Id', Result, Result<T>.");

    /// <summary>
    /// DSOFT104: Query handler performs write operations, violating CQRS read/write separation.
    /// </summary>
    public static readonly DiagnosticDescriptor QueryHasSideEffectsRule = new(
        "DSOFT104",
        "Query handler has side effects",
        "Query handler '{0}' invokes write method '{1}'. Query handlers should be read-only and free of side effects.",
        "MelneLix.Mediator.Diagnostics",
        DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "Query handlers implementing IQuery<TResponse> should not call write-oriented methods such as SaveChanges, Add, Remove, Update, or Delete. This violates the CQRS read/write separation principle.");

    /// <summary>
    /// DSOFT105: Pipeline behaviors registered in an order that may cause unexpected results.
    /// </summary>
    public static readonly DiagnosticDescriptor BehaviorOrderRule = new(
        "DSOFT105",
        "Behavior ordering may cause unexpected results",
        "'{0}' is registered before '{1}': {2}",
        "MelneLix.Mediator.Diagnostics",
        DiagnosticSeverity.Info,
        isEnabledByDefault: true,
        description: "Pipeline behaviors execute in registration order. Certain orderings can cause unexpected results, such as caching before validation (caching invalid results) or logging after exception handling.");

    /// <summary>
    /// DSOFT106: Handler dispatches the same request type it is handling — a
    /// direct infinite-recursion risk unless guarded by a depth or condition check.
    /// </summary>
    public static readonly DiagnosticDescriptor CircularDispatchRule = new(
        "DSOFT106",
        "Circular mediator dispatch detected",
        "Handler '{0}' dispatches its own request type '{1}' via Send(), which can cause infinite recursion at runtime",
        "MelneLix.Mediator.Diagnostics",
        DiagnosticSeverity.Warning,
        isEnabledByDefault: true,
        description: "A handler that calls ISender.Send() with its own request type can create an infinite recursion loop — it keeps dispatching to itself until a StackOverflowException occurs — unless the re-dispatch is guarded by a depth or condition check.");

    /// <summary>
    /// DSOFT107: Handler class implements bare <c>IRequestHandler&lt;TRequest, TResponse&gt;</c>
    /// when a CQRS-tagged handler interface (<c>ICommandHandler&lt;&gt;</c> /
    /// <c>IQueryHandler&lt;&gt;</c>) is semantically preferred.
    ///
    /// <para>
    /// <c>ICommandHandler&lt;TCommand, TResponse&gt;</c> and <c>IQueryHandler&lt;TQuery, TResponse&gt;</c>
    /// extend <c>IRequestHandler&lt;TRequest, TResponse&gt;</c> with zero overhead.
    /// Adopting the CQRS-tagged handler form makes the write/read role explicit at the
    /// type level: <c>ICommandHandler&lt;T, R&gt;</c> signals a state-mutating path,
    /// <c>IQueryHandler&lt;T, R&gt;</c> a read-only projection. The symmetric request-side
    /// rule is DSOFT006.
    /// </para>
    /// </summary>
    public static readonly DiagnosticDescriptor HandlerInterfaceRule = new(
        "DSOFT107",
        "Consider a CQRS handler interface instead of IRequestHandler<TRequest, TResponse>",
        "Handler '{0}' implements IRequestHandler<{1}, {2}> directly. Consider {3} for CQRS semantic clarity — zero runtime cost.",
        "MelneLix.Mediator.Usage",
        DiagnosticSeverity.Info,
        isEnabledByDefault: true,
        description: "ICommandHandler<TCommand, TResponse> and IQueryHandler<TQuery, TResponse> extend " +
            "IRequestHandler<TRequest, TResponse> with zero overhead and make the handler's write/read role " +
            "explicit at the type level. The paired code fix migrates the request and the handler together " +
            "when the request still uses bare IRequest<T>, or upgrades just the handler when the request " +
            "already carries a CQRS marker.");
}
