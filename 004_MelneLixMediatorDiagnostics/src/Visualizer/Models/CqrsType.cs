namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>CQRS kind of a request: ICommand, IQuery or a bare IRequest.</summary>
internal enum CqrsType
{
    Command,
    Query,
    GenericRequest,
}
