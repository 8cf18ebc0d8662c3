// Stand-in for the mediator runtime's abstractions (assembly MelneLix.Mediator.Abstractions), which
// no registry serves. It holds only the interfaces that this toolkit's code, the generated profiling
// code, the tests and the examples use, with the generic constraints the generated code declares.
// Interfaces only: there is no dispatcher; the examples and tests do the mediator's part.
namespace MelneLix.Mediator.Abstractions;

public interface IRequest<TResponse> { }

public interface ICommand<TResponse> : IRequest<TResponse> { }

public interface IQuery<TResponse> : IRequest<TResponse> { }

public interface IRequestHandler<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    ValueTask<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

public interface ICommandHandler<TCommand, TResponse> : IRequestHandler<TCommand, TResponse>
    where TCommand : ICommand<TResponse> { }

public interface IQueryHandler<TQuery, TResponse> : IRequestHandler<TQuery, TResponse>
    where TQuery : IQuery<TResponse> { }

public interface IPipelineBehavior<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    ValueTask<TResponse> Handle(TRequest request, IRequestHandler<TRequest, TResponse> next, CancellationToken cancellationToken);
}

public interface IStreamRequest<TResponse> { }

public interface IStreamRequestHandler<TRequest, TResponse> where TRequest : IStreamRequest<TResponse>
{
    IAsyncEnumerable<TResponse> Handle(TRequest request, CancellationToken cancellationToken);
}

public interface IStreamPipelineBehavior<TRequest, TResponse> where TRequest : IStreamRequest<TResponse>
{
    IAsyncEnumerable<TResponse> Handle(TRequest request, IStreamRequestHandler<TRequest, TResponse> next, CancellationToken cancellationToken);
}

public interface IRequestExceptionHandler<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    ValueTask Handle(TRequest request, Exception exception, RequestExceptionHandlerState<TResponse> state, CancellationToken cancellationToken);
}

public sealed class RequestExceptionHandlerState<TResponse>
{
    public bool Handled { get; set; }
}

public interface IRequestPreProcessor<TRequest>
{
    ValueTask Process(TRequest request, CancellationToken cancellationToken);
}

public interface IRequestPostProcessor<TRequest, TResponse>
{
    ValueTask Process(TRequest request, TResponse response, CancellationToken cancellationToken);
}

public interface INotification { }

public interface INotificationHandler<TNotification> where TNotification : INotification
{
    Task Handle(TNotification notification, CancellationToken cancellationToken);
}

public interface INotificationPublisher
{
    Task Publish<TNotification>(IEnumerable<INotificationHandler<TNotification>> handlers, TNotification notification, CancellationToken cancellationToken)
        where TNotification : INotification;
}

public interface IPipelineHandlerTypeAccessor
{
    Type HandlerType { get; }
}
