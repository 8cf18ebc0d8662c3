namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>How a notification reaches its handlers.</summary>
internal enum DispatchMode
{
    Sequential,
    Parallel,
    FireAndForget,
}
