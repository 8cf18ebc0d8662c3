using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Aggregated runtime statistics for a single pipeline call site.
/// </summary>
/// <remarks>
/// <para>
/// Quantile fields (<see cref="Distribution"/>) are derived from the per-call
/// sample list. Streaming fields (TTFI, throughput, inter-item gap, per-item
/// count) are <see langword="null"/> when no per-call sample stream is
/// available for those metrics.
/// </para>
/// </remarks>
public sealed record PipelineStat
{
    /// <summary>
    /// JSON fields are written in JsonPropertyOrder order; a new property added without the
    /// attribute gets order 0 and is written before Key. Key is the only required member.
    /// </summary>
    [JsonPropertyOrder(1)] public required string Key { get; init; }

    /// <summary>
    /// CQRS classification of the call site: "Command" / "Query" /
    /// "NotifyCommand" / "NotifyQuery" / "Notification" / "Stream" / "Unknown".
    /// </summary>
    [JsonPropertyOrder(2)] public string Cqrs { get; init; } = "Command";

    /// <summary>
    /// Counts and timings default to zero when an initializer omits them.
    /// </summary>
    [JsonPropertyOrder(3)] public int Executions { get; init; }
    [JsonPropertyOrder(4)] public int Errors { get; init; }

    [JsonPropertyOrder(5)] public double LastMs { get; init; }
    [JsonPropertyOrder(6)] public double AvgMs { get; init; }
    [JsonPropertyOrder(7)] public double MaxMs { get; init; }

    /// <summary>
    /// Defaults to Distribution.Empty instead of null, so a row built without samples still
    /// serializes a distribution object.
    /// </summary>
    [JsonPropertyOrder(8)] public Distribution Distribution { get; init; } = Distribution.Empty;

    /// <summary>
    /// ISO-8601 UTC of the most recent execution for this key.
    /// </summary>
    [JsonPropertyOrder(9)] public string LastRunTimeUtc { get; init; } = string.Empty;

    /// <summary>Streaming-only; null when no per-call sample stream is available.</summary>
    [JsonPropertyOrder(10)] public double? TtfiAvgMs { get; init; }
    /// <summary>Streaming-only; null when no per-call sample stream is available.</summary>
    [JsonPropertyOrder(11)] public double? AvgItemsPerSec { get; init; }
    /// <summary>Streaming-only; null when no per-call sample stream is available.</summary>
    [JsonPropertyOrder(12)] public double? AvgInterItemMs { get; init; }
    /// <summary>Streaming-only; null when no per-call sample stream is available.</summary>
    [JsonPropertyOrder(13)] public double? AvgItemCount { get; init; }
    /// <summary>Streaming-only; null when no per-call sample stream is available.</summary>
    [JsonPropertyOrder(14)] public int? MaxItemCount { get; init; }

    /// <summary>
    /// Notification-only: producer fan-out wall time. Null for non-notification rows.
    /// </summary>
    [JsonPropertyOrder(15)] public double? ProducerAvgMs { get; init; }
    /// <summary>Notification-only: per-handler runtime. Null for non-notification rows.</summary>
    [JsonPropertyOrder(16)] public double? ConsumerAvgMs { get; init; }
    /// <summary>Notification-only: producer minus consumer. Null for non-notification rows.</summary>
    [JsonPropertyOrder(17)] public double? OverheadAvgMs { get; init; }

    /// <summary>
    /// Rolling-window aggregate for this call site, or <c>null</c> when none
    /// was computed.
    /// </summary>
    [JsonPropertyOrder(18)] public RollingWindows? Rolling { get; init; }

    /// <summary>
    /// SLO verdict for this call site.
    /// </summary>
    [JsonPropertyOrder(19)] public SloVerdict Slo { get; init; }
}
