/*
 * Loads trained models by name and scores one race's horses with them. LoadModelAsync first looks
 * in a name-keyed cache. On a miss, models whose backend is TorchSharp go through the libtorch
 * runtime gate and the storage service's TorchSharp loader, and all others go through its ML.NET
 * loader; either result is wrapped in a LoadedModel that shares the single seeded MLContext, then
 * cached. RunInference wraps each feature row in InferenceInput, declares the vector size, runs
 * the model's transformer and turns each prediction row into a HorseScore. Exceptions from loading
 * and inference come back as failure results, and ClearCache or Dispose disposes and empties the
 * cache.
 */
using System.Collections.Concurrent;
using Microsoft.ML;
using Microsoft.ML.Data;
using GalreMex.Infrastructure;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// 推論用のデータクラス
/// </summary>
internal class InferenceInput
{
    /// <summary>
    /// No size is given here; RunInference sets the vector length from the first feature row
    /// through a schema definition.
    /// </summary>
    [VectorType]
    public float[] Features { get; set; } = Array.Empty<float>();
}

/// <summary>
/// モデル推論サービス実装
/// </summary>
public class ModelInferenceService : IModelInferenceService, IDisposable
{
    private readonly IModelStorageService _modelStorageService;
    private readonly MLContext _mlContext;
    /// <summary>
    /// Keyed by model name alone, so a later request with the same name gets the cached instance
    /// whatever else its SavedModelInfo holds.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedModel> _modelCache;
    private readonly Func<LibtorchRuntimeAvailability> _getLibtorchRuntimeAvailability;

    public ModelInferenceService(
        IModelStorageService modelStorageService,
        Func<LibtorchRuntimeAvailability>? getLibtorchRuntimeAvailability = null)
    {
        _modelStorageService = modelStorageService ?? throw new ArgumentNullException(nameof(modelStorageService));
        // シード固定で MLContext を作成し、推論時の結果を決定論的にする。
        _mlContext = new MLContext(seed: 42);
        _modelCache = new ConcurrentDictionary<string, LoadedModel>();
        // TorchSharp モデルを実際に読む直前の安全性ゲート。UI 側の制御とは独立して
        // ここでも必ず経由されるため、ランタイム不足でネイティブ初期化クラッシュしない。
        _getLibtorchRuntimeAvailability = getLibtorchRuntimeAvailability ?? LibtorchRuntimeInventory.Evaluate;
    }

