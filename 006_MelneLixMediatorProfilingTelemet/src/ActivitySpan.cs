using System.Collections.Generic;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    /// <summary>
    /// Represents a serializable and system-independent trace span.
    /// </summary>
    /// <param name="SpanId">The unique span identifier.</param>
    /// <param name="ParentSpanId">The identifier of the parent span.</param>
    /// <param name="TraceId">The distributed trace identifier.</param>
    /// <param name="Tags">Collection of diagnostic tags.</param>
    /// <param name="StartUnixNano">Span start time (UnixNano).</param>
    /// <param name="EndUnixNano">Span end time (UnixNano).</param>
    /// <param name="IsError">Indicates whether the span represents an error.</param>
    /// <param name="ExceptionType">Exception type (if any).</param>
    /// <param name="SpanKind">Span kind (client, server, internal, etc.).</param>
    public readonly record struct ActivitySpan(
        string? SpanId,
        string? ParentSpanId,
        string? TraceId,
        IReadOnlyDictionary<string, string>? Tags,
        long? StartUnixNano,
        long? EndUnixNano,
        bool IsError,
        string? ExceptionType,
        string? SpanKind
    );
}
