/*
 * Builds one PipelineStat per short request or notification name from handler, stream-completion
 * and notification-published events. Handler events use the elapsed time from
 * PipelineElapsedResolver when their execution id resolves to a positive value, and otherwise
 * their own elapsed time. Each key keeps counts, errors, a running mean, max, last value and
 * distribution. Notifications also keep a mean instrumentation overhead. A CQRS label is derived
 * at the end from the event kinds the key was seen with and from its name.
 */
using System;
using System.Collections.Generic;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;
using MelneLix.Mediator.Profiling.Stats.Resolvers;

namespace MelneLix.Mediator.Profiling.Stats;

internal static class PipelineStatsCalculator
{
    private sealed class Agg
    {
        public int Executions;
        public int Errors;
        public double AvgMs;
        public double MaxMs;
        public double LastMs;
        public string? LastRunTimeUtc;
        public readonly StatsAccumulator Dist = new StatsAccumulator();
        /// <summary>
        /// Set by any matching event and never cleared, so a single notification event marks the
        /// key as a notification.
        /// </summary>
        public bool IsNotification;
        public bool IsStream;
        public double OverheadSum;
        public int OverheadN;
    }

    public static IReadOnlyDictionary<string, PipelineStat> Compute(IReadOnlyList<ProfilingEvent> events)
    {
        // Resolved pipeline elapsed time per execution id.
        var pipE2E = PipelineElapsedResolver.ResolvePipelineElapsedMs(events);
        var agg = new Dictionary<string, Agg>(StringComparer.Ordinal);

        foreach (var ev in events)
        {
            var name = EventText.NormName(ev.EventName);
            // Only HandlerStop/HandlerException, stream completions and published
            // notifications count as execution observations.
            if (name is not ("HandlerStop" or "HandlerException"
                          or "StreamCompleted" or "NotificationPublished")) continue;

            // Notifications are keyed by notification type and all other events by request type,
            // in the same dictionary.
            var reqKey = name == "NotificationPublished"
                ? EventText.ShortName(ev.NotificationType)
                : EventText.ShortName(ev.RequestType);
            if (string.IsNullOrWhiteSpace(reqKey)) continue;

            if (!agg.TryGetValue(reqKey, out var a))
            {
                a = new Agg();
                agg[reqKey] = a;
            }

            if (name == "NotificationPublished")
            {
                a.IsNotification = true;
                // Only positive overheads enter the average; OverheadAvgMs stays null when none
                // did.
                if (ev.InstrumentationOverheadMs is double oh && oh > 0)
                {
                    a.OverheadSum += oh;
                    a.OverheadN++;
                }
            }
            else if (name == "StreamCompleted") a.IsStream = true;

            // A stream counts as an error only when it failed without being cancelled, and a
            // HandlerStop is never an error here, whatever its success flag.
            var isError = name == "HandlerException" || (name == "StreamCompleted" && ev.IsSuccess == false && ev.IsCancelled != true);
            a.Executions++;
            if (isError) a.Errors++;

            double? elapsed = ev.ElapsedMs;
            // Prefer the resolved pipeline elapsed time whenever an ExecutionId is present.
            if ((name == "HandlerStop" || name == "HandlerException")
                && !string.IsNullOrEmpty(ev.ExecutionId)
                && pipE2E.TryGetValue(ev.ExecutionId!, out var x) && x > 0)
                elapsed = x;
            // Untimed executions count but stay out of the average, which is over the timed samples.
            if (elapsed is double ms)
            {
                // Dist.Count is read before Add, so this is the mean of the timed samples so far,
                // the new one included.
                a.AvgMs += (ms - a.AvgMs) / (a.Dist.Count + 1);
                if (ms > a.MaxMs) a.MaxMs = ms;
                a.LastMs = ms;
                a.Dist.Add(ms);
            }
            if (!string.IsNullOrEmpty(ev.TimestampUtc) && EventText.TryParseUtc(ev.TimestampUtc, out _))
                a.LastRunTimeUtc = ev.TimestampUtc;
        }

        var result = new Dictionary<string, PipelineStat>(StringComparer.Ordinal);
        foreach (var kv in agg)
        {
            var a = kv.Value;
            result[kv.Key] = new PipelineStat
            {
                Key = kv.Key,
                Executions = a.Executions,
                Errors = a.Errors,
                LastMs = a.LastMs,
                AvgMs = a.AvgMs,
                MaxMs = a.MaxMs,
                Distribution = a.Dist.ToDistribution(),
                LastRunTimeUtc = a.LastRunTimeUtc,
                Cqrs = ClassifyCqrs(kv.Key, a),
                OverheadAvgMs = a.OverheadN > 0 ? a.OverheadSum / a.OverheadN : null
            };
        }
        return result;
    }

    /// <summary>Classify a request key as Command / Query / Stream / Notification.</summary>
    private static string ClassifyCqrs(string key, Agg a)
    {
        // Precedence is notification, then stream, then name: a key containing "query" in any
        // letter case, such as "GetOrderQuery", is a Query, and any other key is a Command.
        if (a.IsNotification) return "Notification";
        if (a.IsStream) return "Stream";
        return key.IndexOf("query", StringComparison.OrdinalIgnoreCase) >= 0 ? "Query" : "Command";
    }
}
