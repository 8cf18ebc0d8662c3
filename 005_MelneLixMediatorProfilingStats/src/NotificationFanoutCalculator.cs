/*
 * Builds per-handler statistics for notification fan-out from handler start and stop events, keyed
 * first by the exact pair of notification type and handler type. Start events feed a
 * dispatch-offset distribution. Stop events feed invocation and error counts, a duration
 * distribution and the latest timestamp. The pairs are then grouped under the notification's short
 * name, and each group is sorted so the handler with the highest mean duration comes first.
 */
using System;
using System.Collections.Generic;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats;

internal static class NotificationFanoutCalculator
{
    /// <summary>
    /// Totals for one notification and handler pair; Invocations counts stop events only, so a
    /// start with no stop adds just an offset sample.
    /// </summary>
    private sealed class Slot
    {
        public int Invocations;
        public int Errors;
        public string? LastUtc;
        public readonly StatsAccumulator Duration = new StatsAccumulator();
        public readonly StatsAccumulator Offset = new StatsAccumulator();
    }

    public static IReadOnlyDictionary<string, IReadOnlyList<NotificationHandlerStat>> Compute(
        IReadOnlyList<ProfilingEvent> events)
    {
        // key: (notificationType, handlerType)
        var slots = new Dictionary<(string, string), Slot>();

        foreach (var ev in events)
        {
            var name = EventText.NormName(ev.EventName);
            if (name != "NotificationHandlerStart" && name != "NotificationHandlerStop") continue;

            // Missing types become empty strings and are skipped, so an event must name both the
            // notification and the handler.
            var nt = ev.NotificationType ?? "";
            var ht = ev.HandlerType ?? "";
            if (nt.Length == 0 || ht.Length == 0) continue;

            var key = (nt, ht);
            if (!slots.TryGetValue(key, out var s)) { s = new Slot(); slots[key] = s; }

            if (name == "NotificationHandlerStart")
            {
                // Offsets of zero or below are left out, as are durations of zero or below at the
                // stop, though such a stop still counts as an invocation.
                if (ev.DispatchOffsetMs is double off && off > 0) s.Offset.Add(off);
            }
            else // stop
            {
                s.Invocations++;
                if (ev.IsSuccess == false) s.Errors++;
                if (ev.ElapsedMs is double d && d > 0) s.Duration.Add(d);
                if (!string.IsNullOrEmpty(ev.TimestampUtc))
                {
                    // Keeps the greatest timestamp by ordinal string order rather than the last
                    // one seen; the first non-empty value always beats the empty starting point.
                    if (string.CompareOrdinal(ev.TimestampUtc, s.LastUtc ?? "") > 0) s.LastUtc = ev.TimestampUtc;
                }
            }
        }

        // Bucket by notification short name, keeping full-type detail per handler.
        var byNotif = new Dictionary<string, List<NotificationHandlerStat>>(StringComparer.Ordinal);
        foreach (var kv in slots)
        {
            var s = kv.Value;
            var dur = s.Duration.ToDistribution();
            var off = s.Offset.ToDistribution();

            var st = new NotificationHandlerStat
            {
                NotificationType = kv.Key.Item1,
                HandlerType = kv.Key.Item2,
                Invocations = s.Invocations,
                Errors = s.Errors,
                AvgDurationMs = dur.MeanMs,
                P50DurationMs = dur.P50Ms,
                P95DurationMs = dur.P95Ms,
                MaxDurationMs = dur.MaxMs,
                AvgDispatchOffsetMs = off.MeanMs,
                MaxDispatchOffsetMs = off.MaxMs,
                LastRunUtc = s.LastUtc
            };

            // Full notification types that share a short name land in one list, and each stat
            // keeps its full type.
            var shortNotif = EventText.ShortName(kv.Key.Item1);
            if (!byNotif.TryGetValue(shortNotif, out var list))
            {
                list = new List<NotificationHandlerStat>();
                byNotif[shortNotif] = list;
            }
            list.Add(st);
        }

        // Sorted by avg duration desc.
        var result = new Dictionary<string, IReadOnlyList<NotificationHandlerStat>>(StringComparer.Ordinal);
        foreach (var kv in byNotif)
        {
            // Descending by mean duration, so the slowest handler is first.
            kv.Value.Sort((a, b) => b.AvgDurationMs.CompareTo(a.AvgDurationMs));
            result[kv.Key] = kv.Value;
        }
        return result;
    }
}
