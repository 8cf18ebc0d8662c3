namespace MelneLix.Mediator.Profiling.Stats.Model;

/// <summary>
/// Stream davranışı istatistiği (dar):
/// duration / time to first item / item count / items per second.
/// </summary>
public sealed record StreamBehaviorStat
{
    /// <summary>Handler/davranış tipi anahtarı</summary>
    public required string BehaviorType { get; init; }
    /// <summary>Toplam stream sayısı</summary>
    public int Count { get; init; }
    /// <summary>Ort. süre (ms)</summary>
    public double AvgMs { get; init; }
    /// <summary>
    /// Süre tabanlı dağılım. Varsayılan değer <see cref="Model.Distribution.Empty"/>.
    /// </summary>
    public Distribution Distribution { get; init; } = Model.Distribution.Empty;
    /// <summary>Tüm örneklerdeki ortalama first-item gecikmesi (ms).</summary>
    public double AvgFirstItemMs { get; init; }
    /// <summary>Ortalama items/sn.</summary>
    public double AvgItemsPerSec { get; init; }
    /// <summary>Hata ile biten stream sayısı</summary>
    public int Errors { get; init; }
    /// <summary>İptal edilmiş stream sayısı</summary>
    public int Cancelled { get; init; }
}
