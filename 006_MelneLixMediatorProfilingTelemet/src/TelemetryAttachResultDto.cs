/*
 * Maps a JSON result with an acceptance flag, a long dataEpoch value and an optional reason that
 * is null when absent.
 */
using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    public sealed class TelemetryAttachResultDto
    {
        [JsonPropertyName("accepted")]
        public bool Accepted { get; set; }

        [JsonPropertyName("dataEpoch")]
        public long DataEpoch { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }
}
