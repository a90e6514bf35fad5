using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量 1 つぶん (1 row) の Feature 定義。
/// Operator に対応する config は 1 つだけが non-null で残る (PreviewRouter / Validation 経路で使い分け)。
/// </summary>
public class DerivedFeatureSpec
{
    /// <summary>スペック内 unique キー (master 段階で重複排除した unique ID)</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 出力列名。物理ソース列名と衝突しない前提で生成層 (BuildService Build) が決定する。
    /// 連番 (1), (2), ... suffix も採用 master 段階で付与される。
    /// </summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    /// <summary>
    /// Selects which of the config properties below is read; the others are expected to stay null.
    /// </summary>
    public DerivedFeatureOperator Operator { get; set; }

    /// <summary>
    /// 出力 column の ScaleType。既定は <see cref="ScaleType.Ratio"/>。
    /// </summary>
    public ScaleType OutputScale { get; set; } = ScaleType.Ratio;

    /// <summary>
    /// Only the config matching Operator is read by the source-column collector; the canonicalizer
    /// serializes all six, so a stray non-null config still changes the fingerprint.
    /// </summary>
    public WindowBlockConfig? Window { get; set; }

    public RatioBlockConfig? Ratio { get; set; }

    public RankBlockConfig? Rank { get; set; }

    public AggregateBlockConfig? Aggregate { get; set; }

    public ChangeBlockConfig? Change { get; set; }

    public ArithmeticBlockConfig? Arithmetic { get; set; }
}
