/*
 * Holds one horse entry with a fixed Umaban and Bamei and two observable flags, and keeps them
 * consistent so the entry does not stay checked while scratched: scratching clears the check, and
 * checking a scratched entry is reverted.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// 馬選択肢アイテム
/// </summary>
public sealed partial class Win5HorseSelectionItem : ObservableObject
{
    [ObservableProperty]
    private bool _isScratched;

    [ObservableProperty]
    private bool _isChecked;

    public int Umaban { get; }
    public string Bamei { get; }

    public Win5HorseSelectionItem(int umaban, string bamei, bool isScratched)
    {
        Umaban = umaban;
        Bamei = bamei ?? string.Empty;
        _isScratched = isScratched;
    }

    public void UpdateScratchStatus(bool isScratched)
    {
        IsScratched = isScratched;
    }

    partial void OnIsScratchedChanged(bool value)
    {
        if (value && IsChecked)
        {
            IsChecked = false;
        }
    }

    partial void OnIsCheckedChanged(bool value)
    {
        if (value && IsScratched)
        {
            // Writing the field instead of the property avoids re-entering this handler, and the
            // explicit notification makes bindings re-read the reverted false.
            _isChecked = false;
            OnPropertyChanged(nameof(IsChecked));
        }
    }
}
