/*
 * Aggregates streaming profiling events into per-request statistics, keyed by EventText.ShortName
 * with ordinal comparison. ComputeStreamLevel reads StreamCompleted events and keeps a running
 * mean for each stream metric. ComputeBehaviors reads StreamBehaviorCompleted events and builds,
 * for each behavior within a request, an elapsed distribution, means, and error and cancellation
 * counts. Each method fills private mutable aggregators in one pass and converts them to output
 * records in a second. The two methods share no state, so they can be called in any order.
 */
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats;

internal static class StreamStatsCalculator
{
    /// <summary>
    /// Each metric keeps its own count because any field may be missing on an event, and each mean
    /// is updated as avg += (x - avg) / n. Example: TTFI values of 10 then 20 give 10 after the
    /// first event and 10 + (20 - 10) / 2 = 15 after the second.
    /// </summary>
    public static IReadOnlyDictionary<string, StreamLevel> ComputeStreamLevel(IReadOnlyList<ProfilingEvent> events)
    {
        var agg = new Dictionary<string, LevelAgg>(StringComparer.Ordinal);

        foreach (var e in events)
        {
            if (EventText.NormName(e.EventName) != "StreamCompleted")
            {
                continue;
            }

            // Events whose request type shortens to null, empty or whitespace are dropped.
            var key = EventText.ShortName(e.RequestType);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            if (!agg.TryGetValue(key, out var s))
            {
                s = new LevelAgg();
                agg[key] = s;
            }

            s.CompletedCount++;

            if (e.FirstItemMs is { } ttfi)
            {
                s.TtfiSeen = true;
                s.TtfiCount++;
                s.TtfiAvg += (ttfi - s.TtfiAvg) / s.TtfiCount;
            }

            if (e.ItemsPerSec is { } ips)
            {
                s.ItemsPerSecCount++;
                s.ItemsPerSecAvg += (ips - s.ItemsPerSecAvg) / s.ItemsPerSecCount;
            }

            if (e.InterItemAvgMs is { } interAvg)
            {
                s.InterItemCount++;
                s.InterItemAvg += (interAvg - s.InterItemAvg) / s.InterItemCount;
            }

            if (e.ItemCount is { } icount)
            {
                s.ItemCountCount++;
                s.ItemCountAvg += (icount - s.ItemCountAvg) / s.ItemCountCount;
                // MaxItemCount starts at 0, so if every item count seen is zero or negative, the
                // reported maximum is 0.
                if (icount > s.MaxItemCount)
                {
                    s.MaxItemCount = icount;
                }
            }

            if (e.ProducerMs is { } prodMs)
            {
                s.ProducerCount++;
                s.ProducerAvg += (prodMs - s.ProducerAvg) / s.ProducerCount;
            }

            if (e.ConsumerMs is { } consMs)
            {
                s.ConsumerCount++;
                s.ConsumerAvg += (consMs - s.ConsumerAvg) / s.ConsumerCount;
            }
        }

        // A metric with no samples becomes null rather than 0, so callers can tell missing data
        // from a zero mean.
        var result = new Dictionary<string, StreamLevel>(StringComparer.Ordinal);
        foreach (var kvp in agg)
        {
            var s = kvp.Value;
            result[kvp.Key] = new StreamLevel(
                TtfiAvgMs: s.TtfiSeen ? s.TtfiAvg : null,
                AvgItemsPerSec: s.ItemsPerSecCount > 0 ? s.ItemsPerSecAvg : null,
                AvgInterItemMs: s.InterItemCount > 0 ? s.InterItemAvg : null,
                AvgItemCount: s.ItemCountCount > 0 ? s.ItemCountAvg : null,
                MaxItemCount: s.ItemCountCount > 0 ? s.MaxItemCount : null,
                ProducerAvgMs: s.ProducerCount > 0 ? s.ProducerAvg : null,
                ConsumerAvgMs: s.ConsumerCount > 0 ? s.ConsumerAvg : null);
        }

        return result;
    }

