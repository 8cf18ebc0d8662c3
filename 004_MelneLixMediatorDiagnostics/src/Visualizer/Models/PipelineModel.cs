using System.Collections.Immutable;

namespace MelneLix.Mediator.Diagnostics.Visualizer.Models;

/// <summary>
/// A fully-inspected pipeline model for a single compilation/assembly.
/// </summary>
internal readonly struct PipelineModel : IEquatable<PipelineModel>
{
    public PipelineModel(
        string assemblyName,
        ImmutableSequence<RequestPipelineInfo> requestPipelines,
        ImmutableSequence<NotificationDispatchInfo> notifications,
        ImmutableSequence<StreamPipelineInfo> streams,
        PipelineSummary summary,
        ImmutableDictionary<string, ImmutableArray<CallSiteInfo>>? orphanCallSites = null)
    {
        AssemblyName     = assemblyName;
        RequestPipelines = requestPipelines;
        Notifications    = notifications;
        Streams          = streams;
        Summary          = summary;
        // A null orphan map becomes an empty dictionary, so the property is never null on models
        // built through this constructor.
        OrphanCallSites  = orphanCallSites ?? ImmutableDictionary<string, ImmutableArray<CallSiteInfo>>.Empty;
    }

    public string AssemblyName { get; }

    public ImmutableSequence<RequestPipelineInfo> RequestPipelines { get; }

    public ImmutableSequence<NotificationDispatchInfo> Notifications { get; }

    public ImmutableSequence<StreamPipelineInfo> Streams { get; }

    public PipelineSummary Summary { get; }

    /// <summary>
    /// Call sites that dispatch a type which is not a tracked request, notification,
    /// or stream in this assembly. Keyed by the dispatched type's display name;
    /// each value carries every observed dispatch site for that type.
    /// </summary>
    public ImmutableDictionary<string, ImmutableArray<CallSiteInfo>> OrphanCallSites { get; }

    /// <summary>
    /// Equality covers the name and the three lists only. Summary and OrphanCallSites are not
    /// compared, so models that differ only there count as equal.
    /// </summary>
    public bool Equals(PipelineModel other) =>
        AssemblyName == other.AssemblyName
        && RequestPipelines.Equals(other.RequestPipelines)
        && Notifications.Equals(other.Notifications)
        && Streams.Equals(other.Streams);

    public override bool Equals(object? obj) => obj is PipelineModel other && Equals(other);

    /// <summary>
    /// Streams is left out of the hash. Equal models still hash alike; only collisions become more
    /// likely.
    /// </summary>
    public override int GetHashCode()
    {
        unchecked
        {
            var hash = 17;
            hash = hash * 31 + (AssemblyName?.GetHashCode() ?? 0);
            hash = hash * 31 + RequestPipelines.GetHashCode();
            hash = hash * 31 + Notifications.GetHashCode();
            return hash;
        }
    }
}
