namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>10 sn / 1 dk / 5 dk pencerelerinin toplu sonucu.</summary>
/// <param name="Last10s">Son 10 sn</param>
/// <param name="Last1m">Son 1 dk</param>
/// <param name="Last5m">Son 5 dk</param>
public sealed record RollingWindows(WindowStat Last10s, WindowStat Last1m, WindowStat Last5m);
