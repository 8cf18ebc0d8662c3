/*
 * Builds per-request behavior statistics and a per-request self time from a list of profiling
 * events, in three passes over shared dictionaries. The first pass folds behavior and
 * stream-behavior stop events into one Agg per short request name and behavior type. In the same
 * pass, handler stop and exception events give each request a gross elapsed sum and map pipeline
 * execution ids to request names. The second pass uses that id map to charge each published
 * notification's elapsed time to a request. The third pass subtracts notification time from the
 * gross mean and passes the remainder, with each behavior's average, to
 * ComponentSelfModel.ComputeSelf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats;

internal static class BehaviorStatsCalculator
{
    /// <summary>
    /// Running totals for one behavior type under one request; Count includes untimed events, while
    /// AvgMs and Dist cover only events that carried an elapsed time.
    /// </summary>
    private sealed class Agg
    {
        public readonly string BehaviorType;   // full type as observed
        public readonly string Kind;           // Behavior | Pre | Post | Exception | StreamBehavior
        public int Count;
        public int Errors;
        public double AvgMs;
        public double LastMs;
        public string? LastRunTimeUtc;
        public readonly StatsAccumulator Dist = new StatsAccumulator();
        public Agg(string behaviorType, string kind) { BehaviorType = behaviorType; Kind = kind; }
    }

    /// <summary>
    /// Removes every "global::" prefix so a type written with or without it maps to one key, e.g.
    /// "global::App.LogBehavior" becomes "App.LogBehavior".
    /// </summary>
    private static string StripGlobal(string s) => s.Replace("global::", "");

    /// <summary>
    /// The stream event name wins over the type name; otherwise a case-insensitive substring test
    /// runs in the order pre, post, exception. A type containing both "PreProcessor" and
    /// "ExceptionHandler" is therefore Pre, and anything unmatched is Behavior.
    /// </summary>
    private static string InferKind(string behaviorType, string? eventName)
    {
        if (eventName == "StreamBehaviorCompleted") return "StreamBehavior";
        var t = behaviorType.ToLowerInvariant();
        if (t.Contains("preprocessor")) return "Pre";
        if (t.Contains("postprocessor")) return "Post";
        if (t.Contains("exceptionhandler") || t.Contains("exceptionprocessor")) return "Exception";
        return "Behavior";
    }

    public static (IReadOnlyDictionary<string, IReadOnlyList<BehaviorStat>> ByRequest,
                   IReadOnlyDictionary<string, double> RequestSelfMs)
        Compute(IReadOnlyList<ProfilingEvent> events)
    {
        // Outer key is the short request name, inner key the behavior type without "global::".
        var agg = new Dictionary<string, Dictionary<string, Agg>>(StringComparer.Ordinal);
        // Sum and count of handler elapsed times per short request name, later turned into the
        // gross mean that each request's self split starts from.
        var reqGross = new Dictionary<string, (double Sum, int N)>(StringComparer.Ordinal);
        var execReq = new Dictionary<string, string>(StringComparer.Ordinal); // ExecutionId -> short request

        // ---- fold: BehaviorStop / StreamBehaviorCompleted (grouped by the exact
        //      short request they ran under) AND HandlerStop (gross anchor only) ----
        foreach (var ev in events)
        {
            var name = EventText.NormName(ev.EventName);

            if (name is "HandlerStop" or "HandlerException")
            {
                if (string.IsNullOrEmpty(ev.RequestType) || ev.ElapsedMs is null) continue;
                var reqKey = EventText.ShortName(ev.RequestType!);
                // TryGetValue leaves g as (0, 0) for a new request, so the first sample stores
                // (elapsed, 1).
                reqGross.TryGetValue(reqKey, out var g);
                reqGross[reqKey] = (g.Sum + ev.ElapsedMs.Value, g.N + 1);
                // A later event with the same execution id overwrites the mapping, so the last
                // event seen decides the request.
                if (!string.IsNullOrEmpty(ev.PipelineExecutionId)) execReq[ev.PipelineExecutionId!] = reqKey;
                continue;
            }

            if (name is not ("BehaviorStop" or "StreamBehaviorCompleted")) continue;
            if (string.IsNullOrEmpty(ev.BehaviorType) || string.IsNullOrEmpty(ev.RequestType)) continue;
            var bt = ev.BehaviorType!;
            // PipelineRoot events are kept out of the behavior aggregates.
            if (string.Equals(bt, "PipelineRoot", StringComparison.Ordinal)) continue;

            var requestKey = ev.RequestType!;

            var reqKey2 = EventText.ShortName(requestKey);
            var btKey = StripGlobal(bt);
            if (!agg.TryGetValue(reqKey2, out var byBt))
            {
                byBt = new Dictionary<string, Agg>(StringComparer.Ordinal);
                agg[reqKey2] = byBt;
            }
            if (!byBt.TryGetValue(btKey, out var a))
            {
                // The Agg stores the type as observed, with "global::" included, while the key and
                // kind inference use the stripped form. The kind is fixed by the first event for
                // that key.
                a = new Agg(bt, InferKind(btKey, name));
                byBt[btKey] = a;
            }
            a.Count++;
            // An event without an elapsed time still raises Count but adds no timing sample.
            if (ev.ElapsedMs is double ms)
            {
                a.Dist.Add(ms);
                // Running mean over the timed samples: after 10, 20, 30 ms the average goes 10, 15, 20.
                a.AvgMs += (ms - a.AvgMs) / a.Dist.Count;
                a.LastMs = ms;
            }
            // Only an explicit false counts as an error; a null success flag does not.
            if (ev.IsSuccess == false) a.Errors++;
            // The last parseable timestamp in list order wins, even if an earlier event carried a
            // later time.
            if (!string.IsNullOrEmpty(ev.TimestampUtc) && EventText.TryParseUtc(ev.TimestampUtc, out _)) a.LastRunTimeUtc = ev.TimestampUtc;
            if (!string.IsNullOrEmpty(ev.PipelineExecutionId)) execReq[ev.PipelineExecutionId!] = reqKey2;
        }

        // ---- route notification wrapper time per request (execution -> request, then name) ----
        var notifReq = new Dictionary<string, Dictionary<string, (double Sum, int N)>>(StringComparer.Ordinal);
        // When exactly one request had handler events, notifications without an execution id are
        // charged to it; with zero or several such requests they are dropped.
        var handlerNames = reqGross.Keys.ToList();
        var singleHandler = handlerNames.Count == 1 ? handlerNames.First() : null;

        foreach (var ev in events)
        {
            if (EventText.NormName(ev.EventName) != "NotificationPublished") continue;
            if (string.IsNullOrEmpty(ev.NotificationType) || ev.ElapsedMs is null) continue;

            string? target = null;
            // A notification whose execution id was never mapped is skipped rather than falling
            // back to the single request.
            if (!string.IsNullOrEmpty(ev.PipelineExecutionId) && execReq.TryGetValue(ev.PipelineExecutionId!, out var mapped)) target = mapped;
            else if (string.IsNullOrEmpty(ev.PipelineExecutionId)) target = singleHandler;
            if (target is null) continue;

            var nKey = EventText.ShortName(ev.NotificationType!);
            if (!notifReq.TryGetValue(target, out var byName))
            {
                byName = new Dictionary<string, (double Sum, int N)>(StringComparer.Ordinal);
                notifReq[target] = byName;
            }
            byName.TryGetValue(nKey, out var e);
            byName[nKey] = (e.Sum + ev.ElapsedMs!.Value, e.N + 1);
        }

        // ---- resolve self per request group ----
        var outBeh = new Dictionary<string, IReadOnlyList<BehaviorStat>>(StringComparer.Ordinal);
        var outReqSelf = new Dictionary<string, double>(StringComparer.Ordinal);

        // Requests seen only through behaviors, or only through handlers, both get a self-time
        // entry.
        var allRequests = new HashSet<string>(agg.Keys, StringComparer.Ordinal);
        foreach (var k in reqGross.Keys) allRequests.Add(k);

        foreach (var requestKey in allRequests)
        {
            // A request without handler samples gets a gross of 0, so its overhead is 0 as well.
            var gross = reqGross.TryGetValue(requestKey, out var gp) && gp.N > 0 ? gp.Sum / gp.N : 0;
            double notifAvg = 0;
            if (notifReq.TryGetValue(requestKey, out var nbn))
                foreach (var e in nbn.Values) if (e.N > 0) notifAvg += e.Sum / e.N;
            // Clamped at zero: a gross of 4 ms against 5 ms of notifications gives 0, not -1.
            var overhead = Math.Max(0, gross - notifAvg);

            agg.TryGetValue(requestKey, out var byBt);
            var components = byBt?.Values.Select(a => new ComponentSelfModel.Component(StripGlobal(a.BehaviorType), a.Kind, a.AvgMs)).ToList()
                             ?? new List<ComponentSelfModel.Component>();
            // ComputeSelf gets each behavior's stripped type, kind and mean plus the remaining
            // overhead, and returns self values keyed by stripped type along with the request's
            // own self time.
            var (selfMap, reqSelf) = ComponentSelfModel.ComputeSelf(components, overhead);
            outReqSelf[requestKey] = reqSelf;

            // Requests known only from handler events get a self time but no behavior list.
            if (byBt is not null)
            {
                var list = new List<BehaviorStat>(byBt.Count);
                foreach (var a in byBt.Values)
                {
                    // SelfMs falls back to the behavior's mean when the self map has no entry for
                    // its stripped type.
                    list.Add(new BehaviorStat
                    {
                        BehaviorType = a.BehaviorType,
                        Kind = a.Kind,
                        Count = a.Count,
                        Errors = a.Errors,
                        LastMs = a.LastMs,
                        AvgMs = a.AvgMs,
                        SelfMs = selfMap.TryGetValue(StripGlobal(a.BehaviorType), out var s) ? s : a.AvgMs,
                        SelfSampleCount = a.Dist.Count,
                        Distribution = a.Dist.ToDistribution(),
                        LastRunTimeUtc = a.LastRunTimeUtc
                    });
                }
                outBeh[requestKey] = list;
            }
        }

        return (outBeh, outReqSelf);
    }
}
