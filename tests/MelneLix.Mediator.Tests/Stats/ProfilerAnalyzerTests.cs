/*
 * Feeds hand-built ProfilingEvent records to ProfilerAnalyzer and checks the model derived from
 * them: pipeline and handler rows, behavior self time, stream behaviors, notification fanout,
 * rolling windows, SLO verdicts and the summary. Each event starts from E with only an event name
 * and is filled in with a with expression, so a test sets just the fields the rule under test
 * reads. A fixed Now goes into ProfilerOptions together with a latency budget, and At turns an
 * offset before Now into a timestamp string, so window and "latest" checks don't depend on the
 * clock. Other tests exercise PipelineElapsedResolver, JSONL loading and EventText.ShortName
 * directly.
 */
using System.Text.Json;
using MelneLix.Mediator.Profiling.Stats;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;
using MelneLix.Mediator.Profiling.Stats.Resolvers;

namespace MelneLix.Mediator.Tests.Stats;

public class ProfilerAnalyzerTests
{
    /// <summary>
    /// A fixed UTC instant that windows and timestamps are measured against.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

    private static ProfilingEvent E(string name) => new() { EventName = name };

    /// <summary>
    /// Events carry timestamps as strings, so the offset is written in round-trip "O" format.
    /// </summary>
    private static string At(TimeSpan beforeNow) => (Now - beforeNow).ToString("O");

    /// <summary>
    /// Most tests pass a budget of 0, which the SLO test shows yields no verdict.
    /// </summary>
    private static ProfilerModel Analyze(double budgetMs, params ProfilingEvent[] events) =>
        ProfilerAnalyzer.Analyze(events, new ProfilerOptions(budgetMs, Now));

    /// <summary>
    /// A successful HandlerStop; tests that don't check windows or latest times leave the timestamp
    /// out.
    /// </summary>
    private static ProfilingEvent Stop(string request, double? ms, string at = "") =>
        E("HandlerStop") with { RequestType = request, ElapsedMs = ms, IsSuccess = true, TimestampUtc = at };

    [Fact]
    public void Pipeline_rows_classify_count_errors_resolve_elapsed_and_carry_stream_and_notification_fields()
    {
        // GetUserQuery: pre-processor 3 + handler 40 + post-processor 5 gives the 48 ms average
        // checked below; ListUsers has two stream runs, one cancelled and one failed.
        var model = Analyze(0,
            E("BehaviorStop") with { RequestType = "App.GetUserQuery", BehaviorType = "ValidatePreProcessor", ElapsedMs = 3 },
            E("HandlerStart") with { RequestType = "App.GetUserQuery" },
            E("HandlerStop") with { RequestType = "App.GetUserQuery", ExecutionId = "h1", ElapsedMs = 40, IsSuccess = true },
            E("BehaviorStop") with { RequestType = "App.GetUserQuery", BehaviorType = "AuditPostProcessor", ElapsedMs = 5 },
            E("HandlerException") with { RequestType = "CreateUser", ExecutionId = "h2", ElapsedMs = 7 },
            E("StreamCompleted") with { RequestType = "ListUsers", ElapsedMs = 20, FirstItemMs = 2, ItemCount = 4, ItemsPerSec = 200, InterItemAvgMs = 5, ProducerMs = 15, ConsumerMs = 5, IsSuccess = false, IsCancelled = true },
            E("StreamCompleted") with { RequestType = "ListUsers", ElapsedMs = 30, IsSuccess = false, IsCancelled = false },
            E("NotificationPublished") with { NotificationType = "App.UserCreated", ElapsedMs = 12, InstrumentationOverheadMs = 0.5 },
            E("NotificationPublished") with { NotificationType = "App.UserCreated", ElapsedMs = 14, InstrumentationOverheadMs = 1.5 });

        // Rows come out sorted by short name, not in event order.
        Assert.Equal(new[] { "CreateUser", "GetUserQuery", "ListUsers", "UserCreated" }, model.Pipelines.Select(p => p.Key));
        // GetUserQuery ends in Query; CreateUser, with only handler events, counts as a Command;
        // stream and notification events set their own kinds.
        Assert.Equal(new[] { "Command", "Query", "Stream", "Notification" }, model.Pipelines.Select(p => p.Cqrs));
        // ListUsers has 1 error: the failed run that was not cancelled counts, while the cancelled
        // one does not.
        Assert.Equal(new[] { 1, 0, 1, 0 }, model.Pipelines.Select(p => p.Errors));
        Assert.Equal(48, model.Pipelines[1].AvgMs);
        var stream = model.Pipelines[2];
        // Only the first stream run has item fields, so each average is taken over that one value:
        // TTFI 2, 200 items/s, 5 ms between items, 4 items, producer 15, consumer 5, while both
        // runs count as executions.
        Assert.Equal((2, 2.0, 200.0, 5.0, 4.0, 4, 15.0, 5.0),
            (stream.Executions, stream.TtfiAvgMs, stream.AvgItemsPerSec, stream.AvgInterItemMs, stream.AvgItemCount, stream.MaxItemCount, stream.ProducerAvgMs, stream.ConsumerAvgMs));
        // A non-stream row has no time-to-first-item, so the value is null rather than 0.
        Assert.Null(model.Pipelines[1].TtfiAvgMs);
        // (0.5 + 1.5) / 2 = 1.0 ms of instrumentation overhead for the notification.
        Assert.Equal(1.0, model.Pipelines[3].OverheadAvgMs);
    }

