using System;
using MelneLix.Mediator.Abstractions;

namespace Shop.Orders;

/// <summary>Places an order and returns its id.</summary>
public sealed record CreateOrder(string Customer, decimal Total) : IRequest<Guid>;
