/*
 * Provides request, stream and notification components for the profiling tests. Greet and Explode
 * carry a Log list that pre-processors, the behavior, the handler, post-processors and exception
 * handlers append to, so the order they ran in can be read back afterwards. Explode's handler
 * always throws, and the three exception handlers around it show which of them ran before one set
 * Handled. CountTo and the two Joined handlers cover the stream and notification paths.
 */
using System.Runtime.CompilerServices;
using MelneLix.Mediator.Abstractions;

// The tests' own components live outside MelneLix.Mediator.*: AddMediatorProfiling skips that
// namespace as framework components.
namespace ProfiledApp;

/// <summary>
/// With MiniMediator and registration in declaration order, one Send logs first, second, behavior,
/// handler, post, last.
/// </summary>
public sealed class Greet : IRequest<string>
{
    public List<string> Log { get; } = new();
}

public sealed class GreetHandler : IRequestHandler<Greet, string>
{
    public ValueTask<string> Handle(Greet request, CancellationToken cancellationToken)
    {
        request.Log.Add("handler");
        return ValueTask.FromResult("hello");
    }
}

/// <summary>
/// Generic, so one open-generic registration covers every request. Only a Greet is logged (through
/// the as cast), and every other request passes through unchanged.
/// </summary>
public sealed class AuditBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    public ValueTask<TResponse> Handle(TRequest request, IRequestHandler<TRequest, TResponse> next, CancellationToken cancellationToken)
    {
        (request as Greet)?.Log.Add("behavior");
        // The behavior must call next, or the handler and everything inside it never run.
        return next.Handle(request, cancellationToken);
    }
}

public sealed class FirstPreProcessor : IRequestPreProcessor<Greet>
{
    /// <summary>
    /// Returning default gives an already completed ValueTask, so the processor finishes
    /// synchronously.
    /// </summary>
    public ValueTask Process(Greet request, CancellationToken cancellationToken) { request.Log.Add("first"); return default; }
}

public sealed class SecondPreProcessor : IRequestPreProcessor<Greet>
{
    public ValueTask Process(Greet request, CancellationToken cancellationToken) { request.Log.Add("second"); return default; }
}

public sealed class GreetPostProcessor : IRequestPostProcessor<Greet, string>
{
    public ValueTask Process(Greet request, string response, CancellationToken cancellationToken) { request.Log.Add("post"); return default; }
}

public sealed class LastPostProcessor : IRequestPostProcessor<Greet, string>
{
    public ValueTask Process(Greet request, string response, CancellationToken cancellationToken) { request.Log.Add("last"); return default; }
}

public sealed class Explode : IRequest<int>
{
    public List<string> Log { get; } = new();
}

public sealed class ExplodeHandler : IRequestHandler<Explode, int>
{
    /// <summary>
    /// Throws synchronously inside Handle instead of returning a faulted ValueTask. MiniMediator
    /// calls the chain inside its try, so the exception still reaches the exception handlers.
    /// </summary>
    public ValueTask<int> Handle(Explode request, CancellationToken cancellationToken) => throw new InvalidOperationException("boom");
}

/// <summary>
/// Logs but leaves Handled false, so MiniMediator goes on to the next exception handler.
/// </summary>
public sealed class LogOnlyExceptionHandler : IRequestExceptionHandler<Explode, int>
{
    public ValueTask Handle(Explode request, Exception exception, RequestExceptionHandlerState<int> state, CancellationToken cancellationToken)
    {
        request.Log.Add("log");
        return default;
    }
}

/// <summary>
/// Setting Handled makes MiniMediator stop there and return default, which is 0 for int, instead of
/// rethrowing.
/// </summary>
public sealed class HandlingExceptionHandler : IRequestExceptionHandler<Explode, int>
{
    public ValueTask Handle(Explode request, Exception exception, RequestExceptionHandlerState<int> state, CancellationToken cancellationToken)
    {
        request.Log.Add("handle");
        state.Handled = true;
        return default;
    }
}

/// <summary>
/// Never sets Handled. MiniMediator reaches it only if it comes before HandlingExceptionHandler in
/// registration order.
/// </summary>
public sealed class LateExceptionHandler : IRequestExceptionHandler<Explode, int>
{
    public ValueTask Handle(Explode request, Exception exception, RequestExceptionHandlerState<int> state, CancellationToken cancellationToken)
    {
        request.Log.Add("late");
        return default;
    }
}

public sealed record CountTo(int N) : IStreamRequest<int>;

public sealed class CountToHandler : IStreamRequestHandler<CountTo, int>
{
    /// <summary>
    /// Yields 1 through N, so N = 3 gives 1, 2, 3, and N of 0 or less gives nothing. Task.Yield
    /// makes every item arrive after an asynchronous continuation.
    /// </summary>
    public async IAsyncEnumerable<int> Handle(CountTo request, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        for (var i = 1; i <= request.N; i++)
        {
            await Task.Yield();
            yield return i;
        }
    }
}

/// <summary>
/// Returns next's sequence unchanged, so the stream looks the same with or without this behavior.
/// </summary>
public sealed class PassThroughStreamBehavior : IStreamPipelineBehavior<CountTo, int>
{
    public IAsyncEnumerable<int> Handle(CountTo request, IStreamRequestHandler<CountTo, int> next, CancellationToken cancellationToken)
        => next.Handle(request, cancellationToken);
}

public sealed record Joined(string Name) : INotification;

public sealed class WelcomeHandler : INotificationHandler<Joined>
{
    public Task Handle(Joined notification, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed class AuditJoinHandler : INotificationHandler<Joined>
{
    /// <summary>
    /// Unlike WelcomeHandler, this handler completes asynchronously, and it fails with a
    /// TaskCanceledException if the token is cancelled during the delay.
    /// </summary>
    public Task Handle(Joined notification, CancellationToken cancellationToken) => Task.Delay(1, cancellationToken);
}
