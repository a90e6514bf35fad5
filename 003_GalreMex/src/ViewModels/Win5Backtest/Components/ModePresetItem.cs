/*
 * Pairs one optimization mode with its label for a preset list; only the selection flag is
 * observable, and its starting value goes straight to the field so construction raises no
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5Backtest.Components;

/// <summary>
/// モードプリセットアイテム
/// </summary>
public partial class ModePresetItem : ObservableObject
{
    /// <summary>
    /// 最適化モード
    /// </summary>
    public Win5OptimizationMode Mode { get; }

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; }

    [ObservableProperty]
    private bool _isSelected;

    public ModePresetItem(Win5OptimizationMode mode, string displayName, bool isSelected = false)
    {
        Mode = mode;
        DisplayName = displayName;
        _isSelected = isSelected;
    }
}
