/*
 * Turns profiling events into one ProfilerModel. Load reads a JSONL file into events and passes
 * them to Analyze, which runs each statistics calculator over the same list. Pipeline rows are
 * sorted by key, merged with stream-level figures and given an SLO verdict against the p99 budget,
 * and they also feed the summary. The three rolling windows end at options.NowUtc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats;

/// <summary>
/// Loads the profiling event stream and runs every calculator over it into one <see cref="ProfilerModel"/>.
/// </summary>
public static class ProfilerAnalyzer
{
    /// <summary>
    /// Reads one <see cref="ProfilingEvent"/> per non-blank JSONL line (PascalCase names, default
    /// System.Text.Json options; a line without EventName throws) and analyzes them.
    /// </summary>
    public static ProfilerModel Load(string jsonlPath, ProfilerOptions options)
    {
        var events = new List<ProfilingEvent>();
        foreach (var line in File.ReadLines(jsonlPath))
        {
            // Blank lines, including a trailing empty one, are skipped, since deserializing an
            // empty string throws.
            if (!string.IsNullOrWhiteSpace(line))
                events.Add(JsonSerializer.Deserialize<ProfilingEvent>(line)!);
        }
        return Analyze(events, options);
    }

    public static ProfilerModel Analyze(IReadOnlyList<ProfilingEvent> events, ProfilerOptions options)
    {
        var streamLevel = StreamStatsCalculator.ComputeStreamLevel(events);
        // Ordinal key order keeps row order independent of culture and decides the ties in
        // Summarize; the verdict reads p.Distribution, which WithStreamLevel leaves untouched.
        var pipelines = PipelineStatsCalculator.Compute(events).Values
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => WithStreamLevel(p, streamLevel) with { Slo = Verdict(p.Distribution, options.LatencyBudgetP99Ms) })
            .ToList();
        var (behaviors, handlerInclusive) = BehaviorStatsCalculator.Compute(events);

        return new ProfilerModel
        {
            LatencyBudgetP99Ms = options.LatencyBudgetP99Ms,
            Pipelines = pipelines,
            BehaviorsByPipeline = behaviors,
            HandlerInclusiveByPipeline = handlerInclusive,
            StreamBehaviorsByPipeline = StreamStatsCalculator.ComputeBehaviors(events),
            Handlers = HandlerStatsCalculator.Compute(events).Values.OrderBy(h => h.Key, StringComparer.Ordinal).ToList(),
            NotificationFanout = NotificationFanoutCalculator.Compute(events),
            Rolling = new RollingWindows(
                Window(events, options.NowUtc, TimeSpan.FromSeconds(10)),
                Window(events, options.NowUtc, TimeSpan.FromMinutes(1)),
                Window(events, options.NowUtc, TimeSpan.FromMinutes(5))),
            Summary = Summarize(pipelines),
        };
    }

    /// <summary>
    /// A row with no stream-level entry under the same key comes back unchanged; otherwise a copy
    /// receives the seven stream fields.
    /// </summary>
    private static PipelineStat WithStreamLevel(PipelineStat row, IReadOnlyDictionary<string, StreamStatsCalculator.StreamLevel> streamLevel)
    {
        if (!streamLevel.TryGetValue(row.Key, out var s)) return row;
        return row with
        {
            TtfiAvgMs = s.TtfiAvgMs,
            AvgItemsPerSec = s.AvgItemsPerSec,
            AvgInterItemMs = s.AvgInterItemMs,
            AvgItemCount = s.AvgItemCount,
            MaxItemCount = s.MaxItemCount,
            ProducerAvgMs = s.ProducerAvgMs,
            ConsumerAvgMs = s.ConsumerAvgMs
        };
    }

    /// <summary>
    /// Fast when p99 is within the budget, Moderate within twice the budget, Slow beyond; None without
    /// a positive budget or without timed samples.
    /// </summary>
    private static SloVerdict Verdict(Distribution distribution, double budgetMs)
    {
        // Example with a 50 ms budget: p99 40 is Fast, 80 is Moderate since 80 ≤ 100, and 120 is
        // Slow; a budget of 0 always gives None.
        if (budgetMs <= 0 || distribution.SampleCount == 0) return SloVerdict.None;
        if (distribution.P99Ms <= budgetMs) return SloVerdict.Fast;
        return distribution.P99Ms <= 2 * budgetMs ? SloVerdict.Moderate : SloVerdict.Slow;
    }

    /// <summary>
    /// The executions PipelineStatsCalculator counts, with its error rule, whose timestamp lies in
    /// [now - span, now]; the average and percentiles are over those that carry an elapsed time.
    /// </summary>
    private static WindowStat Window(IReadOnlyList<ProfilingEvent> events, DateTime nowUtc, TimeSpan span)
    {
        // SpecifyKind relabels NowUtc as UTC without converting its clock value.
        var now = new DateTimeOffset(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc));
        int calls = 0, errors = 0;
        var timings = new StatsAccumulator();
        foreach (var ev in events)
        {
            var name = EventText.NormName(ev.EventName);
            if (name is not ("HandlerStop" or "HandlerException" or "StreamCompleted" or "NotificationPublished")) continue;
            var key = EventText.ShortName(name == "NotificationPublished" ? ev.NotificationType : ev.RequestType);
            if (string.IsNullOrWhiteSpace(key)) continue;
            // Both bounds are inclusive: an event exactly span before now counts, while one 1 ms
            // after now does not; unparsable timestamps are dropped.
            if (!EventText.TryParseUtc(ev.TimestampUtc, out var at) || at < now - span || at > now) continue;

            calls++;
            // HandlerException always counts as an error; StreamCompleted counts only with
            // IsSuccess false and not cancelled, so a null IsSuccess or a cancelled stream is no
            // error.
            if (name == "HandlerException" || (name == "StreamCompleted" && ev.IsSuccess == false && ev.IsCancelled != true)) errors++;
            // Untimed events still count as calls and errors; when none are timed, the window
            // reports the zeros of Distribution.Empty.
            if (ev.ElapsedMs is double ms) timings.Add(ms);
        }

        var d = timings.ToDistribution();
        return new WindowStat(calls, errors, d.MeanMs, d.P50Ms, d.P95Ms, d.P99Ms, d.MaxMs);
    }

    private static SummaryStat Summarize(IReadOnlyList<PipelineStat> pipelines)
    {
        // Without rows the summary is SummaryStat.Empty, so First below never sees an empty
        // sequence.
        if (pipelines.Count == 0) return SummaryStat.Empty;

        // Ties go to the first row in key order.
        var slowest = pipelines.OrderByDescending(p => p.AvgMs).First();
        var mostCalled = pipelines.OrderByDescending(p => p.Executions).First();
        // last keeps the raw text of the latest parseable LastRunTimeUtc; unparsable values are
        // skipped, and null remains when none parses.
        string? last = null;
        var lastAt = DateTimeOffset.MinValue;
        foreach (var p in pipelines)
        {
            if (EventText.TryParseUtc(p.LastRunTimeUtc, out var at) && (last == null || at > lastAt))
            {
                last = p.LastRunTimeUtc;
                lastAt = at;
            }
        }

        return new SummaryStat(pipelines.Sum(p => p.Executions), pipelines.Sum(p => p.Errors),
            slowest.Key, slowest.AvgMs, mostCalled.Key, mostCalled.Executions, last);
    }
}
