using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training.Labeling;

/// <summary>
/// タスクラベラー（出走馬1頭ごとに目的変数の値を計算する）
/// </summary>
public interface ILabeler
{
    /// <summary>ラベラーID（パイプライン設定の LabelerId に書かれる）</summary>
    string Id { get; }

    /// <summary>表示名</summary>
    string DisplayName { get; }

    /// <summary>説明</summary>
    string Description { get; }

    /// <summary>対応する目的変数の種類</summary>
    TargetType TargetType { get; }

    /// <summary>このラベルで学習するときのタスク種別</summary>
    TaskType ResultingTaskType { get; }

    /// <summary>
    /// ラベル値を計算する。着順未確定などでラベルを付けられない馬は null
    /// </summary>
    object? ComputeLabel(SE horse, RA race);
}
