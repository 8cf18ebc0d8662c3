// Does the mediator runtime's part, which the stub abstractions leave out: resolves the registered
// handler, pre- and post-processors, pipeline behaviors (first registered outermost), exception
// handlers (first that sets Handled wins), notification publisher and stream behaviors, and runs them.
// Its chain links name the handler at the end of the chain through IPipelineHandlerTypeAccessor.
// Shared by the ProfilingHost example and the tests.
using System.Runtime.CompilerServices;
using MelneLix.Mediator.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace MediatorHost;

/// <summary>
/// Each call creates its own DI scope from the root provider, so scoped services live only for that
/// one request, notification or stream and are disposed when it ends.
/// </summary>
public sealed class MiniMediator(IServiceProvider services)
{
    /// <summary>
    /// Runs the pre-processors, then the behavior chain with the handler at its end, then the
    /// post-processors. Post-processors run only after a normal result; a handled exception returns
    /// default and skips them.
    /// </summary>
    public async ValueTask<TResponse> Send<TRequest, TResponse>(TRequest request, CancellationToken cancellationToken = default)
        where TRequest : IRequest<TResponse>
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;

        // A pre-processor's exception escapes directly, because the try below covers only the
        // chain.
        foreach (var pre in provider.GetServices<IRequestPreProcessor<TRequest>>())
            await pre.Process(request, cancellationToken);

        // GetRequiredService throws if no handler is registered. By then the pre-processors have
        // already run.
        IRequestHandler<TRequest, TResponse> next = provider.GetRequiredService<IRequestHandler<TRequest, TResponse>>();
        // Wrapping in reverse puts the first-registered behavior outermost: with A and B
        // registered, B wraps the handler and A wraps B, so calls go A, B, handler.
        foreach (var behavior in provider.GetServices<IPipelineBehavior<TRequest, TResponse>>().Reverse())
            next = new BehaviorLink<TRequest, TResponse>(behavior, next);

        TResponse response;
        try
        {
            response = await next.Handle(request, cancellationToken);
        }
        catch (Exception exception)
        {
            // One state object is passed to the exception handlers in turn.
            var state = new RequestExceptionHandlerState<TResponse>();
            foreach (var handler in provider.GetServices<IRequestExceptionHandler<TRequest, TResponse>>())
            {
                await handler.Handle(request, exception, state, cancellationToken);
                // The first handler that sets Handled ends the loop, so later ones never run.
                // LogOnly, Handling, Late logs "log", "handle".
                if (state.Handled)
                    break;
            }

            // The bare throw rethrows the original exception and keeps its stack trace.
            if (!state.Handled)
                throw;
            return default!;
        }

        foreach (var post in provider.GetServices<IRequestPostProcessor<TRequest, TResponse>>())
            await post.Process(request, response, cancellationToken);
        return response;
    }

    public async Task Publish<TNotification>(TNotification notification, CancellationToken cancellationToken = default)
        where TNotification : INotification
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        // GetRequiredService throws if no INotificationPublisher is registered. How many handlers
        // run, and in what order, is left to the publisher.
        await provider.GetRequiredService<INotificationPublisher>()
            .Publish(provider.GetServices<INotificationHandler<TNotification>>(), notification, cancellationToken);
    }

    /// <summary>
    /// As an iterator, nothing runs, not even scope creation, until enumeration starts. The scope
    /// lives until the stream ends or the enumerator is disposed.
    /// </summary>
    public async IAsyncEnumerable<TResponse> CreateStream<TRequest, TResponse>(TRequest request, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        where TRequest : IStreamRequest<TResponse>
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;

        IStreamRequestHandler<TRequest, TResponse> next = provider.GetRequiredService<IStreamRequestHandler<TRequest, TResponse>>();
        foreach (var behavior in provider.GetServices<IStreamPipelineBehavior<TRequest, TResponse>>().Reverse())
            next = new StreamLink<TRequest, TResponse>(behavior, next);

        await foreach (var item in next.Handle(request, cancellationToken))
            yield return item;
    }

    /// <summary>
    /// A link reports its next's HandlerType, so the recursion runs through any number of links to
    /// the innermost handler and returns its runtime type.
    /// </summary>
    private static Type HandlerTypeOf(object next) => next is IPipelineHandlerTypeAccessor accessor ? accessor.HandlerType : next.GetType();

    /// <summary>
    /// Makes a behavior look like a handler, so the next behavior out can call it as its next.
    /// </summary>
    private sealed class BehaviorLink<TRequest, TResponse>(IPipelineBehavior<TRequest, TResponse> behavior, IRequestHandler<TRequest, TResponse> next)
        : IRequestHandler<TRequest, TResponse>, IPipelineHandlerTypeAccessor where TRequest : IRequest<TResponse>
    {
        public Type HandlerType => HandlerTypeOf(next);

        public ValueTask<TResponse> Handle(TRequest request, CancellationToken cancellationToken) => behavior.Handle(request, next, cancellationToken);
    }

    private sealed class StreamLink<TRequest, TResponse>(IStreamPipelineBehavior<TRequest, TResponse> behavior, IStreamRequestHandler<TRequest, TResponse> next)
        : IStreamRequestHandler<TRequest, TResponse>, IPipelineHandlerTypeAccessor where TRequest : IStreamRequest<TResponse>
    {
        public Type HandlerType => HandlerTypeOf(next);

        public IAsyncEnumerable<TResponse> Handle(TRequest request, CancellationToken cancellationToken) => behavior.Handle(request, next, cancellationToken);
    }
}
