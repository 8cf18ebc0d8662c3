namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>Which pipeline interface a behavior implements.</summary>
internal enum PipelineInterfaceKind
{
    PipelineBehavior,
    PreProcessor,
    PostProcessor,
    ExceptionHandler,
    StreamPipelineBehavior,
}
