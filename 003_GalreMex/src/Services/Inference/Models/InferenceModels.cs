using GalreMex.Infrastructure;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Inference.Models;

/// <summary>
/// 単一馬の特徴量取得結果
/// </summary>
public class FeatureExtractionResult
{
    /// <summary>
    /// 馬番
    /// </summary>
    public int Umaban { get; set; }

    /// <summary>
    /// 取得できた特徴量（カラム名 → 値）
    /// </summary>
    public Dictionary<string, object> Features { get; set; } = new();

    /// <summary>
    /// 取得に失敗したカラム名のリスト
    /// </summary>
    public List<string> MissingColumns { get; set; } = new();

    /// <summary>
    /// すべての特徴量が取得できたかどうか
    /// </summary>
    public bool IsComplete => MissingColumns.Count == 0;
}

/// <summary>
/// レース全体の特徴量取得結果
/// </summary>
public class RaceExtractionResult
{
    /// <summary>
    /// レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 各馬の結果
    /// </summary>
    public List<FeatureExtractionResult> HorseResults { get; set; } = new();

    /// <summary>
    /// 全馬のデータが取得できたかどうか
    /// </summary>
    public bool IsComplete => HorseResults.All(r => r.IsComplete);

    /// <summary>
    /// 取得に失敗した馬のリスト
    /// </summary>
    public List<FeatureExtractionResult> IncompleteHorses => HorseResults.Where(r => !r.IsComplete).ToList();

    /// <summary>
    /// スキップの理由（不完全な場合のみ）
    /// </summary>
    public string GetSkipReason()
    {
        // An empty horse list counts as complete, so it yields an empty reason.
        if (IsComplete) return string.Empty;

        var incomplete = IncompleteHorses;
        if (incomplete.Count == 0) return string.Empty;

        var horseMessages = incomplete.Select(h =>
        {
            // Missing column keys are shown through their display names, e.g. "5番(colA,colB)".
            var missing = string.Join(",", h.MissingColumns.Select(DatasetGeneration.ColumnKeys.GetDisplayName));
            return $"{h.Umaban}番({missing})";
        }).ToList();

        return $"以下の馬のデータが未取得のため予測できません: {string.Join(", ", horseMessages)}";
    }
}

/// <summary>
/// 推論結果
/// </summary>
public class InferenceResult
{
    /// <summary>
    /// 推論が成功したかどうか
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// エラーメッセージ（失敗時のみ）
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;

    /// <summary>
    /// 各馬のスコア
    /// </summary>
    public List<HorseScore> Scores { get; set; } = new();

    /// <summary>
    /// 成功結果を作成する
    /// </summary>
    public static InferenceResult Success(List<HorseScore> scores)
        => new InferenceResult { IsSuccess = true, Scores = scores };

    /// <summary>
    /// 失敗結果を作成する
    /// </summary>
    public static InferenceResult Failure(string errorMessage)
        => new InferenceResult { IsSuccess = false, ErrorMessage = errorMessage };
}

/// <summary>
/// 単一馬の推論スコア
/// </summary>
public class HorseScore
{
    /// <summary>
    /// 馬番
    /// </summary>
    public int Umaban { get; set; }

    /// <summary>
    /// モデルの生スコア
    /// </summary>
    public float Score { get; set; }

    /// <summary>
    /// 確率
    /// </summary>
    public float Probability { get; set; }
}

/// <summary>
/// ロード済みモデル情報
/// </summary>
public class LoadedModel : IDisposable
{
    /// <summary>
    /// モデル名
    /// </summary>
    public string ModelName { get; }

    /// <summary>
    /// モデル情報
    /// </summary>
    public SavedModelInfo ModelInfo { get; }

    /// <summary>
    /// ロードされた変換器（ML.NET Transformer または TorchSharp TransformerAdapter）
    /// </summary>
    public Microsoft.ML.ITransformer Transformer { get; }

    /// <summary>
    /// MLContext（バックエンドに関わらず参照保持。Dispose 対象ではない）
    /// </summary>
    public Microsoft.ML.MLContext MlContext { get; }

    /// <summary>
    /// 推論バックエンド
    /// </summary>
    public ModelBackend Backend { get; }

    public LoadedModel(string modelName, SavedModelInfo modelInfo, Microsoft.ML.ITransformer transformer, Microsoft.ML.MLContext mlContext, ModelBackend backend)
    {
        ModelName = modelName;
        ModelInfo = modelInfo;
        Transformer = transformer;
        MlContext = mlContext;
        Backend = backend;
    }

    /// <summary>
    /// リソースを解放する。
    /// 変換器が IDisposable を実装している場合のみ解放する。
    /// </summary>
    public void Dispose()
    {
        // The transformer is owned by this object; the MLContext is not.
        if (Transformer is IDisposable disposable)
            disposable.Dispose();
    }
}
