using System.Collections.Generic;
using System.Threading;
using GalreMex.Services.DatasetGeneration.OaiData;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// 学習の状態と設定断片生成を担うオーケストレータのインターフェース。<br/>
/// アプリ全体で単一の学習状態を保つユースケース層のオブジェクト。
/// </summary>
public interface ITrainingOrchestrator : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
    // ── 状態の問い合わせ ──

    /// <summary>学習中か</summary>
    bool IsTraining { get; }

    /// <summary>何らかの処理でビジーか</summary>
    bool IsBusy { get; }

    /// <summary>ビジーの理由となっている操作名</summary>
    string? BusyOperation { get; }

    /// <summary>ビジーの理由を説明する文字列を返す</summary>
    string DescribeBusyReason();

    /// <summary>
    /// ビジー区間に入る（ビジー中で入れない場合は null）。
    /// 学習固有の処理は <see cref="ITrainingEntry.BeginTraining"/> 側に置く。
    /// </summary>
    ITrainingEntry? TryEnter(string operation);

    /// <summary>学習を実行したかどうか</summary>
    bool HasEnteredTraining { get; }

    /// <summary>学習のキャンセル処理中か</summary>
    bool IsCancelling { get; }

    /// <summary>キャンセルボタンを有効化できるか（学習中かつキャンセル未要求）</summary>
    bool CanCancel { get; }

    /// <summary>現在の学習を中断する（学習中のみ有効）</summary>
    void Cancel();

    /// <summary>学習の中断を伝える<see cref="CancellationToken"/></summary>
    CancellationToken CancellationToken { get; }

    // ── 状態変化通知 ──

    /// <summary>学習開始時に発生する</summary>
    event System.EventHandler? TrainingStarted;

    /// <summary>学習終了時に発生する</summary>
    event System.EventHandler? TrainingEnded;

    /// <summary>学習キャンセル時に発生する</summary>
    event System.EventHandler? TrainingCancelled;

    /// <summary>学習を実行したことを記録する</summary>
    void MarkTrainingEntered();

    /// <summary>停止条件を生成します</summary>
    StoppingCondition CreateStoppingCondition(
        bool useStoppingLimits,
        bool useMaxTrials,
        int maxTrials,
        bool useMaxTime,
        int maxTimeMinutes,
        EarlyStoppingConfig earlyStoppingConfig);

    /// <summary>学習設定を生成します</summary>
    TrainingConfig CreateTrainingConfig(
        string trainerId,
        TaskType taskType,
        TargetType targetType,
        string? modelConfigName,
        bool enableTuning,
        Dictionary<string, object[]> searchSpace,
        StoppingCondition stoppingCondition,
        int maxDegreeOfParallelism,
        TuningMetricType metricType = TuningMetricType.Auto,
        string? returnRateStrategyId = null,
        decimal returnRateUnitBet = 100m,
        bool useUnbalancedClassHandling = false,
        double? positiveClassRatio = null,
        bool skipFeatureImportance = true,
        int? seed = null);

    /// <summary>
    /// タスク種別に対応する評価指標名を取得します。
    /// </summary>
    string GetMetricName(TaskType taskType);
}
