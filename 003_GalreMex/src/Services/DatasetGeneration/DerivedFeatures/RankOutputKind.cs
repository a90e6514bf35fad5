namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// Defines how a rank is turned into an output value.
/// </summary>
public enum RankOutputKind
{
    /// <summary>グループ内順位（同値は平均順位）。同一値には同一順位を与える。欠損は通常 null。</summary>
    RawRank,

    /// <summary>グループ内で 1-based の順位を RawRank と同じ順序付けで返し、上位ほど 1.0 に近付つく。同一値には同一順位を与える。グループ内有効行が 1 件の場合は NaN。欠損は通常 null。</summary>
    Normalized,

    /// <summary>1..threshold は 1、それ以外は 0、欠損は通常 null。</summary>
    TopFlag,

    /// <summary>グループ内 有効行数−threshold+1 以上は 1、それ以外は 0、欠損は通常 null。</summary>
    BottomFlag,
}
