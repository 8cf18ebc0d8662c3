namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a compiled request pipeline: request → handler → pre-processors → behaviors → post-processors → exception-handlers → response.
/// </summary>
internal readonly record struct RequestPipelineInfo(
    string RequestType,
    string ResponseType,
    string ShortName,
    CqrsType CqrsType,
    HandlerInfo Handler,
    ImmutableSequence<BehaviorInfo> PreProcessors,
    ImmutableSequence<BehaviorInfo> Behaviors,
    ImmutableSequence<BehaviorInfo> PostProcessors,
    ImmutableSequence<BehaviorInfo> ExceptionHandlers,
    ImmutableSequence<CallSiteInfo> CallSites,
    PipelineMode PipelineMode,
    bool InterceptorGenerated,
    bool IsCacheable,
    string? RequestTypeFilePath,
    int? RequestTypeLine)
{
    /// <summary>Optional source-file path of the request's symbol declaration.</summary>
    public string? RequestTypeFilePath { get; } = RequestTypeFilePath;
    /// <summary>Optional declaration line number for <see cref="RequestTypeFilePath"/>.</summary>
    public int? RequestTypeLine { get; } = RequestTypeLine;

    /// <summary>Two pipelines are equal when their request and response types match.</summary>
    public bool Equals(RequestPipelineInfo other)
    {
        // Only the request and response types decide equality. Handler, processors, behaviors,
        // call sites, mode, flags and source location are ignored, so pipelines that differ only
        // there compare equal.
        return RequestType == other.RequestType && ResponseType == other.ResponseType;
    }

    /// <summary>
    /// Hashes exactly the two fields Equals compares, so equal pipelines always share a hash. A
    /// null type adds 0.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (RequestType?.GetHashCode() ?? 0);
            hash = hash * 31 + (ResponseType?.GetHashCode() ?? 0);
            return hash;
        }
    }
}
