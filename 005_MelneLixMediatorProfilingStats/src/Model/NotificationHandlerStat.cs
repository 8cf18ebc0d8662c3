/*
 * Immutable record of aggregated timing and error counts for one notification and handler pairing,
 * serialized to JSON with properties written in the order their JsonPropertyOrder numbers give.
 */
using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Aggregated runtime statistics for a single (notification, handler) pair.
/// </summary>
public sealed record NotificationHandlerStat
{
    /// <summary>
    /// Both type names are required, so every object initializer must set them.
    /// </summary>
    [JsonPropertyOrder(1)] public required string NotificationType { get; init; }
    [JsonPropertyOrder(2)] public required string HandlerType { get; init; }

    [JsonPropertyOrder(3)] public int Invocations { get; init; }
    [JsonPropertyOrder(4)] public int Errors { get; init; }

    [JsonPropertyOrder(5)] public double AvgDurationMs { get; init; }
    [JsonPropertyOrder(6)] public double P50DurationMs { get; init; }
    [JsonPropertyOrder(7)] public double P95DurationMs { get; init; }
    [JsonPropertyOrder(8)] public double MaxDurationMs { get; init; }
    [JsonPropertyOrder(9)] public double AvgDispatchOffsetMs { get; init; }
    [JsonPropertyOrder(10)] public double MaxDispatchOffsetMs { get; init; }

    /// <summary>
    /// Neither required nor initialized, so it stays null unless whoever creates the record sets
    /// it.
    /// </summary>
    [JsonPropertyOrder(11)] public string LastRunUtc { get; init; }
}
