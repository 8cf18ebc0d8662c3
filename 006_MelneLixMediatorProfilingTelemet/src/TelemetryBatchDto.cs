/*
 * Defines the JSON shape of a batch of captured events and spans, together with the token, data
 * epoch, signature and dropped count that travel with it. Events are flat records whose payload is
 * split into parallel name and value arrays, and spans wrap an ActivitySpanDto plus an IsStop
 * flag. ActivitySpanDto converts to and from the ActivitySpan domain type. Array properties
 * default to empty arrays, so a newly built batch serializes them as [] rather than null.
 */
using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    /// <summary>
    /// Wire DTO for a batch of captured events and spans.
    /// <see cref="Signature"/> is an HMAC-SHA256 over the serialized batch (signature field excluded)
    /// with <see cref="Token"/> as the key.
    /// </summary>
    public sealed class TelemetryBatchDto
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("dataEpoch")]
        public long DataEpoch { get; set; }

        [JsonPropertyName("signature")]
        public string? Signature { get; set; }

        [JsonPropertyName("events")]
        public TelemetryEventRecordDto[] Events { get; set; } = System.Array.Empty<TelemetryEventRecordDto>();

        [JsonPropertyName("spans")]
        public TelemetrySpanRecordDto[] Spans { get; set; } = System.Array.Empty<TelemetrySpanRecordDto>();

        /// <summary>
        /// A plain int, so zero means no drops were reported; nothing here ties it to the lengths
        /// of Events or Spans.
        /// </summary>
        [JsonPropertyName("droppedCount")]
        public int DroppedCount { get; set; }
    }

    /// <summary>
    /// Wire shape of a captured event.
    /// Payloads are encoded as parallel name/value arrays.
    /// </summary>
    public sealed class TelemetryEventRecordDto
    {
        [JsonPropertyName("timestampTicksUtc")]
        public long TimestampTicksUtc { get; set; }

        [JsonPropertyName("eventId")]
        public int EventId { get; set; }

        [JsonPropertyName("eventName")]
        public string? EventName { get; set; }

        /// <summary>
        /// Index i of PayloadNames pairs with index i of PayloadValues, and nothing here checks
        /// that both arrays have the same length. For example, names ["a","b"] with values
        /// ["1","2"] stand for a=1 and b=2, with every value carried as a string.
        /// </summary>
        [JsonPropertyName("payloadNames")]
        public string[] PayloadNames { get; set; } = System.Array.Empty<string>();

        [JsonPropertyName("payloadValues")]
        public string[] PayloadValues { get; set; } = System.Array.Empty<string>();
    }

    public sealed class TelemetrySpanRecordDto
    {
        [JsonPropertyName("span")]
        public ActivitySpanDto Span { get; set; } = new ActivitySpanDto();

        /// <summary>
        /// Flags whether this record reports the span stopping; the span data itself is in Span
        /// either way.
        /// </summary>
        [JsonPropertyName("isStop")]
        public bool IsStop { get; set; }
    }

    /// <summary>Wire shape of an <see cref="ActivitySpan"/>; converts to/from the domain type.</summary>
    public sealed class ActivitySpanDto
    {
        [JsonPropertyName("spanId")]
        public string? SpanId { get; set; }

        [JsonPropertyName("parentSpanId")]
        public string? ParentSpanId { get; set; }

        [JsonPropertyName("traceId")]
        public string? TraceId { get; set; }

        /// <summary>
        /// Tags are string-to-string only, and the empty default makes an untagged span serialize
        /// as {}.
        /// </summary>
        [JsonPropertyName("tags")]
        public System.Collections.Generic.Dictionary<string, string> Tags { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Start and end are nullable, so a record can carry a span whose times are unset.
        /// </summary>
        [JsonPropertyName("startUnixNano")]
        public long? StartUnixNano { get; set; }

        [JsonPropertyName("endUnixNano")]
        public long? EndUnixNano { get; set; }

        [JsonPropertyName("isError")]
        public bool IsError { get; set; }

        [JsonPropertyName("exceptionType")]
        public string? ExceptionType { get; set; }

        [JsonPropertyName("spanKind")]
        public string? SpanKind { get; set; }

        public ActivitySpan ToActivitySpan()
        {
            // Passes this DTO's own Tags dictionary, not a copy, with the arguments in constructor
            // order.
            return new ActivitySpan(
                SpanId,
                ParentSpanId,
                TraceId,
                Tags,
                StartUnixNano,
                EndUnixNano,
                IsError,
                ExceptionType,
                SpanKind);
        }

        public static ActivitySpanDto FromActivitySpan(ActivitySpan span)
        {
            // Builds a new dictionary so the DTO does not share the span's collection; a span with
            // null Tags yields an empty dictionary rather than null.
            var tags = new System.Collections.Generic.Dictionary<string, string>();
            if (span.Tags != null)
            {
                // Indexer assignment rather than Add, so a repeated key keeps the last value
                // instead of throwing.
                foreach (var kv in span.Tags) tags[kv.Key] = kv.Value;
            }
            return new ActivitySpanDto
            {
                SpanId = span.SpanId,
                ParentSpanId = span.ParentSpanId,
                TraceId = span.TraceId,
                Tags = tags,
                StartUnixNano = span.StartUnixNano,
                EndUnixNano = span.EndUnixNano,
                IsError = span.IsError,
                ExceptionType = span.ExceptionType,
                SpanKind = span.SpanKind,
            };
        }
    }
}
