/*
 * Describes one saved model as persisted metadata: trainer, task and target, feature columns,
 * adopted parameters, metrics, and the transformation, filter, derived and imported feature
 * definitions that rebuild its input. Computed members read these fields for display and checks.
 * The primary metric prefers TestMetrics and falls back to ValidationMetrics. Compatibility
 * compares the stored catalog hash with one recomputed from the saved derived and imported
 * definitions. Several flags scan FeatureColumns by prefix to tell whether horse weight, odds or
 * post-race columns are used. Members marked JsonIgnore are recomputed on each read instead of
 * being stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalreMex.Services.DatasetGeneration.Catalog;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.Training.Models;

/// <summary>
/// 保存されたモデルの情報
/// </summary>
public class SavedModelInfo
{
    /// <summary>
    /// Prefixes, not exact names: ContainsPostRaceColumns and GetUsedPostRaceColumns match with
    /// StartsWith, so a column such as "FinalOddsRank" also counts as "FinalOdds".
    /// </summary>
    private static readonly string[] PostRaceColumnNames =
    [
        "FinalOdds",
        "Ninki",
        "ActualRank",
        "Time",
        "HaronTimeL3"
    ];

    /// <summary>
    /// Read from the catalog once at type initialization. RequiresHorseWeight treats each key as an
    /// ordinal prefix of a feature column name.
    /// </summary>
    private static readonly IReadOnlyList<string> HorseWeightColumnKeys =
        FeatureCatalog.HorseWeightKeys;

    public const string CatalogIncompatibleMessage = "このモデルは現在の特徴量カタログと互換性がないため使用できません。モデルを再学習してください。";

    /// <summary>
    /// モデルファイル名（拡張子なし）
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>使用したトレーナーの識別名</summary>
    public string TrainerId { get; set; } = string.Empty;

    /// <summary>トレーナー表示名（保存時点のトレーナー名）</summary>
    public string TrainerDisplayName { get; set; } = string.Empty;

    /// <summary>
    /// タスクタイプ
    /// </summary>
    public TaskType TaskType { get; set; }

    /// <summary>
    /// 使用したモデル設定の名前
    /// </summary>
    public string ModelConfigName { get; set; } = string.Empty;

    /// <summary>
    /// 使用した特徴量カラム名
    /// </summary>
    public List<string> FeatureColumns { get; set; } = [];

    /// <summary>
    /// 目的変数カラム名
    /// </summary>
    public string LabelColumn { get; set; } = string.Empty;

    /// <summary>
    /// 予測対象のタイプ
    /// </summary>
    public TargetType? TargetType { get; set; }

    /// <summary>
    /// 予測対象タイプの表示名
    /// </summary>
    public string TargetTypeDisplayName => TargetTypeDisplayNames.Resolve(TargetType);

    /// <summary>
    /// スコア方向（Tierスコアリングで必須）
    /// </summary>
    public ScoreDirection? ScoreDirection { get; set; }

    /// <summary>
    /// 採用されたハイパーパラメータ（モデルの重要な情報）
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = [];

    /// <summary>
    /// 検証データセットでの評価指標
    /// </summary>
    public EvaluationMetrics? ValidationMetrics { get; set; }

    /// <summary>
    /// テストデータセットでの評価指標
    /// </summary>
    public EvaluationMetrics? TestMetrics { get; set; }

    /// <summary>
    /// 特徴量重要度
    /// </summary>
    public Dictionary<string, float>? FeatureImportance { get; set; }

    /// <summary>特徴量ごとの回収率寄与度</summary>
    public Dictionary<string, float>? FeatureReturnContribution { get; set; }

    /// <summary>
    /// Describes the strategy, period, stake and baseline behind FeatureReturnContribution.
    /// </summary>
    public ReturnContributionInfo? ReturnContributionMeasurement { get; set; }

    /// <summary>
    /// 学習時間
    /// </summary>
    public TimeSpan TrainingTime { get; set; }

    /// <summary>
    /// 作成日時
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// モデルファイルのパス
    /// </summary>
    public string ModelFilePath { get; set; } = string.Empty;

    /// <summary>
    /// メタデータファイルのパス
    /// </summary>
    public string MetadataFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Because of this initializer, metadata JSON without a Backend value reads back as "MLNet".
    /// </summary>
    public string Backend { get; set; } = "MLNet";

    public TorchSharpModelMetadata? TorchSharpMetadata { get; set; }

    /// <summary>
    /// 使用時のデータ変換統計
    /// </summary>
    public TransformationStats? TransformationStats { get; set; }

    /// <summary>
    /// TorchSharpモデルの保存ディレクトリ
    /// </summary>
    public string? TorchSharpModelDirectory { get; set; }

    /// <summary>
    /// 学習時のフィルタ条件
    /// </summary>
    public FilterConfig? TrainingFilter { get; set; }

    /// <summary>学習時の派生特徴量定義。</summary>
    public GalreMex.Services.DatasetGeneration.DerivedFeatures.FeatureSpecSet? DerivedFeatures
    { get; set; }

    /// <summary>
    /// 選択済み特徴量のうち変換統計に含まれないものがある場合の警告文言。
    /// 変換統計がない場合は空文字を返す。
    /// </summary>
    [JsonIgnore]
    public string? MissingSelectedFeaturesWarning
    {
        get
        {
            // Copied into a local so the lambda below captures the reference already checked for
            // null.
            var stats = TransformationStats;
            if (stats is null)
            {
                // Without stats there is no column set to check against, so the warning is empty.
                return string.Empty;
            }

            // A selected derived or imported feature counts as covered only if the predicate finds
            // its key in ColumnStats. The display names of uncovered features are collected and
            // turned into the warning text.
            var missingKeys = SelectedFeatureCoverage.MissingDisplayNames(
                DerivedFeatures, ImportedFeatures, key => stats.ColumnStats.ContainsKey(key));
            return SelectedFeatureCoverage.ModelWarning(missingKeys);
        }
    }

    /// <summary>採用時点の特徴量カタログhash</summary>
    public string? CatalogVersion { get; set; }

    /// <summary>データセットhash</summary>
    public string? DatasetHash { get; set; }

    /// <summary>使用した乱数シード（再現性の記録用）</summary>
    public int? Seed { get; set; }

    /// <summary>
    /// 学習データの最終日
    /// </summary>
    public int? TrainingDataEndDate { get; set; }

    /// <summary>取込列定義。</summary>
    public ImportedFeatureSet? ImportedFeatures { get; set; }

    /// <summary>
    /// 記録されたカタログhashが現行カタログから算出したhashと一致するか
    /// </summary>
    [JsonIgnore]
    public bool IsCatalogCompatible => CatalogVersion != null
        && string.Equals(CatalogVersion, FeatureCatalog.ComputeCatalogVersion(DerivedFeatures, ImportedFeatures), StringComparison.Ordinal);

    /// <summary>
    /// 主要指標の表示テキスト
    /// </summary>
    public string PrimaryMetricDisplayText
    {
        get
        {
            // Test metrics win whenever present. GetPrimaryMetric and GetPrimaryMetricName use the
            // same precedence, so the text, value and name always come from one metrics object.
            var metrics = TestMetrics ?? ValidationMetrics;
            if (metrics == null)
            {
                return "-";
            }

            // For example, binary metrics with Auc 0.8123456 produce "AUC: 0.8123".
            return $"{metrics.GetPrimaryMetricName()}: {metrics.GetPrimaryMetric():F4}";
        }
    }

    /// <summary>
    /// 主要指標の値を取得
    /// </summary>
    public double GetPrimaryMetric()
    {
        var metrics = TestMetrics ?? ValidationMetrics;
        // With neither metrics object set, this returns 0.0, while PrimaryMetricDisplayText shows
        // "-".
        return metrics?.GetPrimaryMetric() ?? 0.0;
    }

    /// <summary>
    /// 主要指標の名前を取得
    /// </summary>
    public string GetPrimaryMetricName()
    {
        var metrics = TestMetrics ?? ValidationMetrics;
        // "Unknown" matches the name EvaluationMetrics gives for an unrecognized task type.
        return metrics?.GetPrimaryMetricName() ?? "Unknown";
    }

    /// <summary>馬体重の特徴量を使用するかどうか。</summary>
    public bool RequiresHorseWeight => HorseWeightColumnKeys.Any(key => FeatureColumns.Exists(c => c.StartsWith(key, StringComparison.Ordinal)));

    public string HorseWeightDisplay => RequiresHorseWeight ? "あり" : "-";

    /// <summary>
    /// オッズの特徴量を使用するかどうか
    /// </summary>
    public bool RequiresOdds => FeatureColumns.Exists(c => c.StartsWith("FinalOdds") || c.Contains("Odds"));

    /// <summary>
    /// レース後情報の列を含むかどうか
    /// </summary>
    public bool ContainsPostRaceColumns => FeatureColumns.Exists(fc =>
        PostRaceColumnNames.Any(pr => fc.StartsWith(pr)));

    /// <summary>
    /// 使用されているレース後情報カラムの一覧を取得
    /// </summary>
    public IReadOnlyList<string> GetUsedPostRaceColumns()
    {
        // The result follows PostRaceColumnNames order, not FeatureColumns order. Each prefix
        // appears at most once however many columns match it, converted by
        // ColumnKeys.GetDisplayName.
        return PostRaceColumnNames
            .Where(pr => FeatureColumns.Exists(fc => fc.StartsWith(pr)))
            .Select(DatasetGeneration.ColumnKeys.GetDisplayName)
            .ToList();
    }
}
