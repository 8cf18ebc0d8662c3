using MelneLix.Mediator.Profiling.Stats.Model;

namespace MelneLix.Mediator.Profiling.Stats.Internal;

/// <summary>
/// Collects timing samples and turns them into a <see cref="Distribution"/>.
/// </summary>
internal sealed class StatsAccumulator
{
    private readonly List<double> _samples = new();

    public int Count => _samples.Count;

    public void Add(double value) => _samples.Add(value);

    public Distribution ToDistribution()
    {
        if (_samples.Count == 0) return Distribution.Empty;

        var sorted = _samples.ToArray();
        Array.Sort(sorted);
        return new Distribution
        {
            SampleCount = sorted.Length,
            MeanMs = sorted.Average(),
            P50Ms = NearestRank(sorted, 50),
            P95Ms = NearestRank(sorted, 95),
            P99Ms = NearestRank(sorted, 99),
            MaxMs = sorted[sorted.Length - 1]
        };
    }

    /// <summary>
    /// Nearest rank: the smallest sample with at least <paramref name="percent"/> % of the samples at or
    /// below it. With 100 samples 1..100, p99 is 99; with 10 samples, p95 and p99 are both the largest.
    /// </summary>
    private static double NearestRank(double[] sorted, int percent)
    {
        int rank = (percent * sorted.Length + 99) / 100;
        return sorted[Math.Max(rank, 1) - 1];
    }
}
