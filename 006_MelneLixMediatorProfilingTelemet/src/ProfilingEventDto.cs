/*
 * Describes one profiling event as a flat JSON object whose camelCase keys are fixed by
 * JsonPropertyName attributes, so renaming a C# property does not change the wire format. One
 * class serves every kind of event: each kind fills only the fields that apply to it and leaves
 * the rest null. Only EventName and TimestampUtc are non-nullable, and both default to an empty
 * string rather than null.
 */
using System.Text.Json.Serialization;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    public sealed class ProfilingEventDto
    {
        [JsonPropertyName("eventName")]
        public string EventName { get; set; } = string.Empty;

        /// <summary>
        /// Ids are kept as plain strings rather than typed values, so any id format passes through
        /// JSON unchanged.
        /// </summary>
        [JsonPropertyName("executionId")]
        public string? ExecutionId { get; set; }

        [JsonPropertyName("parentExecutionId")]
        public string? ParentExecutionId { get; set; }

        [JsonPropertyName("pipelineExecutionId")]
        public string? PipelineExecutionId { get; set; }

        [JsonPropertyName("parentPipelineExecutionId")]
        public string? ParentPipelineExecutionId { get; set; }

        [JsonPropertyName("requestType")]
        public string? RequestType { get; set; }

        /// <summary>For Handler events: the handler implementation type name.</summary>
        [JsonPropertyName("handlerType")]
        public string? HandlerType { get; set; }

        /// <summary>For Behavior events: the behavior type name.</summary>
        [JsonPropertyName("behaviorType")]
        public string? BehaviorType { get; set; }

        /// <summary>For Publish events: the notification type name.</summary>
        [JsonPropertyName("notificationType")]
        public string? NotificationType { get; set; }

        [JsonPropertyName("exceptionType")]
        public string? ExceptionType { get; set; }

        /// <summary>
        /// Nullable doubles here and below let null mean "not measured", which stays distinct from
        /// a measured zero.
        /// </summary>
        [JsonPropertyName("elapsedMs")]
        public double? ElapsedMs { get; set; }

        /// <summary>
        /// A nullable int separates an absent count from a count of zero.
        /// </summary>
        [JsonPropertyName("handlerCount")]
        public int? HandlerCount { get; set; }

        /// <summary>
        /// A nullable bool keeps three states: true, false, and not reported.
        /// </summary>
        [JsonPropertyName("isSuccess")]
        public bool? IsSuccess { get; set; }

        [JsonPropertyName("dependencyKind")]
        public string? DependencyKind { get; set; }

        [JsonPropertyName("spanName")]
        public string? SpanName { get; set; }

        [JsonPropertyName("peerService")]
        public string? PeerService { get; set; }

        [JsonPropertyName("spanKind")]
        public string? SpanKind { get; set; }

        [JsonPropertyName("firstItemMs")]
        public double? FirstItemMs { get; set; }

        [JsonPropertyName("itemCount")]
        public int? ItemCount { get; set; }

        [JsonPropertyName("itemsPerSec")]
        public double? ItemsPerSec { get; set; }

        [JsonPropertyName("interItemAvgMs")]
        public double? InterItemAvgMs { get; set; }

        /// <summary>Maximum observed gap (ms) between consecutive items.</summary>
        [JsonPropertyName("maxInterItemMs")]
        public double? MaxInterItemMs { get; set; }

        [JsonPropertyName("producerMs")]
        public double? ProducerMs { get; set; }

        [JsonPropertyName("consumerMs")]
        public double? ConsumerMs { get; set; }

        [JsonPropertyName("isCancelled")]
        public bool? IsCancelled { get; set; }

        [JsonPropertyName("handlerExecutionId")]
        public string? HandlerExecutionId { get; set; }

        [JsonPropertyName("handlerIndex")]
        public int? HandlerIndex { get; set; }

        [JsonPropertyName("dispatchOffsetMs")]
        public double? DispatchOffsetMs { get; set; }

        [JsonPropertyName("instrumentationOverheadMs")]
        public double? InstrumentationOverheadMs { get; set; }

        /// <summary>
        /// Held as a string, not a DateTime, so the text is written exactly as the producer
        /// formatted it; nothing here parses or checks it.
        /// </summary>
        [JsonPropertyName("timestampUtc")]
        public string TimestampUtc { get; set; } = string.Empty;
    }
}
