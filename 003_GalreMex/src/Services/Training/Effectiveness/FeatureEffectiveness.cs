namespace GalreMex.Services.Training.Effectiveness;

/// <summary>
/// モデルが保存する特徴量毎の有効度情報を、
/// 表示／ランキングに使う形へ組み立てた結果。
///
/// 次の３分類はこの項目間に不変条件として成り立つ：
///   特徴量重要度があるが還元率寄与度がない
///     → HasImportance = true, HasReturnContribution = false
///   還元率寄与度があるが特徴量重要度がない
///     → HasImportance = false, HasReturnContribution = true
///   上記の２つがある
///     → HasImportance = true, HasReturnContribution = true
/// </summary>
public class FeatureEffectiveness
{
    /// <summary>特徴量重要度が保存されていたか</summary>
    public bool HasImportance { get; init; }

    /// <summary>
    /// Unnormalised importance; may be negative, and ranking uses this value.
    /// </summary>
    public float ImportanceRaw { get; init; }

    /// <summary>
    /// 表示用に正規化された％（正値合計=100、負値は0%扱い）。
    /// 算出に正値合計を使うため、正値が１つも無い／すべて0の
    /// モデルでは0%になる。ランキングはこの値ではなく
    /// ImportanceRaw や還元率寄与度で並べるため影響を受けない。
    /// </summary>
    public double ImportancePercent { get; init; }

    /// <summary>ノイズ・害フラグ（特徴量重要度が保存されていた時のみ算出）</summary>
    public bool IsHarmful { get; init; }

    /// <summary>還元率寄与度が保存されていたか</summary>
    public bool HasReturnContribution
    {
        // Derived from ReturnContributionRaw, so the two can never disagree.
        get { return ReturnContributionRaw.HasValue; }
    }

    /// <summary>
    /// Null means the model stored no return contribution for this key.
    /// </summary>
    public float? ReturnContributionRaw { get; init; }

    /// <summary>
    /// Key from the importance or contribution dictionaries; unique within one Compute result.
    /// </summary>
    public string Key { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;
}
