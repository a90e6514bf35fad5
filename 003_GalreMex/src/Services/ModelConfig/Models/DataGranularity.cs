namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// データ粒度（データセットの1行が何を表すか）
/// </summary>
public enum DataGranularity
{
    /// <summary>馬単位（1行 = 1レースの1頭）</summary>
    Horse,

    /// <summary>レース単位（1行 = 1レース）</summary>
    Race,
}
