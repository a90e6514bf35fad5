/*
 * Provides the items that the training and grid-search selection lists bind to. Each item pairs an
 * enum value, ID or definition with Japanese display text. AggregationMethodItem and
 * MissingValueStrategyItem expose shared static instances and lists, built once per AppDomain and
 * reused by every reader. TrainerItem and TuningMetricTypeItem derive from ObservableObject, so
 * the view is notified when IsEnabled or DisabledReason change. The remaining items are immutable
 * and return DisplayName from ToString. MissingValueStrategyItem declares its singletons before
 * the lists that hold them; static initializers run in textual order, so moving the lists above
 * the singletons would fill them with nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CsvHelper;
using GalreMex.Services;
using GalreMex.Services.Training;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Trainers;
using GalreMex.Services.ModelConfig.Models;
using Serilog;

namespace GalreMex.ViewModels.Training;

/// <summary>
/// 集約方法の選択肢
/// </summary>
public class AggregationMethodItem
{
    /// <summary>集約方法</summary>
    public AggregationMethod Method { get; set; }
    
    /// <summary>表示名</summary>
    public string DisplayText { get; set; } = string.Empty;
    
    /// <summary>デフォルト値（パラメータが必要な場合）</summary>
    public double? DefaultValue { get; set; }
    
    /// <summary>利用可能な全集約方法</summary>
    public static List<AggregationMethodItem> AvailableMethods { get; } = new()
    {
        new AggregationMethodItem { Method = AggregationMethod.None, DisplayText = "なし", DefaultValue = null },
        new AggregationMethodItem { Method = AggregationMethod.MinFrequency, DisplayText = "最小出現回数", DefaultValue = 5 },
        new AggregationMethodItem { Method = AggregationMethod.MaxCategories, DisplayText = "最大カテゴリ数", DefaultValue = 50 },
        new AggregationMethodItem { Method = AggregationMethod.CoverageRatio, DisplayText = "カバレッジ率", DefaultValue = 0.8 },
    };
}

/// <summary>
/// 欠損値処理戦略の選択肢
/// </summary>
public class MissingValueStrategyItem
{
    /// <summary>戦略（null = カラム型で自動判定）</summary>
    public MissingValueStrategy? Strategy { get; set; }
    
    /// <summary>表示名</summary>
    public string DisplayText { get; set; } = string.Empty;
    
    /// <summary>自動判定（カラム型による）</summary>
    public static MissingValueStrategyItem Auto { get; } = new()
    {
        Strategy = null,
        DisplayText = "自動"
    };
    
    /// <summary>ゼロ補完</summary>
    public static MissingValueStrategyItem Zero { get; } = new()
    {
        Strategy = MissingValueStrategy.Zero,
        DisplayText = "ゼロ補完"
    };
    
    /// <summary>平均補完</summary>
    public static MissingValueStrategyItem Mean { get; } = new()
    {
        Strategy = MissingValueStrategy.Mean,
        DisplayText = "平均補完"
    };
    
    /// <summary>欠損フラグ列</summary>
    public static MissingValueStrategyItem MissingFlag { get; } = new()
    {
        Strategy = MissingValueStrategy.MissingFlag,
        DisplayText = "欠損フラグ列"
    };
    
    /// <summary>数値型カラム向け戦略リスト</summary>
    public static List<MissingValueStrategyItem> NumericMethods { get; } = new()
    {
        Auto, Zero, Mean, MissingFlag
    };
    
    /// <summary>カテゴリ型カラム向け戦略リスト</summary>
    public static List<MissingValueStrategyItem> CategoricalMethods { get; } = new()
    {
        Auto, MissingFlag
    };
}

/// <summary>
/// 訓練器選択項目（ViewModel）
/// </summary>
public class TrainerItem : ObservableObject
{
    /// <summary>
    /// Starts true, so a trainer stays selectable until something outside this class sets it to
    /// false.
    /// </summary>
    private bool _isEnabled = true;
    private string? _disabledReason;
    
    /// <summary>
    /// Defaults to null!, yet DisplayName and Description dereference it on every read, so it must
    /// be assigned before a binding reads either property.
    /// </summary>
    public ITrainerDefinition Definition { get; set; } = null!;
    
    /// <summary>
    /// 推奨訓練器かどうか
    /// </summary>
    public bool IsRecommended { get; set; }
    
    /// <summary>
    /// 表示名（推奨の場合は「推奨」を付加）
    /// </summary>
    public string DisplayName => IsRecommended ? $"{Definition.DisplayName} (推奨)" : Definition.DisplayName;
    
    /// <summary>
    /// 説明
    /// </summary>
    public string Description => Definition.Description;
    
    /// <summary>
    /// 利用可能どうか（タスクタイプとの互換性）
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one;
        // setting the same value again notifies nothing.
        set => SetProperty(ref _isEnabled, value);
    }
    
    /// <summary>
    /// 利用不可の理由（ツールチップ用）
    /// </summary>
    public string? DisabledReason
    {
        get => _disabledReason;
        // Goes through SetProperty like IsEnabled, so a tooltip bound here updates when the reason
        // is assigned or cleared.
        set => SetProperty(ref _disabledReason, value);
    }
}

/// <summary>
/// 調整対象メトリック選択項目
/// </summary>
public class TuningMetricTypeItem : ObservableObject
{
    /// <summary>
    /// Defaults to true, so every metric is selectable until it is disabled from outside.
    /// </summary>
    private bool _isEnabled = true;
    
    /// <summary>
    /// メトリックタイプ
    /// </summary>
    public TuningMetricType Type { get; }
    
    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }
    
    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; }
    
    /// <summary>
    /// 対応タスクタイプ（nullの場合は全タスクタイプ対応）
    /// </summary>
    public TaskType[]? SupportedTaskTypes { get; }
    
    /// <summary>
    /// 有効かどうか（UI上での選択可否）
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => SetProperty(ref _isEnabled, value);
    }
    
    /// <summary>
    /// コンストラクタ
    /// </summary>
    /// <param name="type">メトリックタイプ</param>
    /// <param name="displayName">表示名</param>
    /// <param name="description">説明</param>
    /// <param name="supportedTaskTypes">対応タスクタイプ（空の場合は全タスクタイプ対応）</param>
    public TuningMetricTypeItem(
        TuningMetricType type, 
        string displayName, 
        string description,
        params TaskType[] supportedTaskTypes)
    {
        Type = type;
        DisplayName = displayName;
        Description = description;
        // An empty params array is stored as null, meaning "all task types"; e.g. new
        // TuningMetricTypeItem(t, "a", "b") leaves SupportedTaskTypes null and SupportsTaskType
        // returns true for any TaskType.
        SupportedTaskTypes = supportedTaskTypes.Length > 0 ? supportedTaskTypes : null;
    }
    
    /// <summary>
    /// 指定されたタスクタイプに対応しているかどうか
    /// </summary>
    public bool SupportsTaskType(TaskType taskType)
    {
        // Null and empty are treated alike, even though the constructor never stores an empty
        // array.
        if (SupportedTaskTypes == null || SupportedTaskTypes.Length == 0)
        {
            return true;  // 全タスクタイプ対応
        }
        // A linear LINQ search; a task type listed twice still only yields true.
        return SupportedTaskTypes.Contains(taskType);
    }
    
    /// <summary>
    /// Returning DisplayName lets a WPF control that shows the object without a template display
    /// the name instead of the type name.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }
}

/// <summary>
/// 馬券戦略選択項目
/// </summary>
public class BettingStrategyItem
{
    /// <summary>
    /// 戦略ID
    /// </summary>
    public string StrategyId { get; }
    
    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; }

    public BettingStrategyItem(string strategyId, string displayName, string description)
    {
        StrategyId = strategyId;
        DisplayName = displayName;
        Description = description;
    }

    /// <summary>
    /// Builds the item from a live strategy: the ID and name are copied, and the description is
    /// composed from BetType.
    /// </summary>
    public BettingStrategyItem(Services.Backtest.Strategies.IBettingStrategy strategy)
    {
        StrategyId = strategy.Id;
        DisplayName = strategy.DisplayName;
    // BetType is interpolated with its ToString and a suffix is appended, so a bet type named X
    // becomes "X戦略".
    Description = $"{strategy.BetType}戦略";
    }

    public override string ToString()
    {
        return DisplayName;
    }
}

/// <summary>
/// Immutable pairing of a TargetType with display text and description, set once in the
/// constructor.
/// </summary>
public class TargetTypeItem
{
    public TargetType TargetType { get; }
    public string DisplayName { get; }
    public string Description { get; }

    public TargetTypeItem(TargetType targetType, string displayName, string description)
    {
        TargetType = targetType;
        DisplayName = displayName;
        Description = description;
    }

    /// <summary>
    /// Same ToString pattern as the other items, so the display name appears wherever the object
    /// itself is shown.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }
}
