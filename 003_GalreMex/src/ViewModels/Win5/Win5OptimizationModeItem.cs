/*
 * Immutable pair of an optimization mode and its display text, for the optimization-mode dropdown.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// 最適化方式のドロップダウン表示用アイテム
/// </summary>
public class Win5OptimizationModeItem
{
    public Win5OptimizationMode Mode { get; }
    public string DisplayName { get; }

    public Win5OptimizationModeItem(Win5OptimizationMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }
}
