namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>How much of the pipeline a request goes through.</summary>
internal enum PipelineMode
{
    /// <summary>Straight to the handler, with no behaviors or processors.</summary>
    PassThrough,

    /// <summary>Pipeline behaviors around the handler, no processors or exception handlers.</summary>
    BehaviorsOnly,

    /// <summary>Behaviors together with pre/post processors or exception handlers.</summary>
    FullPipeline,
}
