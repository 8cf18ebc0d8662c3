using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Timing distribution of a set of samples; percentiles are taken by nearest rank.
/// </summary>
public sealed record Distribution
{
    /// <summary>No samples: every field is zero.</summary>
    public static readonly Distribution Empty = new();

    [JsonPropertyOrder(1)] public int SampleCount { get; init; }
    [JsonPropertyOrder(2)] public double MeanMs { get; init; }
    [JsonPropertyOrder(3)] public double P50Ms { get; init; }
    [JsonPropertyOrder(4)] public double P95Ms { get; init; }
    [JsonPropertyOrder(5)] public double P99Ms { get; init; }
    [JsonPropertyOrder(6)] public double MaxMs { get; init; }
}