    /// <inheritdoc />
    public async Task<Result<LoadedModel>> LoadModelAsync(SavedModelInfo modelInfo)
    {
        if (modelInfo == null)
            return Result<LoadedModel>.Failure("モデル情報がnullです");

        // キャッシュをチェック
        if (_modelCache.TryGetValue(modelInfo.Name, out var cached))
        {
            Serilog.Log.Debug("[ModelInferenceService] キャッシュからモデルを取得: {ModelName}", modelInfo.Name);
            return Result<LoadedModel>.Success(cached);
        }

        try
        {
            LoadedModel loadedModel;

            // Backend 別のロードパス（ML.NET / TorchSharp）へ分岐する。
            if (TorchSharpModelRuntimeGate.RequiresLibtorch(modelInfo))
            {
                var gateFailure = TorchSharpModelRuntimeGate.Check(modelInfo, _getLibtorchRuntimeAvailability);
                if (gateFailure != null)
                {
                    Serilog.Log.Warning(
                        "[ModelInferenceService] libtorch ランタイムが使えないため TorchSharp モデルを読み込みません: {ModelName} ({Availability})",
                        modelInfo.Name,
                        gateFailure.Availability);
                    // The gate's exception is passed along with the failure, so the caller
                    // receives the runtime availability and not just a message.
                    return Result<LoadedModel>.Failure(gateFailure.Message, gateFailure);
                }

                var torchResult = await _modelStorageService.LoadTorchSharpModelAsync(modelInfo.Name);
                if (!torchResult.IsSuccess)
                    return Result<LoadedModel>.Failure(torchResult.ErrorMessage ?? "TorchSharpモデルのロードに失敗しました");

                loadedModel = new LoadedModel(
                    modelInfo.Name,
                    torchResult.Value.ModelInfo,
                    torchResult.Value.Transformer,
                    _mlContext,
                    ModelBackend.TorchSharp);
            }
            else
            {
                var loadResult = await _modelStorageService.LoadModelAsync(_mlContext, modelInfo.Name);
                if (!loadResult.IsSuccess)
                    return Result<LoadedModel>.Failure(loadResult.ErrorMessage ?? "ML.NETモデルのロードに失敗しました");

                loadedModel = new LoadedModel(
                    modelInfo.Name,
                    loadResult.Value.ModelInfo,
                    loadResult.Value.Transformer,
                    _mlContext,
                    ModelBackend.MLNet);
            }

            // If another call stored the same name first, TryAdd leaves that entry in place, and
            // this call still returns its own instance, which is not cached.
            _modelCache.TryAdd(modelInfo.Name, loadedModel);
            Serilog.Log.Information("[ModelInferenceService] モデルをロードしました: {ModelName} (Backend: {Backend})", modelInfo.Name, loadedModel.Backend);

            return Result<LoadedModel>.Success(loadedModel);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[ModelInferenceService] モデルのロードに失敗しました: {ModelName}", modelInfo.Name);
            return Result<LoadedModel>.Failure($"モデルのロードに失敗しました: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public InferenceResult RunInference(LoadedModel loadedModel, float[][] features, int[] umabans)
    {
        if (loadedModel == null)
            return InferenceResult.Failure("ロード済みモデルがnullです");

        if (features == null || features.Length == 0)
            return InferenceResult.Failure("特徴量が空です");

        // Horse numbers are matched to feature rows by position, so both arrays must have the same
        // length.
        if (umabans == null || umabans.Length != features.Length)
            return InferenceResult.Failure("馬番と特徴量の数が一致しません");

        try
        {
            // The first row's length sets the vector size declared for every row.
            var featureDimension = features[0].Length;
            Serilog.Log.Debug("[ModelInferenceService] 推論実行: {Count}頭, FeatureDim={Dim}", features.Length, featureDimension);

            var inferenceData = features.Select(f => new InferenceInput { Features = f }).ToList();

            var schemaDef = SchemaDefinition.Create(typeof(InferenceInput), SchemaDefinition.Direction.Both);
            // Declaring a size turns Features into a fixed-length Single vector, for example 120
            // floats for a 120-column row, instead of the variable-length vector that the
            // attribute alone gives.
            schemaDef["Features"].ColumnType = new VectorDataViewType(NumberDataViewType.Single, featureDimension);

            var dataView = loadedModel.MlContext.Data.LoadFromEnumerable(inferenceData, schemaDef);

            // ML.NET evaluates the transform lazily, so model errors may only surface while
            // ExtractScores reads the cursor, which still happens inside this try.
            var predictions = loadedModel.Transformer.Transform(dataView);

            var scores = ExtractScores(loadedModel, predictions, umabans);

            Serilog.Log.Debug("[ModelInferenceService] 推論完了: {Count}頭", scores.Count);
            return InferenceResult.Success(scores);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[ModelInferenceService] 推論中にエラーが発生しました");
            return InferenceResult.Failure($"推論中にエラーが発生しました: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads one score per prediction row. It prefers a Score column, then PredictedLabel, and uses
    /// a Probability column when there is one; otherwise it takes the sigmoid of the score.
    /// </summary>
    private List<HorseScore> ExtractScores(LoadedModel loadedModel, IDataView predictions, int[] umabans)
    {
        var scores = new List<HorseScore>();

        var schema = predictions.Schema;

        string? scoreColumnName = null;
        string? probabilityColumnName = null;

        if (schema.GetColumnOrNull("Score").HasValue)
            scoreColumnName = "Score";
        else if (schema.GetColumnOrNull("PredictedLabel").HasValue)
            scoreColumnName = "PredictedLabel";

        if (schema.GetColumnOrNull("Probability").HasValue)
            probabilityColumnName = "Probability";

        Serilog.Log.Debug("[ModelInferenceService] スコアカラム: {ScoreColumn}, 確率カラム: {ProbColumn}", scoreColumnName, probabilityColumnName);

        // Having no usable score column is an error; RunInference catches this exception and
        // returns a failure with its message.
        if (scoreColumnName == null)
        {
            var columns = schema.Select(c => c.Name);
            Serilog.Log.Warning("[ModelInferenceService] スコアカラムが見つかりませんでした。スキーマ: {Schema}", string.Join(", ", columns));
            throw new InvalidOperationException("モデルの出力にScoreカラムが見つかりませんでした。モデルが正しく学習されていない可能性があります。");
        }

        using var cursor = predictions.GetRowCursor(schema);

        Func<float>? getScore = null;
        Func<float>? getProbability = null;

        if (scoreColumnName != null)
        {
            var column = schema.GetColumnOrNull(scoreColumnName);
            if (column.HasValue)
            {
                // For a vector-typed score, only the first element is used, and an empty vector
                // gives 0.
                if (column.Value.Type is VectorDataViewType)
                {
                    var scoreBuffer = default(VBuffer<float>);
                    var getter = cursor.GetGetter<VBuffer<float>>(column.Value);
                    getScore = () =>
                    {
                        getter(ref scoreBuffer);
                        return scoreBuffer.DenseValues().FirstOrDefault();
                    };
                }
                else
                {
                    var getter = cursor.GetGetter<float>(column.Value);
                    // The getter writes into this captured variable, which is reused for every
                    // row.
                    var val = 0f;
                    getScore = () =>
                    {
                        getter(ref val);
                        return val;
                    };
                }
            }
        }

        if (probabilityColumnName != null)
        {
            var column = schema.GetColumnOrNull(probabilityColumnName);
            if (column.HasValue)
            {
                var getter = cursor.GetGetter<float>(column.Value);
                var val = 0f;
                getProbability = () =>
                {
                    getter(ref val);
                    return val;
                };
            }
        }

        var index = 0;
        // Rows are paired with horse numbers by index, and rows beyond the end of the umabans
        // array are not read.
        while (cursor.MoveNext())
        {
            if (index >= umabans.Length)
                break;

            var score = getScore?.Invoke() ?? 0f;
            // Example: with no Probability column, a score of 0 gives 0.5 and a score of 2 gives
            // about 0.88.
            var probability = getProbability?.Invoke() ?? Sigmoid(score);

            scores.Add(new HorseScore
            {
                Umaban = umabans[index],
                Score = score,
                Probability = probability
            });

            index++;
        }

        return scores;
    }

    private static float Sigmoid(float x)
    {
        return 1.0f / (1.0f + (float)Math.Exp(-x));
    }

    /// <inheritdoc />
    public void ClearCache()
    {
        // Every cached model is disposed, including instances already handed to callers, since the
        // cache holds those same objects.
        foreach (var model in _modelCache.Values)
        {
            model.Dispose();
        }
        _modelCache.Clear();
        Serilog.Log.Information("[ModelInferenceService] モデルキャッシュをクリアしました");
    }

    public void Dispose()
    {
        ClearCache();
    }
}
