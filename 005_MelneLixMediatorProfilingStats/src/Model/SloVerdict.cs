using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// SLO verdict bucket for a per-type row, serialized as a string.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SloVerdict { None, Fast, Moderate, Slow }
