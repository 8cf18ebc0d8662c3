using System.Collections.Generic;
using System.Linq;

namespace MelneLix.Mediator.Profiling.Stats.Internal;

/// <summary>
/// Pure, dispatch-free model of inclusive→<c>self</c> resolution for the pipeline
/// breakdown (the "things account for 100% and don't double count" rule).
/// </summary>
/// <remarks>
/// Each component's <c>avg_ms</c> is inclusive of everything nested inside it. Walking
/// the NESTING spine outermost→innermost, each behavior/stream-behavior owns
/// <c>avg_ms − next_nested_avg</c>, and the innermost nested component owns the residual
/// down to the handler floor. Components that are not on the spine keep their
/// INCLUSIVE <c>avg_ms</c> as their value.
/// </remarks>
internal static class ComponentSelfModel
{
    // The kinds that make up the nesting spine.
    private static readonly HashSet<string> NestingKinds = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "Behavior", "StreamBehavior"
    };

    public readonly struct Component
    {
        public string Name { get; }
        public string Kind { get; }
        public double AvgMs { get; }
        public Component(string name, string kind, double avgMs) { Name = name; Kind = kind; AvgMs = avgMs; }
    }

    public static (Dictionary<string, double> Self, double HandlerFloorMs) ComputeSelf(
        IReadOnlyList<Component> components, double handlerFloorMs)
    {
        // Ordinal keys mean names that differ only in case stay separate. A repeated name keeps
        // only the last value written to it.
        var self = new Dictionary<string, double>(System.StringComparer.Ordinal);
        // Sorting by inclusive average rebuilds the spine outermost to innermost. For example,
        // averages 10, 6 and 4 with a floor of 1 give self times of 4, 2 and 3.
        var nesting = components.Where(c => NestingKinds.Contains(c.Kind))
                                .OrderByDescending(c => c.AvgMs).ToList();

        // Floor can't exceed the innermost nested component (else self would go negative).
        double innermostAvg = nesting.Count > 0 ? nesting[nesting.Count - 1].AvgMs : 0d;
        // With an empty spine, the floor passes through unclamped.
        double floor = nesting.Count > 0 ? System.Math.Min(handlerFloorMs, innermostAvg) : handlerFloorMs;

        for (int i = 0; i < nesting.Count; i++)
        {
            double nextAvg = i + 1 < nesting.Count ? nesting[i + 1].AvgMs : floor;
            // The clamp to zero keeps equal averages, or a floor above a component, from producing
            // negative self time.
            self[nesting[i].Name] = System.Math.Max(0d, nesting[i].AvgMs - nextAvg);
        }

        // Off-spine components keep their INCLUSIVE average.
        foreach (var c in components)
            if (!self.ContainsKey(c.Name)) self[c.Name] = c.AvgMs;

        // Return the clamped floor so callers can see the handler share that the spine actually
        // leaves behind.
        return (self, floor);
    }
}
