/*
 * Turns handler stop and exception events into one HandlerStat per short request name, with
 * execution and error counts and the mean, maximum, last value and distribution of the elapsed
 * times.
 */
using System;
using System.Collections.Generic;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats;

internal static class HandlerStatsCalculator
{
    private sealed class Agg
    {
        public int Executions;
        public int Errors;
        public double AvgMs;
        /// <summary>
        /// Starts at 0, so it stays 0 when no positive timed sample arrives.
        /// </summary>
        public double MaxMs;
        public double LastMs;
        public string? LastRunTimeUtc;
        public readonly StatsAccumulator Dist = new StatsAccumulator();
    }

    public static IReadOnlyDictionary<string, HandlerStat> Compute(IReadOnlyList<ProfilingEvent> events)
    {
        var agg = new Dictionary<string, Agg>(StringComparer.Ordinal);

        foreach (var ev in events)
        {
            var name = EventText.NormName(ev.EventName);
            // Only HandlerStop/HandlerException are counted as executions.
            if (name is not ("HandlerStop" or "HandlerException")) continue;

            var reqKey = EventText.ShortName(ev.RequestType);
            if (string.IsNullOrWhiteSpace(reqKey)) continue;

            if (!agg.TryGetValue(reqKey, out var a)) { a = new Agg(); agg[reqKey] = a; }
            a.Executions++;
            // A HandlerException is always an error; a HandlerStop counts as one only when its
            // success flag is explicitly false.
            if (name == "HandlerException" || ev.IsSuccess == false) a.Errors++;

            // Executions without an elapsed time still count but leave average, max and
            // distribution alone; AvgMs is the mean of the timed samples only.
            if (ev.ElapsedMs is double ms)
            {
                // Dist.Count is read before Add, so the divisor is the new sample count: samples
                // of 4 and 8 ms give 4, then 4 + (8 - 4) / 2 = 6.
                a.AvgMs += (ms - a.AvgMs) / (a.Dist.Count + 1);
                if (ms > a.MaxMs) a.MaxMs = ms;
                a.LastMs = ms;
                a.Dist.Add(ms);
            }
            // The last event in list order with a parseable timestamp sets LastRunTimeUtc.
            if (!string.IsNullOrEmpty(ev.TimestampUtc) && EventText.TryParseUtc(ev.TimestampUtc, out _))
                a.LastRunTimeUtc = ev.TimestampUtc;
        }

        var result = new Dictionary<string, HandlerStat>(StringComparer.Ordinal);
        foreach (var kv in agg)
        {
            var a = kv.Value;
            result[kv.Key] = new HandlerStat
            {
                Key = kv.Key,
                Executions = a.Executions,
                Errors = a.Errors,
                LastMs = a.LastMs,
                AvgMs = a.AvgMs,
                MaxMs = a.MaxMs,
                Distribution = a.Dist.ToDistribution(),
                LastRunTimeUtc = a.LastRunTimeUtc
            };
        }
        return result;
    }
}
