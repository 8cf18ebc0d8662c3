/*
 * Handles CreateOrder by returning a new Guid at once, ignoring the request's fields and doing no
 * awaited work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelneLix.Mediator.Abstractions;

namespace Shop.Orders;

public sealed class CreateOrderHandler : IRequestHandler<CreateOrder, Guid>
{
    public ValueTask<Guid> Handle(CreateOrder request, CancellationToken cancellationToken)
        => ValueTask.FromResult(Guid.NewGuid());
}
