/*
 * Supplies shared do-nothing implementations of the schedule-sync, prediction and model-storage
 * interfaces. Queries for collections succeed with empty results. Fetches of a single race and all
 * model writes or loads fail with a message. Availability checks answer false, and nullable
 * lookups return null. None of the classes holds state, so the one instance of each exposed here
 * can be shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.WeeklyPrediction;
using GalreMex.Services.WeeklyPrediction.Models;
using Microsoft.ML;

namespace GalreMex.Services.Voting;

/// <summary>
/// 投票経路では使われないデータサービス(スケジュール同期・予測・モデルストレージ)の何もしない既定実装をまとめる。
/// 取得系は空の結果を、更新系は「サービス未登録」の失敗を返す。
/// </summary>
internal static class NullVotingDataServices
{
    /// <summary>
    /// Each property is initialized once, so every caller receives the same instance.
    /// </summary>
    public static IRcvnSyncService RcvnSyncService { get; } = new NullRcvnSyncService();

    public static IPredictionService PredictionService { get; } = new NullPredictionService();

    public static IModelStorageService ModelStorageService { get; } = new NullModelStorageService();

    private sealed class NullRcvnSyncService : IRcvnSyncService
    {
        /// <summary>
        /// An empty success means "no races" rather than an error.
        /// </summary>
        public Task<Result<IReadOnlyList<DateTime>>> GetAvailableRaceDatesAsync() => Task.FromResult(Result<IReadOnlyList<DateTime>>.Success([]));
        public Task<Result<IReadOnlyList<RA>>> GetRacesByDateAsync(DateTime date) => Task.FromResult(Result<IReadOnlyList<RA>>.Success([]));
        /// <summary>
        /// A single race cannot be produced from nothing, so this fails instead of returning an
        /// empty record.
        /// </summary>
        public Task<Result<RA>> GetRaceDetailAsync(string raceId) => Task.FromResult(Result<RA>.Failure("サービス未登録のため取得できません"));
        public Task<Result<IReadOnlyList<SE>>> GetRaceHorsesAsync(string raceId) => Task.FromResult(Result<IReadOnlyList<SE>>.Success([]));
        /// <summary>
        /// Success with a default-constructed result reports that nothing was synced.
        /// </summary>
        public Task<Result<RealtimeSyncResult>> SyncRealtimeDataAsync(IReadOnlyList<RA> races, IProgress<string>? progress = null, CancellationToken cancellationToken = default) => Task.FromResult(Result<RealtimeSyncResult>.Success(new RealtimeSyncResult()));
        /// <summary>
        /// Reports that no odds were updated, with no blocking error code, without touching any data source.
        /// </summary>
        public Task<(bool OddsUpdated, int? BlockingErrorCode)> SyncSingleRaceOddsAsync(string raceId, CancellationToken ct = default) => Task.FromResult((false, (int?)null));
        public bool IsHorseWeightAvailable(string raceId) => false;
        public bool IsOddsAvailable(string raceId) => false;
        /// <summary>
        /// Null leaves cancellation unknown, which differs from a definite false.
        /// </summary>
        public bool? IsRaceCancelled(string raceId) => null;
        public RaceScheduleStatus? GetRaceScheduleStatus(string raceId) => null;
        public IReadOnlyDictionary<int, int>? GetTanshoPayouts(string raceId) => null;
        /// <summary>
        /// The RaceChanges echoes the id and holds empty collections, so consumers can enumerate it
        /// without null checks.
        /// </summary>
        public RaceChanges GetRaceChanges(string raceId) => new() { RaceId = raceId, JockeyChanges = new Dictionary<int, JC>(), ScratchedHorses = [] };
        public void ClearAvailabilityCache() { }
    }

    private sealed class NullPredictionService : IPredictionService
    {
        /// <summary>
        /// race?.Id tolerates a null race and leaves RaceId empty; the result is always
        /// unsuccessful and carries a message.
        /// </summary>
        public Task<PredictionResult> GeneratePredictionAsync(SavedModelInfo model, RA race, IReadOnlyList<SE> horses, RaceChanges raceChanges, CancellationToken cancellationToken = default) => Task.FromResult(new PredictionResult() { RaceId = race?.Id ?? string.Empty, IsSuccess = false, ErrorMessage = "予測サービスが未登録のため実行できません" });
        public Task<BatchPredictionResult> GenerateBatchPredictionsAsync(SavedModelInfo model, IReadOnlyList<RA> races, Func<string, RaceChanges> raceChangesResolver, IProgress<PredictionProgress>? progress = null, CancellationToken cancellationToken = default) => Task.FromResult(new BatchPredictionResult() { Results = [] });
        /// <summary>
        /// The collection expression builds a new empty dictionary on each call, so a caller that
        /// mutates it affects nobody else.
        /// </summary>
        public Dictionary<int, decimal> GetWinOdds(string raceId) => [];
        public Dictionary<int, int> GetWinPopularity(string raceId) => [];
    }

    private sealed class NullModelStorageService : IModelStorageService
    {
        /// <summary>
        /// The add and remove accessors discard handlers, so subscribing does nothing and the event
        /// is never raised.
        /// </summary>
        public event EventHandler? ModelsChanged { add { } remove { } }
        public string GetModelsDirectory() => string.Empty;
        public Task<Result> SaveModelAsync(MLContext mlContext, ITransformer model, DataViewSchema schema, SavedModelInfo info) => Task.FromResult(Result.Failure("サービス未登録のため保存できません"));
        public Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadModelAsync(MLContext mlContext, string modelName) => Task.FromResult(Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>.Failure("サービス未登録のため読み込めません"));
        public IReadOnlyList<SavedModelInfo> GetAllSavedModels() => [];
        public IReadOnlyList<string> LastFailedModelNames => [];
        public Task<Result> UpdateModelMetadataAsync(SavedModelInfo info) => Task.FromResult(Result.Failure("サービス未登録のため更新できません"));
        public Task<Result> DeleteModelAsync(string modelName) => Task.FromResult(Result.Failure("サービス未登録のため削除できません"));
        /// <summary>
        /// Names are deduplicated case-insensitively, keeping the first spelling, before one
        /// failure item is produced per name. For example, {"A","a","B"} yields two failures, "A"
        /// and "B".
        /// </summary>
        public Task<IReadOnlyList<DeletionItemResult>> DeleteModelsAsync(IReadOnlyCollection<string> modelNames) => Task.FromResult<IReadOnlyList<DeletionItemResult>>([.. System.Linq.Enumerable.Distinct(modelNames, StringComparer.OrdinalIgnoreCase).Select(modelName => new DeletionItemResult(modelName, Result.Failure("サービス未登録のため削除できません")))]);
        /// <summary>
        /// Every name is reported as unavailable.
        /// </summary>
        public bool IsModelNameAvailable(string modelName) => false;
        /// <summary>
        /// The base name is returned unchanged, with nothing appended.
        /// </summary>
        public string GenerateModelName(string baseName) => baseName;
        public Task<Result> SaveModelAutoAsync(MLContext mlContext, ITransformer model, DataViewSchema schema, SavedModelInfo info, TransformationStats? transformationStats = null) => Task.FromResult(Result.Failure("サービス未登録のため保存できません"));
        public Task<Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>> LoadTorchSharpModelAsync(string modelName) => Task.FromResult(Result<(ITransformer Transformer, SavedModelInfo ModelInfo)>.Failure("サービス未登録のため読み込めません"));
        public bool IsTorchSharpModel(string modelName) => false;
    }
}
