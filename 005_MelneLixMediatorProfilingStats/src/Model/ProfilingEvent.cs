/*
 * Carries one profiling event as an immutable record where only EventName must be set at
 * construction; every other field is nullable, so a value the source omits stays null instead of
 * becoming zero or false.
 */
namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// One event from the dispatcher's JSONL stream. Property names follow the dispatcher's
/// PascalCase convention exactly. No <see cref="System.Text.Json.Serialization.JsonPropertyNameAttribute"/>.
/// </summary>
public sealed record ProfilingEvent
{
    public required string EventName { get; init; }
    /// <summary>
    /// Held as raw text rather than a DateTime, so parsing happens wherever the timestamp is read.
    /// </summary>
    public string? TimestampUtc { get; init; }
    public string? RequestType { get; init; }
    public string? HandlerType { get; init; }
    public string? BehaviorType { get; init; }
    public string? NotificationType { get; init; }
    public string? ExecutionId { get; init; }
    public string? ParentExecutionId { get; init; }
    public string? PipelineExecutionId { get; init; }
    public string? HandlerExecutionId { get; init; }

    /// <summary>
    /// A missing elapsed time stays null, distinct from a measured 0 ms.
    /// </summary>
    public double? ElapsedMs { get; init; }
    public bool? IsSuccess { get; init; }
    public bool? IsCancelled { get; init; }
    public int? HandlerIndex { get; init; }
    public double? DispatchOffsetMs { get; init; }
    public double? InstrumentationOverheadMs { get; init; }

    /// <summary>
    /// These stream measurements are nullable like the rest, so events without them leave each one
    /// null.
    /// </summary>
    public double? FirstItemMs { get; init; }
    public int? ItemCount { get; init; }
    public double? ItemsPerSec { get; init; }
    public double? InterItemAvgMs { get; init; }
    public double? MaxInterItemMs { get; init; }
    public double? ProducerMs { get; init; }
    public double? ConsumerMs { get; init; }
}
