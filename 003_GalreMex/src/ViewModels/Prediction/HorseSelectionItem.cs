/*
 * An observable row for one horse: its number, name and preformatted odds, win probability and
 * expected value strings never change after construction, while six independent flags mark
 * selection, axis, second axis and groups A to C, and ClearAll resets them all.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Prediction;

public partial class HorseSelectionItem : ObservableObject
{
    public int Umaban { get; }
    public string HorseName { get; }
    public string OddsDisplay { get; }
    public string WinProbDisplay { get; }
    public string WinEvDisplay { get; }

    /// <summary>
    /// Each flagged field becomes a public property raising PropertyChanged, and nothing here stops
    /// one horse being both axis and grouped.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private bool _isAxis;

    [ObservableProperty]
    private bool _isSecondAxis;

    [ObservableProperty]
    private bool _isGroupA;

    [ObservableProperty]
    private bool _isGroupB;

    [ObservableProperty]
    private bool _isGroupC;

    public HorseSelectionItem(
        int umaban, string horseName, string oddsDisplay,
        string winProbDisplay, string winEvDisplay)
    {
        Umaban = umaban;
        HorseName = horseName;
        OddsDisplay = oddsDisplay;
        WinProbDisplay = winProbDisplay;
        WinEvDisplay = winEvDisplay;
    }

    /// <summary>
    /// Assigning through the generated properties, not the fields, makes bound views see every
    /// reset.
    /// </summary>
    public void ClearAll()
    {
        IsSelected = false;
        IsAxis = false;
        IsSecondAxis = false;
        IsGroupA = false;
        IsGroupB = false;
        IsGroupC = false;
    }
}
