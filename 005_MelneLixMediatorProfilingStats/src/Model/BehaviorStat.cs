using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Aggregated runtime statistics for one pipeline component (behavior, pre/post-processor,
/// exception handler or stream behavior) under one request type.
/// </summary>
public sealed record BehaviorStat
{
    [JsonPropertyOrder(1)] public required string BehaviorType { get; init; }

    /// <summary>"Behavior" / "Pre" / "Post" / "Exception" / "StreamBehavior".</summary>
    [JsonPropertyOrder(2)] public string Kind { get; init; } = "Behavior";

    [JsonPropertyOrder(3)] public int Count { get; init; }
    [JsonPropertyOrder(4)] public int Errors { get; init; }

    [JsonPropertyOrder(5)] public double LastMs { get; init; }
    [JsonPropertyOrder(6)] public double AvgMs { get; init; }

    /// <summary>Time the component spends itself, without what is nested inside it.</summary>
    [JsonPropertyOrder(7)] public double SelfMs { get; init; }
    [JsonPropertyOrder(8)] public int SelfSampleCount { get; init; }

    [JsonPropertyOrder(9)] public Distribution Distribution { get; init; } = Distribution.Empty;

    /// <summary>
    /// ISO-8601 UTC of the most recent run of this component.
    /// </summary>
    [JsonPropertyOrder(10)] public string? LastRunTimeUtc { get; init; }
}
