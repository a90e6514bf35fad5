/*
 * Holds one budget choice for a preset list: a fixed amount and label, a flag marking the entry
 * that stands for free input, and an observable selection flag that the constructor seeds through
 * its field without raising a notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// 予算プリセットアイテム
/// </summary>
public partial class BudgetPresetItem : ObservableObject
{
    /// <summary>
    /// 予算金額
    /// </summary>
    public int Budget { get; }

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// カスタム入力オプションかどうか
    /// </summary>
    public bool IsCustom { get; }

    [ObservableProperty]
    private bool _isSelected;

    public BudgetPresetItem(int budget, string displayName, bool isSelected = false, bool isCustom = false)
    {
        Budget = budget;
        DisplayName = displayName;
        _isSelected = isSelected;
        IsCustom = isCustom;
    }
}
