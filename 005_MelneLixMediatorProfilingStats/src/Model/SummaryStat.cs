namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Genel özet (tüm kayıtlar üzerinden, zaman penceresi yok).
/// <see cref="Empty"/>: default; TotalExecutions/TotalErrors sıfır, isim alanları null.
/// </summary>
public sealed record SummaryStat(int TotalExecutions, int TotalErrors, string? SlowestKey, double SlowestAvgMs,
                                 string? MostCalledKey, int MostCalledCount, string? LastExecutionUtc)
{
    /// <summary>
    /// Shared instance for "no executions yet"; as an immutable record, it changes only through
    /// with-copies.
    /// </summary>
    public static readonly SummaryStat Empty = new(0, 0, null, 0, null, 0, null);
}