    [Fact]
    public void Elapsed_resolver_ties_processors_by_position_with_HandlerStart_and_by_pipeline_id_without()
    {
        // Without pipeline ids, each HandlerStart opens a run: h1 gets the preceding pre-processor
        // 3 + 40 + the following post-processor 5 = 48; h2 gets 10 + 2 = 12.
        var positional = PipelineElapsedResolver.ResolvePipelineElapsedMs(new[]
        {
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "APreProcessor", ElapsedMs = 3 },
            E("HandlerStart") with { RequestType = "R" },
            E("HandlerStop") with { RequestType = "R", ExecutionId = "h1", ElapsedMs = 40 },
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "APostProcessor", ElapsedMs = 5 },
            E("HandlerStart") with { RequestType = "R" },
            E("HandlerStop") with { RequestType = "R", ExecutionId = "h2", ElapsedMs = 10 },
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "APostProcessor", ElapsedMs = 2 },
        });
        Assert.Equal(new Dictionary<string, double> { ["h1"] = 48, ["h2"] = 12 }, positional);

        // With pipeline ids, events group by id: p1 gives 3 + 40 + 5 = 48, while in p2 the
        // LoggingBehavior's 7 ms is not added, leaving h2 at 10.
        var byPipelineId = PipelineElapsedResolver.ResolvePipelineElapsedMs(new[]
        {
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "APreProcessor", ElapsedMs = 3, PipelineExecutionId = "p1" },
            E("HandlerStop") with { RequestType = "R", ExecutionId = "h1", ElapsedMs = 40, PipelineExecutionId = "p1" },
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "APostProcessor", ElapsedMs = 5, PipelineExecutionId = "p1" },
            E("HandlerStop") with { RequestType = "R", ExecutionId = "h2", ElapsedMs = 10, PipelineExecutionId = "p2" },
            E("BehaviorStop") with { RequestType = "R", BehaviorType = "LoggingBehavior", ElapsedMs = 7, PipelineExecutionId = "p2" },
        });
        Assert.Equal(new Dictionary<string, double> { ["h1"] = 48, ["h2"] = 10 }, byPipelineId);
    }

    [Fact]
    public void Behaviors_get_self_time_along_the_spine_and_notifications_come_off_the_handler_floor()
    {
        // Outer (30) wraps Inner (20), which wraps the handler; the notification published inside
        // the handler (5) comes off the handler's 12.
        var model = Analyze(0,
            E("BehaviorStop") with { RequestType = "Checkout", BehaviorType = "global::App.OuterBehavior", ElapsedMs = 30, PipelineExecutionId = "p1" },
            E("BehaviorStop") with { RequestType = "Checkout", BehaviorType = "App.InnerBehavior", ElapsedMs = 20, PipelineExecutionId = "p1" },
            E("BehaviorStop") with { RequestType = "Checkout", BehaviorType = "App.AuditPreProcessor", ElapsedMs = 4, PipelineExecutionId = "p1" },
            E("HandlerStop") with { RequestType = "Checkout", ElapsedMs = 12, PipelineExecutionId = "p1" },
            E("NotificationPublished") with { NotificationType = "OrderPlaced", ElapsedMs = 5, PipelineExecutionId = "p1" });

        var rows = model.BehaviorsByPipeline["Checkout"].ToDictionary(b => b.BehaviorType, b => (b.Kind, b.SelfMs));
        // Outer self time is 30 − 20 = 10; the global:: prefix stays in the row key.
        Assert.Equal(("Behavior", 10.0), rows["global::App.OuterBehavior"]);
        // Inner self time is 20 − the handler's 7 = 13; the pre-processor's 4 is not subtracted.
        Assert.Equal(("Behavior", 13.0), rows["App.InnerBehavior"]);
        Assert.Equal(("Pre", 4.0), rows["App.AuditPreProcessor"]);
        // Handler inclusive time is 12 − 5 ms of notification = 7.
        Assert.Equal(7, model.HandlerInclusiveByPipeline["Checkout"]);
    }

    [Fact]
    public void Stream_behaviors_count_cancellations_apart_from_errors()
    {
        // Three runs of one stream behavior: cancelled, failed and successful.
        var model = Analyze(0,
            E("StreamBehaviorCompleted") with { RequestType = "ListUsers", BehaviorType = "App.CacheBehavior", ElapsedMs = 10, IsSuccess = false, IsCancelled = true },
            E("StreamBehaviorCompleted") with { RequestType = "ListUsers", BehaviorType = "App.CacheBehavior", ElapsedMs = 20, IsSuccess = false, IsCancelled = false },
            E("StreamBehaviorCompleted") with { RequestType = "ListUsers", BehaviorType = "App.CacheBehavior", ElapsedMs = 30, IsSuccess = true });

        var row = Assert.Single(model.StreamBehaviorsByPipeline["ListUsers"]);
        // Avg (10 + 20 + 30) / 3 = 20; only the failed, non-cancelled run is an error, and the
        // cancelled one is counted apart; the key is the short name.
        Assert.Equal(("CacheBehavior", 3, 20.0, 1, 1), (row.BehaviorType, row.Count, row.AvgMs, row.Errors, row.Cancelled));
    }

    [Fact]
    public void Handlers_count_executions_errors_and_timings_per_request()
    {
        var last = At(TimeSpan.FromSeconds(1));
        // GetUser has a stop at −2 s and an exception at −1 s; Other has a stop flagged
        // unsuccessful.
        var model = Analyze(0,
            Stop("App.GetUser", 10, At(TimeSpan.FromSeconds(2))),
            E("HandlerException") with { RequestType = "App.GetUser", ElapsedMs = 30, TimestampUtc = last },
            Stop("Other", 1) with { IsSuccess = false });

        Assert.Equal(new[] { "GetUser", "Other" }, model.Handlers.Select(h => h.Key));
        var handler = model.Handlers[0];
        // Two executions, one error, avg (10 + 30) / 2 = 20, max 30; last time and last duration
        // come from the latest-stamped event, the exception.
        Assert.Equal((2, 1, 20.0, 30.0, 30.0, last), (handler.Executions, handler.Errors, handler.AvgMs, handler.MaxMs, handler.LastMs, handler.LastRunTimeUtc));
        // A HandlerStop with IsSuccess false counts as an error even without an exception event.
        Assert.Equal(1, model.Handlers[1].Errors);
    }

    [Fact]
    public void Notification_fanout_lists_the_slowest_handler_first()
    {
        // Dispatch offsets come from the start events and durations from the stop events; Audit's
        // stop is unsuccessful.
        var model = Analyze(0,
            E("NotificationHandlerStart") with { NotificationType = "App.UserCreated", HandlerType = "App.Mail", DispatchOffsetMs = 1 },
            E("NotificationHandlerStop") with { NotificationType = "App.UserCreated", HandlerType = "App.Mail", ElapsedMs = 5, IsSuccess = true },
            E("NotificationHandlerStart") with { NotificationType = "App.UserCreated", HandlerType = "App.Audit", DispatchOffsetMs = 6 },
            E("NotificationHandlerStop") with { NotificationType = "App.UserCreated", HandlerType = "App.Audit", ElapsedMs = 9, IsSuccess = false });

        var rows = model.NotificationFanout["UserCreated"];
        // Audit (9 ms) outranks Mail (5 ms) because rows are ordered by average duration,
        // descending.
        Assert.Equal(new[] { "App.Audit", "App.Mail" }, rows.Select(r => r.HandlerType));
        Assert.Equal((1, 1, 9.0, 6.0), (rows[0].Invocations, rows[0].Errors, rows[0].AvgDurationMs, rows[0].AvgDispatchOffsetMs));
    }

    [Fact]
    public void Rolling_windows_include_their_edges_and_are_zero_when_empty()
    {
        // Handler events at 10 s, 1 s (error), 10.001 s, 1 min, 5 min, 300.001 s and 1 s in the
        // future, plus a BehaviorStop, which windows ignore.
        var model = Analyze(0,
            Stop("A", 10, At(TimeSpan.FromSeconds(10))),
            E("HandlerException") with { RequestType = "A", ElapsedMs = 30, TimestampUtc = At(TimeSpan.FromSeconds(1)) },
            Stop("A", 1, At(TimeSpan.FromMilliseconds(10001))),
            Stop("A", 1, At(TimeSpan.FromMinutes(1))),
            Stop("A", 1, At(TimeSpan.FromMinutes(5))),
            Stop("A", 1, At(TimeSpan.FromMilliseconds(300001))),
            Stop("A", 1, At(TimeSpan.FromSeconds(-1))),
            E("BehaviorStop") with { RequestType = "A", ElapsedMs = 1, TimestampUtc = At(TimeSpan.FromSeconds(1)) });

        // Last 10 s holds the 10 s edge and the 1 s error: 2 calls, 1 error, avg 20, min 10, max
        // 30; the remaining fields are 30 for this pair. The future event is left out.
        Assert.Equal(new WindowStat(2, 1, 20, 10, 30, 30, 30), model.Rolling.Last10s);
        // Last minute adds 10.001 s and the 1 min edge: 4 calls, still 1 error.
        Assert.Equal((4, 1), (model.Rolling.Last1m.Calls, model.Rolling.Last1m.Errors));
        // Last five minutes adds the 5 min edge; 300.001 s falls outside.
        Assert.Equal(5, model.Rolling.Last5m.Calls);
        // No events: every field of the window is zero.
        Assert.Equal(new WindowStat(0, 0, 0, 0, 0, 0, 0), Analyze(0).Rolling.Last5m);
    }

    [Fact]
    public void Slo_verdicts_switch_at_the_budget_and_at_twice_the_budget()
    {
        // With budget 10: 10 is at the budget, 20 is exactly twice it, 20.5 is above twice it, and
        // D has no timing.
        ProfilingEvent[] events = { Stop("A", 10), Stop("B", 20), Stop("C", 20.5), Stop("D", null) };

        Assert.Equal(new[] { SloVerdict.Fast, SloVerdict.Moderate, SloVerdict.Slow, SloVerdict.None },
            Analyze(10, events).Pipelines.Select(p => p.Slo));
        // A zero budget turns SLO verdicts off for every row.
        Assert.All(Analyze(0, events).Pipelines, p => Assert.Equal(SloVerdict.None, p.Slo));
    }

    [Fact]
    public void Summary_sums_rows_and_names_the_slowest_most_called_and_latest()
    {
        var latest = At(TimeSpan.FromSeconds(1));
        var model = Analyze(0,
            Stop("A", 10, At(TimeSpan.FromSeconds(9))),
            E("HandlerException") with { RequestType = "B", ElapsedMs = 50, TimestampUtc = latest },
            Stop("A", 10, At(TimeSpan.FromSeconds(5))));

        // 3 calls, 1 error; B is slowest at 50; A is most called with 2; latest is B's timestamp.
        Assert.Equal(new SummaryStat(3, 1, "B", 50, "A", 2, latest), model.Summary);
        // With no events, the shared Empty instance itself is returned.
        Assert.Same(SummaryStat.Empty, Analyze(0).Summary);
    }

    [Fact]
    public void Untimed_executions_leave_the_average_of_the_timed_ones_as_it_is()
    {
        var model = Analyze(0,
            Stop("A", 10), Stop("A", null), Stop("A", 20),
            E("BehaviorStop") with { RequestType = "A", BehaviorType = "LogBehavior", ElapsedMs = 10 },
            E("BehaviorStop") with { RequestType = "A", BehaviorType = "LogBehavior" },
            E("BehaviorStop") with { RequestType = "A", BehaviorType = "LogBehavior", ElapsedMs = 20 });

        // Three executions count, but the average (10 + 20) / 2 = 15 uses only the two timed ones.
        Assert.Equal((3, 15.0), (model.Handlers[0].Executions, model.Handlers[0].AvgMs));
        Assert.Equal((3, 15.0), (model.Pipelines[0].Executions, model.Pipelines[0].AvgMs));
        var behavior = Assert.Single(model.BehaviorsByPipeline["A"]);
        // The behavior likewise counts 3 runs but has only 2 samples in its distribution and self
        // time.
        Assert.Equal((3, 15.0, 2), (behavior.Count, behavior.AvgMs, behavior.Distribution.SampleCount));
        Assert.Equal(2, behavior.SelfSampleCount);
    }

    [Fact]
    public void Load_reads_jsonl_and_refuses_a_line_without_EventName()
    {
        var path = Path.GetTempFileName();
        // try/finally deletes the temporary file even when an assertion fails.
        try
        {
            // The blank middle line is skipped; the average is (4 + 6) / 2 = 5.
            File.WriteAllLines(path, new[] { """{"EventName":"HandlerStop","RequestType":"A","ElapsedMs":4}""", "", """{"EventName":"HandlerStop","RequestType":"A","ElapsedMs":6}""" });
            Assert.Equal(5, Assert.Single(ProfilerAnalyzer.Load(path, new ProfilerOptions(0, Now)).Pipelines).AvgMs);

            File.WriteAllLines(path, new[] { """{"RequestType":"A","ElapsedMs":4}""" });
            // A line lacking EventName fails the whole load with a JsonException.
            Assert.Throws<JsonException>(() => ProfilerAnalyzer.Load(path, new ProfilerOptions(0, Now)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("App.Orders.GetUser", "GetUser")]
    [InlineData("Ns.List<Other.T>", "List")]
    [InlineData("App.ImportBatchCommand`1", "ImportBatchCommand")]
    [InlineData("App.Foo[[System.Int32, mscorlib]]", "Foo")]
    [InlineData("global::App.GetUser", "GetUser")]
    [InlineData(null, "(unknown)")]
    public void ShortName_strips_namespace_generics_arity_brackets_and_global(string? type, string expected)
    {
        // The cases strip the namespace, generic arguments, the arity suffix, assembly-qualified
        // brackets and global::; null gives "(unknown)".
        Assert.Equal(expected, EventText.ShortName(type));
    }
}
