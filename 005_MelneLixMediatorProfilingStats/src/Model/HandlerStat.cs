using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Aggregated runtime statistics for the handler of one request type.
/// </summary>
public sealed record HandlerStat
{
    [JsonPropertyOrder(1)] public required string Key { get; init; }

    [JsonPropertyOrder(2)] public int Executions { get; init; }
    [JsonPropertyOrder(3)] public int Errors { get; init; }

    [JsonPropertyOrder(4)] public double LastMs { get; init; }
    [JsonPropertyOrder(5)] public double AvgMs { get; init; }
    [JsonPropertyOrder(6)] public double MaxMs { get; init; }

    [JsonPropertyOrder(7)] public Distribution Distribution { get; init; } = Distribution.Empty;

    /// <summary>
    /// ISO-8601 UTC of the most recent execution for this key.
    /// </summary>
    [JsonPropertyOrder(8)] public string? LastRunTimeUtc { get; init; }
}
