namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>Optional load-time configuration for the analyzer.</summary>
public sealed record ProfilerOptions(double LatencyBudgetP99Ms, DateTime NowUtc);
