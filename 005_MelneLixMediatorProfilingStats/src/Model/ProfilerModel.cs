namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Top-level loaded profile. Holds every aggregation the analyzer produces.
/// </summary>
public sealed record ProfilerModel
{
    /// <summary>Supported profiling-schema major version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a model built in code without setting it reports the
    /// supported major version. Because this is a record, two models that differ only in this
    /// number compare unequal. Only a major version is held; there is no minor component.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Latency budget the SLO panel uses for the "% within budget" metric. Set by
    /// <see cref="ProfilerOptions.LatencyBudgetP99Ms"/>.
    /// </summary>
    public double LatencyBudgetP99Ms { get; init; }

    /// <summary>One row per unique request type. Cross-pipeline aggregate.</summary>
    public IReadOnlyList<PipelineStat> Pipelines { get; init; } = Array.Empty<PipelineStat>();

    /// <summary>Per-request-type behavior breakdown.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<BehaviorStat>> BehaviorsByPipeline { get; init; } = new Dictionary<string, IReadOnlyList<BehaviorStat>>();

    /// <summary>
    /// Mean inclusive time of each pipeline's terminal handler, keyed by request type.
    /// </summary>
    public IReadOnlyDictionary<string, double> HandlerInclusiveByPipeline { get; init; } = new Dictionary<string, double>();

    /// <summary>Per-request-type streaming-pipeline behavior breakdown.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<StreamBehaviorStat>> StreamBehaviorsByPipeline { get; init; } = new Dictionary<string, IReadOnlyList<StreamBehaviorStat>>();

    /// <summary>Per-handler-type aggregates.</summary>
    public IReadOnlyList<HandlerStat> Handlers { get; init; } = Array.Empty<HandlerStat>();

    /// <summary>Per-notification-type handler fan-out distributions.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<NotificationHandlerStat>> NotificationFanout { get; init; } = new Dictionary<string, IReadOnlyList<NotificationHandlerStat>>();

    /// <summary>Rolling-window aggregates.</summary>
    public RollingWindows Rolling { get; init; } = default!;

    /// <summary>Load-wide summary header metrics.</summary>
    public SummaryStat Summary { get; init; } = SummaryStat.Empty;
}