    /// <summary>
    /// Returns, for each request, only the behaviors that have at least one elapsed sample. A
    /// request left with none of them is omitted.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<StreamBehaviorStat>> ComputeBehaviors(
        IReadOnlyList<ProfilingEvent> events)
    {
        var byRequest = new Dictionary<string, Dictionary<string, BehaviorAgg>>(StringComparer.Ordinal);

        foreach (var e in events)
        {
            if (EventText.NormName(e.EventName) != "StreamBehaviorCompleted")
            {
                continue;
            }

            var request = EventText.ShortName(e.RequestType);
            var behavior = EventText.ShortName(e.BehaviorType);
            if (string.IsNullOrWhiteSpace(request) || string.IsNullOrWhiteSpace(behavior))
            {
                continue;
            }

            if (!byRequest.TryGetValue(request, out var behaviors))
            {
                behaviors = new Dictionary<string, BehaviorAgg>(StringComparer.Ordinal);
                byRequest[request] = behaviors;
            }

            if (!behaviors.TryGetValue(behavior, out var agg))
            {
                agg = new BehaviorAgg(behavior);
                behaviors[behavior] = agg;
            }

            // Only ElapsedMs feeds the distribution, so the reported Count and AvgMs cover events
            // that carried an elapsed value, not every completion.
            if (e.ElapsedMs is { } elapsed)
            {
                agg.Dist.Add(elapsed);
            }

            if (e.FirstItemMs is { } ttfi)
            {
                agg.FirstItemCount++;
                agg.FirstItemAvg += (ttfi - agg.FirstItemAvg) / agg.FirstItemCount;
            }

            if (e.ItemsPerSec is { } ips)
            {
                agg.ItemsPerSecCount++;
                agg.ItemsPerSecAvg += (ips - agg.ItemsPerSecAvg) / agg.ItemsPerSecCount;
            }

            // Both flags are nullable. A failure counts as an error only when it is not also
            // cancelled, a cancelled event counts only under Cancelled, and a null IsSuccess
            // counts as neither.
            if (e.IsSuccess == false && e.IsCancelled != true)
            {
                agg.Errors++;
            }

            if (e.IsCancelled == true)
            {
                agg.Cancelled++;
            }
        }

        var result = new Dictionary<string, IReadOnlyList<StreamBehaviorStat>>(StringComparer.Ordinal);
        foreach (var kvp in byRequest)
        {
            var list = new List<StreamBehaviorStat>(kvp.Value.Count);
            foreach (var a in kvp.Value.Values)
            {
                if (a.Dist.Count == 0)
                {
                    continue;
                }

                var dist = a.Dist.ToDistribution();
                // Unlike the stream-level output, a mean with no samples is reported as 0 here,
                // not null.
                list.Add(new StreamBehaviorStat
                {
                    BehaviorType = a.BehaviorType,
                    Count = dist.SampleCount,
                    AvgMs = dist.MeanMs,
                    Distribution = dist,
                    AvgFirstItemMs = a.FirstItemCount > 0 ? a.FirstItemAvg : 0d,
                    AvgItemsPerSec = a.ItemsPerSecCount > 0 ? a.ItemsPerSecAvg : 0d,
                    Errors = a.Errors,
                    Cancelled = a.Cancelled
                });
            }

            // Requests whose behaviors all lacked elapsed samples get no entry rather than an
            // empty list.
            if (list.Count > 0)
            {
                result[kvp.Key] = list;
            }
        }

        return result;
    }

    /// <summary>
    /// Each member is null when no StreamCompleted event for that request carried the metric.
    /// </summary>
    internal readonly record struct StreamLevel(
        double? TtfiAvgMs,
        double? AvgItemsPerSec,
        double? AvgInterItemMs,
        double? AvgItemCount,
        int? MaxItemCount,
        double? ProducerAvgMs,
        double? ConsumerAvgMs);

    /// <summary>
    /// Mutable state for one request. Each mean is meaningful only while its paired count is above
    /// 0, and that count is the divisor for the next update.
    /// </summary>
    private sealed class LevelAgg
    {
        public int CompletedCount;
        public bool TtfiSeen;
        public int TtfiCount;
        public double TtfiAvg;
        public int ItemsPerSecCount;
        public double ItemsPerSecAvg;
        public int InterItemCount;
        public double InterItemAvg;
        public int ItemCountCount;
        public double ItemCountAvg;
        public int MaxItemCount;
        public int ProducerCount;
        public double ProducerAvg;
        public int ConsumerCount;
        public double ConsumerAvg;
    }

    /// <summary>
    /// State for one behavior under one request. Dist collects the elapsed samples that later
    /// become the reported distribution.
    /// </summary>
    private sealed class BehaviorAgg
    {
        public readonly string BehaviorType;
        public readonly StatsAccumulator Dist;
        public int FirstItemCount;
        public double FirstItemAvg;
        public int ItemsPerSecCount;
        public double ItemsPerSecAvg;
        public int Errors;
        public int Cancelled;

        public BehaviorAgg(string behaviorType)
        {
            BehaviorType = behaviorType;
            Dist = new StatsAccumulator();
        }
    }
}
