/*
 * Holds the date range, budget choices and optimisation-mode choices for a WIN5 backtest, and
 * turns them into a config with one scenario per selected budget–mode pair. IsValid is computed
 * from all three inputs on each read, so every change that can affect it raises a notification for
 * it: the date properties declare it, and the constructor hooks each preset's IsSelected change.
 * Custom budgets are added with AddCustomBudget and removed with RemoveBudget. BuildConfig should
 * only be called while IsValid is true.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Core.Utils;
using GalreMex.Converters;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// WIN5バックテストの設定管理（期間 + 予算・モード観点）
/// </summary>
public partial class Win5BacktestConfigManager : ObservableObject
{
    public Win5BacktestConfigManager()
    {
        // Hook every built-in budget preset so that ticking or unticking it re-evaluates IsValid
        // in bound views.
        foreach (var preset in BudgetPresets)
        {
            SubscribeBudgetPreset(preset);
        }

        // Mode items get the same IsSelected hook inline, since the mode list never grows after
        // construction.
        foreach (var mode in ModePresets)
        {
            mode.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ModePresetItem.IsSelected))
                {
                    OnPropertyChanged(nameof(IsValid));
                }
            };
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private DateTime? _startDate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private DateTime? _endDate;

    [ObservableProperty]
    private string _customBudgetText = string.Empty;

    public ObservableCollection<BudgetPresetItem> BudgetPresets { get; } = new()
    {
        new BudgetPresetItem(1_000, "1,000円", false, false),
        new BudgetPresetItem(5_000, "5,000円", false, false),
        new BudgetPresetItem(10_000, "10,000円", true, false),
        new BudgetPresetItem(50_000, "50,000円", false, false),
        new BudgetPresetItem(100_000, "100,000円", false, false),
    };

    public ObservableCollection<ModePresetItem> ModePresets { get; } = new()
    {
        new ModePresetItem(Win5OptimizationMode.ProbabilityMaximization, "的中確率最大化", true),
        new ModePresetItem(Win5OptimizationMode.ExpectedValueMaximization, "期待値最大化", false),
    };

    /// <summary>
    /// 期間・予算・モードの設定が有効かどうか
    /// </summary>
    public bool IsValid
    {
        get
        {
            // True only when both dates are set, the start is not after the end, and at least one
            // budget and one mode are ticked. A single-day range with start equal to end is valid.
            return StartDate.HasValue
                && EndDate.HasValue
                && StartDate.Value <= EndDate.Value
                && BudgetPresets.Any(b => b.IsSelected)
                && ModePresets.Any(m => m.IsSelected);
        }
    }

    [RelayCommand]
    private void AddCustomBudget()
    {
        // Unparsable text or amounts under 100 are ignored, and the text is left unchanged so the
        // user can correct it.
        if (!IntegerInputConverter.TryParse(CustomBudgetText, out var value) || value < 100)
        {
            return;
        }

        // Large amounts are clamped rather than rejected, so 20,000,000 becomes 10,000,000.
        var budget = (int)Math.Min(value, 10_000_000);

        // A duplicate amount, built-in or custom, re-selects the existing item instead of adding a
        // second entry with the same Budget.
        var existing = BudgetPresets.FirstOrDefault(b => b.Budget == budget);
        if (existing != null)
        {
            existing.IsSelected = true;
            CustomBudgetText = string.Empty;
            return;
        }

        var displayName = $"{budget:N0}円";
        var newItem = new BudgetPresetItem(budget, displayName, isSelected: true, isCustom: true);
        SubscribeBudgetPreset(newItem);

        // The insert position is one past the last item with a smaller budget, which keeps the
        // list ascending. For example, 7,000 against 1,000/5,000/10,000/50,000/100,000 gives index
        // 2, just after 5,000.
        var insertIndex = 0;
        for (var i = 0; i < BudgetPresets.Count; i++)
        {
            if (BudgetPresets[i].Budget < budget)
            {
                insertIndex = i + 1;
            }
        }

        BudgetPresets.Insert(insertIndex, newItem);

        CustomBudgetText = string.Empty;
        OnPropertyChanged(nameof(IsValid));
    }

    [RelayCommand]
    private void RemoveBudget(BudgetPresetItem? item)
    {
        // Built-in presets cannot be removed; only items created by AddCustomBudget can.
        if (item == null || !item.IsCustom)
        {
            return;
        }

        BudgetPresets.Remove(item);
        OnPropertyChanged(nameof(IsValid));
    }

    private void SubscribeBudgetPreset(BudgetPresetItem preset)
    {
        preset.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(BudgetPresetItem.IsSelected))
            {
                OnPropertyChanged(nameof(IsValid));
            }
        };
    }

    /// <summary>
    /// 選択された予算×モードの全組み合わせからシナリオ一覧を構築する
    /// </summary>
    public IReadOnlyList<Win5BacktestScenario> BuildScenarios()
    {
        // Builds the cross product in budget-major order, so 2 budgets × 2 modes give 4 scenarios.
        // An Id looks like "10000_ProbabilityMaximization". If nothing is selected, the list is
        // empty.
        var selectedBudgets = BudgetPresets.Where(b => b.IsSelected).ToList();
        var selectedModes = ModePresets.Where(m => m.IsSelected).ToList();

        var scenarios = new List<Win5BacktestScenario>();
        foreach (var budget in selectedBudgets)
        {
            foreach (var mode in selectedModes)
            {
                // Every mode other than ProbabilityMaximization is labelled as the expected-value
                // mode.
                var modeText = mode.Mode == Win5OptimizationMode.ProbabilityMaximization
                    ? "確率"
                    : "期待値";

                scenarios.Add(new Win5BacktestScenario
                {
                    Id = $"{budget.Budget}_{mode.Mode}",
                    DisplayName = $"{budget.DisplayName}({modeText})",
                    Budget = budget.Budget,
                    Mode = mode.Mode,
                });
            }
        }

        return scenarios;
    }

    /// <summary>
    /// WIN5バックテスト設定を構築する
    /// </summary>
    public Win5BacktestConfig BuildConfig()
    {
        // Reading Value on a null date throws InvalidOperationException, so callers must check
        // IsValid first.
        return new Win5BacktestConfig
        {
            StartDate = StartDate!.Value.ToDateKeyString(),
            EndDate = EndDate!.Value.ToDateKeyString(),
            Scenarios = BuildScenarios(),
        };
    }
}
