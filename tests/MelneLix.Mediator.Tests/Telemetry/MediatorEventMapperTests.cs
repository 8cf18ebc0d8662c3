/*
 * Checks MediatorEventMapper.Map, which builds a ProfilingEventDto from an event name, a numeric
 * event id, a timestamp and parallel arrays of payload names and values. Values arrive either as
 * invariant text or as boxed numbers and booleans, and both are accepted. A field is read by name
 * when a matching name is present; otherwise it comes from fixed positions for that event id, and
 * a payload too short for the current layout is read with an older layout that lacks the execution
 * id. The timestamp becomes a round-trip UTC string.
 */
using MelneLix.Mediator.Profiling.Telemetry;

namespace MelneLix.Mediator.Tests.Telemetry;

public class MediatorEventMapperTests
{
    private static readonly DateTime At = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void HandlerStop_with_names_and_values_as_the_event_source_writes_them()
    {
        // All six names match fields, so every value is read by name; "12.50" and "true" are
        // parsed as invariant text.
        var dto = MediatorEventMapper.Map("HandlerStop", 2, At,
            new[] { "executionId", "requestType", "handlerType", "elapsedMs", "isSuccess", "pipelineExecutionId" },
            new object[] { "e1", "GetUser", "GetUserHandler", "12.50", "true", "p1" });

        Assert.Equal(("e1", "GetUser", "GetUserHandler", 12.5, true, "p1"),
            (dto.ExecutionId, dto.RequestType, dto.HandlerType, dto.ElapsedMs, dto.IsSuccess, dto.PipelineExecutionId));
        Assert.Equal("HandlerStop", dto.EventName);
        // The timestamp uses round-trip format: seven fractional digits and a Z suffix.
        Assert.Equal("2026-12-13T10:00:00.0000000Z", dto.TimestampUtc);
    }

    [Fact]
    public void Positional_reads_take_each_field_from_its_place()
    {
        // An empty names array forces every read to be positional.
        var none = Array.Empty<string>();

        // BehaviorStop (id 4) order: execution, parent execution, request, behavior, elapsed,
        // pipeline.
        var behavior = MediatorEventMapper.Map("BehaviorStop", 4, At, none,
            new object[] { "e2", "parent", "GetUser", "AuditBehavior", "3.25", "p2" });
        Assert.Equal(("e2", "parent", "GetUser", "AuditBehavior", 3.25, "p2"),
            (behavior.ExecutionId, behavior.ParentExecutionId, behavior.RequestType, behavior.BehaviorType, behavior.ElapsedMs, behavior.PipelineExecutionId));

        // StreamCompleted (id 7) carries 15 values, ending with the pipeline id and the parent
        // pipeline id.
        var stream = MediatorEventMapper.Map("StreamCompleted", 7, At, none,
            new object[] { "s1", "ListUsers", "ListUsersHandler", "40.00", "2.00", "5", "125.00", "9.50", "12.00", "30.00", "10.00", "true", "false", "s1", "p0" });
        Assert.Equal(("s1", "ListUsers", "ListUsersHandler", 40.0, 2.0, 5, 125.0),
            (stream.ExecutionId, stream.RequestType, stream.HandlerType, stream.ElapsedMs, stream.FirstItemMs, stream.ItemCount, stream.ItemsPerSec));
        Assert.Equal((9.5, 12.0, 30.0, 10.0, true, false, "s1", "p0"),
            (stream.InterItemAvgMs, stream.MaxInterItemMs, stream.ProducerMs, stream.ConsumerMs, stream.IsSuccess, stream.IsCancelled, stream.PipelineExecutionId, stream.ParentPipelineExecutionId));

        // HandlerIndex "1" is read as an int and DispatchOffsetMs "0.75" as a double.
        var start = MediatorEventMapper.Map("NotificationHandlerStart", 12, At, none,
            new object[] { "n1", "h1", "UserCreated", "MailHandler", "1", "0.75", "p3" });
        Assert.Equal(("n1", "h1", "UserCreated", "MailHandler", 1, 0.75, "p3"),
            (start.ExecutionId, start.HandlerExecutionId, start.NotificationType, start.HandlerType, start.HandlerIndex, start.DispatchOffsetMs, start.PipelineExecutionId));
    }

    [Fact]
    public void Legacy_payload_without_execution_id_uses_the_legacy_positions()
    {
        // Four values are below the five that id 5 needs for the current layout (see
        // IsV2PayloadCount), so the older positions apply: the request type comes first and the
        // execution id stays null.
        var dto = MediatorEventMapper.Map("HandlerException", 5, At, Array.Empty<string>(),
            new object[] { "GetUser", "GetUserHandler", "InvalidOperationException", "7.00" });

        Assert.Null(dto.ExecutionId);
        Assert.Equal(("GetUser", "GetUserHandler", "InvalidOperationException", 7.0),
            (dto.RequestType, dto.HandlerType, dto.ExceptionType, dto.ElapsedMs));
    }

    [Fact]
    public void Named_value_wins_over_positional_and_boxed_values_are_taken_as_they_are()
    {
        // Only the seventh name matches a field; REQUESTTYPE matches requestType regardless of
        // case and overrides "Positional" in slot 2, while ExecutionId still comes from its
        // position.
        var named = MediatorEventMapper.Map("HandlerStop", 2, At,
            new[] { "", "", "", "", "", "", "REQUESTTYPE" },
            new object[] { "e1", "Positional", "H", "1.00", "true", "p1", "Named" });
        Assert.Equal("Named", named.RequestType);
        Assert.Equal("e1", named.ExecutionId);

        var boxed = MediatorEventMapper.Map("NotificationPublished", 6, At, Array.Empty<string>(),
            new object[] { "x1", "UserCreated", 3, 4.5, "p1", "", 0.25 });
        Assert.Equal((3, 4.5, 0.25), (boxed.HandlerCount, boxed.ElapsedMs, boxed.InstrumentationOverheadMs));

        var flag = MediatorEventMapper.Map("HandlerStop", 2, At, Array.Empty<string>(),
            new object[] { "e1", "R", "H", 2.0, false, "p1" });
        Assert.Equal((2.0, false), (flag.ElapsedMs, flag.IsSuccess));
    }
}
