namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// Represents a compiled streaming pipeline: streaming request → IStreamHandler&lt;TRequest, TResponse&gt; →
/// IStreamPipelineBehavior&lt;TRequest, TResponse&gt; chain → IAsyncEnumerable&lt;TResponse&gt; terminal.
/// Stream pipelines are independent of the standard request pipeline (no pre/post-processors,
/// no exception handlers, no cache check).
/// </summary>
internal readonly record struct StreamPipelineInfo(
    string RequestType,
    string ResponseType,
    string ShortName,
    HandlerInfo Handler,
    ImmutableSequence<BehaviorInfo> StreamBehaviors,
    bool InterceptorGenerated,
    ImmutableSequence<CallSiteInfo> CallSites = default,
    string? RequestTypeFilePath = null,
    int? RequestTypeLine = null)
{
    /// <summary>The call-site list, defaulting to empty when none was provided.</summary>
    public ImmutableSequence<CallSiteInfo> CallSites { get; } = CallSites.IsEmpty ? ImmutableSequence<CallSiteInfo>.Empty : CallSites;

    /// <summary>Optional source-file path of the request's symbol declaration.</summary>
    public string? RequestTypeFilePath { get; } = RequestTypeFilePath;
    /// <summary>Optional declaration line number for <see cref="RequestTypeFilePath"/>.</summary>
    public int? RequestTypeLine { get; } = RequestTypeLine;

    /// <summary>Two stream pipelines are equal when their request and response types match.</summary>
    public bool Equals(StreamPipelineInfo other)
    {
        // Only the request and response types count, as in RequestPipelineInfo. Handler, stream
        // behaviors, call sites, interceptor flag and source location are ignored.
        return RequestType == other.RequestType && ResponseType == other.ResponseType;
    }

    /// <summary>
    /// Hashes only the two fields Equals compares, so equal stream pipelines always land on the
    /// same hash.
    /// </summary>
    public override int GetHashCode()
    {
        // Repeated multiplying by 31 can pass the int range. Unchecked makes it wrap instead of
        // throwing in a checked build.
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (RequestType?.GetHashCode() ?? 0);
            hash = hash * 31 + (ResponseType?.GetHashCode() ?? 0);
            return hash;
        }
    }
}
