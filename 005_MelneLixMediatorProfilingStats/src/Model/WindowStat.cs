namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>Request/Stream/Handler için tek bir pencere özetidir.</summary>
/// <param name="Calls">Bu pencerede kaçınca çalıştı</param>
/// <param name="Errors">Kaç tanesi hata ile bitti</param>
/// <param name="AvgMs">Ort. süre (ms)</param>
/// <param name="P50Ms">Medyan (p50) süre (ms)</param>
/// <param name="P95Ms">p95 süre (ms)</param>
/// <param name="P99Ms">p99 süre (ms)</param>
/// <param name="MaxMs">Maks. süre (ms)</param>
public sealed record WindowStat(int Calls, int Errors, double AvgMs, double P50Ms, double P95Ms, double P99Ms, double MaxMs);
