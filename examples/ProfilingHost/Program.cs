using MelneLix.Mediator.Abstractions;

var handler = new CountUsersHandler();
Console.WriteLine(await handler.Handle(new CountUsers(), CancellationToken.None));

// A request on bare IRequest<T>: the analyzers report DSOFT006 here.
public sealed record GetUser(int Id) : IRequest<string>;

// A query whose handler writes: the analyzers report DSOFT104 at the Add call.
public sealed record CountUsers : IQuery<int>;

public sealed class CountUsersHandler : IQueryHandler<CountUsers, int>
{
    private readonly List<string> _seen = new();

    public ValueTask<int> Handle(CountUsers request, CancellationToken cancellationToken)
    {
        _seen.Add(nameof(CountUsers));
        return ValueTask.FromResult(_seen.Count);
    }
}
