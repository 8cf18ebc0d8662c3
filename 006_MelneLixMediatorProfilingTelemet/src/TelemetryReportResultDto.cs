/*
 * Maps the JSON reply to a report: an acceptance flag, counts of ingested events and spans, the
 * data epoch and an optional reason, each under an explicit camelCase key.
 */
using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    public sealed class TelemetryReportResultDto
    {
        [JsonPropertyName("accepted")]
        public bool Accepted { get; set; }

        [JsonPropertyName("ingestedEvents")]
        public int IngestedEvents { get; set; }

        [JsonPropertyName("ingestedSpans")]
        public int IngestedSpans { get; set; }

        [JsonPropertyName("dataEpoch")]
        public long DataEpoch { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }
}
