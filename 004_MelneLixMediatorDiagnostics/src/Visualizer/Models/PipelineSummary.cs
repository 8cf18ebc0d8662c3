/*
 * Carries eighteen pipeline counts as one immutable value whose equality and hash consider only a
 * few headline counts, so summaries differing elsewhere compare equal.
 */
namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>Aggregate statistics over the parsed request, notification and stream pipelines.</summary>
internal readonly record struct PipelineSummary(
    int RequestPipelineCount,
    int NotificationTypeCount,
    int StreamPipelineCount,
    int BehaviorCount,
    int PreProcessorCount,
    int PostProcessorCount,
    int ExceptionHandlerCount,
    int CallSiteCount,
    int SelfHandlingCount,
    int ExternalHandlerCount,
    int CommandCount,
    int QueryCount,
    int GenericRequestCount,
    int PassThroughCount,
    int BehaviorsOnlyCount,
    int FullPipelineCount,
    int CacheableCount,
    int InterceptorGeneratedCount)
{
    public bool Equals(PipelineSummary other)
    {
        // Checks six of the eighteen counts, so two summaries differing only in, say, CommandCount
        // or CacheableCount are equal.
        return RequestPipelineCount == other.RequestPipelineCount
            && NotificationTypeCount == other.NotificationTypeCount
            && StreamPipelineCount == other.StreamPipelineCount
            && BehaviorCount == other.BehaviorCount
            && CallSiteCount == other.CallSiteCount
            && InterceptorGeneratedCount == other.InterceptorGeneratedCount;
    }

    public override int GetHashCode()
    {
        // Overflow wraps instead of throwing when counts get large.
        unchecked
        {
            var hash = 17;
            // Hashes five of the counts Equals checks; keep these a subset of the Equals fields so
            // equal values always share a hash. Example: RequestPipelineCount 3 gives 17*31+3 =
            // 530.
            hash = hash * 31 + RequestPipelineCount;
            hash = hash * 31 + NotificationTypeCount;
            hash = hash * 31 + StreamPipelineCount;
            hash = hash * 31 + BehaviorCount;
            hash = hash * 31 + InterceptorGeneratedCount;
            return hash;
        }
    }
}
