/*
 * Declares sample mediator components: a request and its handler, an open generic pipeline
 * behavior, a pre- and a post-processor for GetUser, a notification with two handlers, a stream
 * request with its handler, and a query whose handler writes state. Several handlers await short
 * delays.
 */
using System.Runtime.CompilerServices;
using MelneLix.Mediator.Abstractions;

namespace ProfilingHost;

// A request on bare IRequest<T>: the analyzers report DSOFT006 here.
public sealed record GetUser(int Id) : IRequest<string>;

public sealed class GetUserHandler : IRequestHandler<GetUser, string>
{
    public async ValueTask<string> Handle(GetUser request, CancellationToken cancellationToken)
    {
        await Task.Delay(5, cancellationToken);
        return $"user-{request.Id}";
    }
}

/// <summary>
/// Forwards straight to next, adding a layer without changing the request or the response.
/// </summary>
public sealed class TimingBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse> where TRequest : IRequest<TResponse>
{
    public ValueTask<TResponse> Handle(TRequest request, IRequestHandler<TRequest, TResponse> next, CancellationToken cancellationToken)
        => next.Handle(request, cancellationToken);
}

public sealed class ValidateUser : IRequestPreProcessor<GetUser>
{
    /// <summary>
    /// An Id of 0 or below throws ArgumentOutOfRangeException; a positive Id completes at once with
    /// default.
    /// </summary>
    public ValueTask Process(GetUser request, CancellationToken cancellationToken)
        => request.Id > 0 ? default : throw new ArgumentOutOfRangeException(nameof(request));
}

public sealed class AuditUser : IRequestPostProcessor<GetUser, string>
{
    public ValueTask Process(GetUser request, string response, CancellationToken cancellationToken) => default;
}

public sealed record UserSeen(int Id) : INotification;

public sealed class GreetUser : INotificationHandler<UserSeen>
{
    public Task Handle(UserSeen notification, CancellationToken cancellationToken) => Task.Delay(2, cancellationToken);
}

public sealed class CountVisit : INotificationHandler<UserSeen>
{
    public Task Handle(UserSeen notification, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed record ListUsers(int Count) : IStreamRequest<string>;

public sealed class ListUsersHandler : IStreamRequestHandler<ListUsers, string>
{
    public async IAsyncEnumerable<string> Handle(ListUsers request, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Yields Count items, user-1 to user-Count, each after a 1 ms delay; a Count of 0 or less
        // yields none.
        for (var i = 1; i <= request.Count; i++)
        {
            await Task.Delay(1, cancellationToken);
            yield return $"user-{i}";
        }
    }
}

// A query whose handler writes: the analyzers report DSOFT104 at the Add call.
public sealed record CountUsers : IQuery<int>;

public sealed class CountUsersHandler : IQueryHandler<CountUsers, int>
{
    /// <summary>
    /// _seen lives as long as the handler instance, so repeated calls on one instance return 1, 2,
    /// 3 and so on.
    /// </summary>
    private readonly List<string> _seen = new();

    public ValueTask<int> Handle(CountUsers request, CancellationToken cancellationToken)
    {
        _seen.Add(nameof(CountUsers));
        return ValueTask.FromResult(_seen.Count);
    }
}
