/*
 * Immutable pair of an input mode and its display text, for showing optimization input modes in a
 * selectable list.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5最適化の入力モード表示用
/// </summary>
public class Win5InputModeItem
{
    public Win5OptimizationInputMode Mode { get; }
    public string DisplayName { get; }

    public Win5InputModeItem(Win5OptimizationInputMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }
}
