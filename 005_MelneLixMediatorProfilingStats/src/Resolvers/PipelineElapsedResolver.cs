/*
 * Computes a total elapsed time in milliseconds for each handler execution id: the handler's own
 * elapsed time plus the elapsed time of pre-processor and post-processor behavior steps tied to
 * it. If the list contains a HandlerStart event, steps are tied to a handler by their position
 * among events of the same request type. Otherwise they are tied by a shared pipeline execution
 * id. Names are compared after EventText.NormName, and only BehaviorStop steps with a positive
 * elapsed time are added.
 */
using MelneLix.Mediator.Profiling.Stats.Internal;
using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats.Resolvers;

internal static class PipelineElapsedResolver
{
    /// <summary>
    /// Matches on an ordinal, case-sensitive substring, so a null or empty type is never a
    /// pre-processor.
    /// </summary>
    private static bool IsPreProcessorType(string? behaviorType)
    {
        return !string.IsNullOrEmpty(behaviorType)
               && behaviorType!.IndexOf("PreProcessor", StringComparison.Ordinal) >= 0;
    }

    private static bool IsPostProcessorType(string? behaviorType)
    {
        return !string.IsNullOrEmpty(behaviorType)
               && behaviorType!.IndexOf("PostProcessor", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Example, for one request type in input order: a PreProcessor BehaviorStop of 2 ms,
    /// HandlerStart, a HandlerStop of 10 ms, a PostProcessor BehaviorStop of 3 ms, then the next
    /// HandlerStart. The HandlerStop's ExecutionId maps to 10 + 2 + 3 = 15.
    /// </summary>
    public static Dictionary<string, double> ResolvePipelineElapsedMs(IReadOnlyList<ProfilingEvent> events)
    {
        // One HandlerStart anywhere in the list selects the positional path, because HandlerStart
        // is what ends the forward walk.
        var hasHandlerStart = false;
        for (var i = 0; i < events.Count; i++)
        {
            if (EventText.NormName(events[i].EventName) == "HandlerStart")
            {
                hasHandlerStart = true;
                break;
            }
        }

        if (!hasHandlerStart)
        {
            return ResolveByPipelineId(events);
        }

        // Indices are grouped by the raw RequestType and keep input order, so each walk sees only
        // one request type. Events with no RequestType take part in nothing.
        var globalidxByShort = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (var i = 0; i < events.Count; i++)
        {
            var shortName = events[i].RequestType;
            if (string.IsNullOrEmpty(shortName))
            {
                continue;
            }

            if (!globalidxByShort.TryGetValue(shortName, out var list))
            {
                list = new List<int>();
                globalidxByShort[shortName] = list;
            }
            list.Add(i);
        }

        var elapsed = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var gi in globalidxByShort)
        {
            var globalidxs = gi.Value;
            for (var pos = 0; pos < globalidxs.Count; pos++)
            {
                var evt = events[globalidxs[pos]];
                var evtName = EventText.NormName(evt.EventName);
                // Only handler stops and exceptions produce entries, and they need an ExecutionId
                // because it is the output key.
                if (evtName != "HandlerStop" && evtName != "HandlerException")
                {
                    continue;
                }
                if (string.IsNullOrEmpty(evt.ExecutionId))
                {
                    continue;
                }

                // A missing handler elapsed counts as 0, leaving only the surrounding steps.
                var handlerMs = evt.ElapsedMs ?? 0.0;
                var preMs = 0.0;
                var postMs = 0.0;

                // Walk backwards to the prior handler boundary, summing the
                // pre-processor pipeline steps that wrap this handler.
                for (var prev = pos - 1; prev >= 0; prev--)
                {
                    var e = events[globalidxs[prev]];
                    var noms = EventText.NormName(e.EventName);
                    // The walk stops at the previous handler completion, not at this handler's own
                    // HandlerStart, so pre-processor steps logged before that start are still
                    // counted.
                    if (noms == "HandlerStop" || noms == "HandlerException")
                    {
                        break;
                    }
                    if (noms == "BehaviorStop" && IsPreProcessorType(e.BehaviorType))
                    {
                        var ms = e.ElapsedMs;
                        if (ms.HasValue && ms.Value > 0.0)
                        {
                            preMs += ms.Value;
                        }
                    }
                }

                // Walk forward to the next handler start, summing the
                // post-processor pipeline steps that follow this handler.
                for (var next = pos + 1; next < globalidxs.Count; next++)
                {
                    var e = events[globalidxs[next]];
                    var noms = EventText.NormName(e.EventName);
                    if (noms == "HandlerStart")
                    {
                        break;
                    }
                    if (noms == "BehaviorStop" && IsPostProcessorType(e.BehaviorType))
                    {
                        var ms = e.ElapsedMs;
                        if (ms.HasValue && ms.Value > 0.0)
                        {
                            postMs += ms.Value;
                        }
                    }
                }

                // A repeated ExecutionId is overwritten by the later event in its group.
                elapsed[evt.ExecutionId!] = handlerMs + preMs + postMs;
            }
        }

        return elapsed;
    }

    /// <summary>
    /// Example: pipeline id P has a PreProcessor stop of 2 ms and a PostProcessor stop of 3 ms, so
    /// P sums to 5. A HandlerStop of 10 ms on P then gets 15.
    /// </summary>
    private static Dictionary<string, double> ResolveByPipelineId(IReadOnlyList<ProfilingEvent> events)
    {
        // Sum every pre- and post-processor step on its shared pipeline id, then add
        // it to the handler elapsed of the same pipeline id.
        var preByPipelineId = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            if (EventText.NormName(e.EventName) != "BehaviorStop" || string.IsNullOrEmpty(e.PipelineExecutionId))
            {
                continue;
            }
            var ms0 = e.ElapsedMs;
            if (!ms0.HasValue || ms0.Value <= 0.0)
            {
                continue;
            }
            var isPre = IsPreProcessorType(e.BehaviorType);
            var isPost = IsPostProcessorType(e.BehaviorType);
            if (!isPre && !isPost)
            {
                continue;
            }
            // TryGetValue leaves existing at 0 for a new id. Post-processor steps land in this
            // same sum.
            preByPipelineId.TryGetValue(e.PipelineExecutionId!, out var existing);
            preByPipelineId[e.PipelineExecutionId!] = existing + ms0.Value;
        }

        var elapsed = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            var nominal = EventText.NormName(e.EventName);
            if (nominal != "HandlerStop" && nominal != "HandlerException")
            {
                continue;
            }
            if (string.IsNullOrEmpty(e.ExecutionId))
            {
                continue;
            }

            // Every handler completion on the same pipeline id receives the whole sum. A handler
            // with no pipeline id or no matching steps keeps only its own elapsed time, or 0.
            var handlerMs = e.ElapsedMs ?? 0.0;
            if (!string.IsNullOrEmpty(e.PipelineExecutionId)
                && preByPipelineId.TryGetValue(e.PipelineExecutionId!, out var preMs))
            {
                handlerMs += preMs;
            }
            elapsed[e.ExecutionId!] = handlerMs;
        }
        return elapsed;
    }
}
