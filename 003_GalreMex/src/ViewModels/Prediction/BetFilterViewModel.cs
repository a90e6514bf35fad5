/*
 * Holds the state of a bet-filter panel: a filter mode, a nagashi axis and a list of per-horse
 * selection flags, from which it builds a predicate over ExpectedValueItem rows. InitializeHorses
 * fills the horse list and UpdateForTab sets the active bet tab; after that, each change to the
 * mode, the axis or any horse flag raises FilterChanged. A listener then calls BuildFilter to get
 * a fresh predicate, because each predicate copies the selections made when it was built. Horse
 * flag changes come back through OnHorsePropertyChanged. Bulk changes detach that handler first so
 * they do not feed back into it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ExpectedValue;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.ViewModels.Prediction;

public partial class BetFilterViewModel : ObservableObject
{
    /// <summary>
    /// Looked up from the catalog on every access, so it always reflects _currentTab as last set by
    /// UpdateForTab.
    /// </summary>
    private BetTabDefinition CurrentTab => BetTabCatalog.Get(_currentTab);

    [ObservableProperty]
    private BetFilterMode _filterMode;

    [ObservableProperty]
    private NagashiAxis _nagashiAxis;

    private BetTabKind _currentTab;

    /// <summary>
    /// Re-entry guard for SetAllProperty. A nested call made while one is running returns at once,
    /// and OnHorsePropertyChanged skips its "select all" notifications while it is set.
    /// </summary>
    private bool _suppressSelectAll;

    public event Action? FilterChanged;

    public bool IsPanelEnabled => CurrentTab.SupportsFilter;

    /// <summary>
    /// Null when the tab supports filtering; otherwise the tab label followed by a fixed message.
    /// </summary>
    public string? PanelDisabledReason =>
        CurrentTab.SupportsFilter ? null : CurrentTab.Label + "では絞り込みを使いません。";

    public bool ShowNagashiAxisSelector =>
        FilterMode == BetFilterMode.Nagashi;

    /// <summary>
    /// Group C only applies to tabs whose SelectionCount is 3 or more, and only in formation mode.
    /// </summary>
    public bool ShowGroupC => FilterMode == BetFilterMode.Formation && CurrentTab.SelectionCount >= 3;

    /// <summary>
    /// True only for Sanrentan in nagashi mode with the FirstAndSecond axis, the one case that
    /// needs a second fixed horse.
    /// </summary>
    public bool ShowSecondAxis =>
        FilterMode == BetFilterMode.Nagashi &&
        NagashiAxis == NagashiAxis.FirstAndSecond &&
        _currentTab == BetTabKind.Sanrentan;

    public bool IsNagashiStandard =>
        FilterMode == BetFilterMode.Nagashi && !ShowSecondAxis;

    public NagashiAxisOption? SelectedNagashiAxisOption
    {
        // Yields null when the current axis is not among the options, for example on a tab with an
        // empty option list.
        get => NagashiAxisOptions.FirstOrDefault(o => o.Value == NagashiAxis);
        set
        {
            // A null assignment is ignored, so a selector that briefly clears its selection (such
            // as while the option list is replaced) does not reset the axis.
            if (value != null)
                NagashiAxis = value.Value;
        }
    }

    /// <summary>
    /// Ordered bets label the groups by finishing position; unordered bets use plain group letters.
    /// </summary>
    public string GroupALabel => IsOrderedBet ? "1着" : "A群";
    public string GroupBLabel => IsOrderedBet ? "2着" : "B群";
    public string GroupCLabel => IsOrderedBet ? "3着" : "C群";

    private bool IsOrderedBet => CurrentTab.IsFinishOrderSignificant;

    public bool IsAllPartnersSelected
    {
        // An empty horse list reads as not all selected, even though All() on an empty sequence
        // would return true.
        get => Horses.Count > 0 && Horses.All(h => h.IsSelected);
        set => SetAllProperty(value, _ => true, (h, v) => h.IsSelected = v, nameof(IsAllPartnersSelected));
    }

    public bool IsAllGroupASelected
    {
        get => Horses.Count > 0 && Horses.All(h => h.IsGroupA);
        set => SetAllProperty(value, _ => true, (h, v) => h.IsGroupA = v, nameof(IsAllGroupASelected));
    }

    public bool IsAllGroupBSelected
    {
        get => Horses.Count > 0 && Horses.All(h => h.IsGroupB);
        set => SetAllProperty(value, _ => true, (h, v) => h.IsGroupB = v, nameof(IsAllGroupBSelected));
    }

    public bool IsAllGroupCSelected
    {
        get => Horses.Count > 0 && Horses.All(h => h.IsGroupC);
        set => SetAllProperty(value, _ => true, (h, v) => h.IsGroupC = v, nameof(IsAllGroupCSelected));
    }

    /// <summary>
    /// All current callers pass a filter that accepts every horse. Each horse's handler is detached
    /// while its flag is set. As a result, setting 12 horses raises one FilterChanged and one
    /// property notification, not 12 of each.
    /// </summary>
    private void SetAllProperty(bool value, Func<HorseSelectionItem, bool> filter, Action<HorseSelectionItem, bool> setter, string propertyName)
    {
        if (_suppressSelectAll) return;
        _suppressSelectAll = true;
        var target = Horses.Where(filter);
        foreach (var h in target)
        {
            h.PropertyChanged -= OnHorsePropertyChanged;
            setter(h, value);
            h.PropertyChanged += OnHorsePropertyChanged;
        }
        _suppressSelectAll = false;
        OnPropertyChanged(propertyName);
        FilterChanged?.Invoke();
    }

    public ObservableCollection<HorseSelectionItem> Horses { get; } = [];
    public List<NagashiAxisOption> NagashiAxisOptions { get; private set; } = [];

    /// <summary>
    /// Scratched horses are left out and the rest are ordered by Umaban. Odds show one decimal or
    /// fall back to OddsStatus. Probability 0.253 shows as "25.3%". Expected value is probability
    /// times odds, so 0.25 × 4.0 gives "1.00", or "-" when odds are missing.
    /// </summary>
    public void InitializeHorses(List<HorsePrediction> predictions)
    {
        Horses.Clear();
        foreach (var p in predictions.Where(p => !p.IsScratched).OrderBy(p => p.Umaban))
        {
            var oddsStr = p.Odds.HasValue ? $"{p.Odds.Value:F1}" : p.OddsStatus;
            var probStr = $"{p.NormalizedProbability * 100:F1}%";
            var evStr = p.Odds.HasValue ? $"{p.NormalizedProbability * (double)p.Odds.Value:F2}" : "-";
            var item = new HorseSelectionItem(p.Umaban, p.HorseName, oddsStr, probStr, evStr);
            item.PropertyChanged += OnHorsePropertyChanged;
            Horses.Add(item);
        }
    }

    /// <summary>
    /// _currentTab must be set before UpdateNagashiAxisOptions, which reads it to choose the
    /// options.
    /// </summary>
    public void UpdateForTab(BetTabKind tab)
    {
        _currentTab = tab;
        UpdateNagashiAxisOptions();
        // Selections are cleared here as well as in OnFilterModeChanged. The generated FilterMode
        // setter calls that hook only when the value changes, so a tab switch while already in All
        // mode would otherwise keep the old flags.
        foreach (var h in Horses)
        {
            h.PropertyChanged -= OnHorsePropertyChanged;
            h.ClearAll();
            h.PropertyChanged += OnHorsePropertyChanged;
        }
        FilterMode = BetFilterMode.All;
        OnPropertyChanged(nameof(IsPanelEnabled));
        OnPropertyChanged(nameof(PanelDisabledReason));
        OnPropertyChanged(nameof(ShowSecondAxis));
        OnPropertyChanged(nameof(IsNagashiStandard));
        OnPropertyChanged(nameof(ShowGroupC));
        OnPropertyChanged(nameof(GroupALabel));
        OnPropertyChanged(nameof(GroupBLabel));
        OnPropertyChanged(nameof(GroupCLabel));
    }

    private void OnHorsePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Keeps at most one axis horse and one second-axis horse. Marking one unmarks any other,
        // with its handler detached so the unmarking does not re-enter this method.
        if (sender is not HorseSelectionItem item) return;
        if (e.PropertyName == nameof(HorseSelectionItem.IsAxis) && item.IsAxis)
        {
            foreach (var other in Horses)
            {
                if (other != item && other.IsAxis)
                {
                    other.PropertyChanged -= OnHorsePropertyChanged;
                    other.IsAxis = false;
                    other.PropertyChanged += OnHorsePropertyChanged;
                }
            }
        }
        if (e.PropertyName == nameof(HorseSelectionItem.IsSecondAxis) && item.IsSecondAxis)
        {
            foreach (var other in Horses)
            {
                if (other != item && other.IsSecondAxis)
                {
                    other.PropertyChanged -= OnHorsePropertyChanged;
                    other.IsSecondAxis = false;
                    other.PropertyChanged += OnHorsePropertyChanged;
                }
            }
        }
        // Refreshes the matching "all selected" property. This step is skipped while
        // SetAllProperty runs, because that method raises the notification itself once at the end.
        if (!_suppressSelectAll)
        {
            if (e.PropertyName == nameof(HorseSelectionItem.IsSelected))
                OnPropertyChanged(nameof(IsAllPartnersSelected));
            else if (e.PropertyName == nameof(HorseSelectionItem.IsGroupA))
                OnPropertyChanged(nameof(IsAllGroupASelected));
            else if (e.PropertyName == nameof(HorseSelectionItem.IsGroupB))
                OnPropertyChanged(nameof(IsAllGroupBSelected));
            else if (e.PropertyName == nameof(HorseSelectionItem.IsGroupC))
                OnPropertyChanged(nameof(IsAllGroupCSelected));
        }
        // Raised for every horse property change, not only for selection flags.
        FilterChanged?.Invoke();
    }

    /// <summary>
    /// The mode and the horse flags come from current state, while the tab comes from the argument.
    /// The result is null for unsupported tabs, for All mode and for unknown modes. It is a
    /// predicate that rejects everything when the required horses are not chosen.
    /// </summary>
    public Predicate<object>? BuildFilter(BetTabKind tab)
    {
        var definition = BetTabCatalog.Get(tab);
        if (!definition.SupportsFilter) return null;
        return FilterMode switch
        {
            BetFilterMode.All => null,
            BetFilterMode.Box => BuildBoxFilter(),
            BetFilterMode.Nagashi => BuildNagashiFilter(tab),
            BetFilterMode.Formation => BuildFormationFilter(tab),
            _ => null
        };
    }

    private Predicate<object>? BuildBoxFilter()
    {
        // The set is a snapshot, so later ticks are not seen by this predicate until it is
        // rebuilt.
        var selected = new HashSet<int>(Horses.Where(h => h.IsSelected).Select(h => h.Umaban));
        if (selected.Count == 0) return _ => false;
        return obj => obj is ExpectedValueItem item && BetFilterLogic.MatchesBox(item, selected);
    }

    private Predicate<object>? BuildNagashiFilter(BetTabKind tab)
    {
        var axisHorse = Horses.FirstOrDefault(h => h.IsAxis);
        // Without an axis horse every row is rejected, not shown unfiltered.
        if (axisHorse is null) return _ => false;
        var partners = new HashSet<int>(Horses.Where(h => h.IsSelected).Select(h => h.Umaban));
        // The axis horses are removed from the partners. For example, axis 3 with ticked horses
        // {3, 5, 7} gives partners {5, 7}. If nothing is left, every row is rejected.
        partners.Remove(axisHorse.Umaban);
        var secondAxis = Horses.FirstOrDefault(h => h.IsSecondAxis);
        if (secondAxis is not null)
            partners.Remove(secondAxis.Umaban);
        if (partners.Count == 0) return _ => false;
        switch (tab)
        {
            case BetTabKind.Umaren:
            case BetTabKind.Wide:
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesUmarenNagashi(item, axisHorse.Umaban, partners);
            case BetTabKind.Umatan:
                // Copied into a local so the predicate keeps the axis in effect at build time even
                // if NagashiAxis changes later.
                var umatanAxis = NagashiAxis;
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesUmatanNagashi(item, axisHorse.Umaban, partners, umatanAxis);
            case BetTabKind.Sanrenpuku:
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesSanrenpukuNagashi(item, axisHorse.Umaban, partners);
            case BetTabKind.Sanrentan:
                if (NagashiAxis == NagashiAxis.FirstAndSecond)
                {
                    // The double-axis mode needs both a first and a second axis horse; with only
                    // one of them, every row is rejected.
                    if (secondAxis is null) return _ => false;
                    return obj => obj is ExpectedValueItem item
                        && BetFilterLogic.MatchesSanrentanNagashiDouble(item, axisHorse.Umaban, secondAxis.Umaban, partners);
                }
                var sanrentanAxis = NagashiAxis;
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesSanrentanNagashi(item, axisHorse.Umaban, partners, sanrentanAxis);
            default:
                return null;
        }
    }

    private Predicate<object>? BuildFormationFilter(BetTabKind tab)
    {
        // Formation needs groups A and B to be non-empty. Group C is read only for the three-horse
        // tabs, and the final flag is true only for Umatan and Sanrentan.
        var groupA = new HashSet<int>(Horses.Where(h => h.IsGroupA).Select(h => h.Umaban));
        var groupB = new HashSet<int>(Horses.Where(h => h.IsGroupB).Select(h => h.Umaban));
        if (groupA.Count == 0 || groupB.Count == 0) return _ => false;
        switch (tab)
        {
            case BetTabKind.Umaren:
            case BetTabKind.Wide:
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesFormation2(item, groupA, groupB, false);
            case BetTabKind.Umatan:
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesFormation2(item, groupA, groupB, true);
            case BetTabKind.Sanrenpuku:
                var groupCS = new HashSet<int>(Horses.Where(h => h.IsGroupC).Select(h => h.Umaban));
                if (groupCS.Count == 0) return _ => false;
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesFormation3(item, groupA, groupB, groupCS, false);
            case BetTabKind.Sanrentan:
                var groupCT = new HashSet<int>(Horses.Where(h => h.IsGroupC).Select(h => h.Umaban));
                if (groupCT.Count == 0) return _ => false;
                return obj => obj is ExpectedValueItem item
                    && BetFilterLogic.MatchesFormation3(item, groupA, groupB, groupCT, true);
            default:
                return null;
        }
    }

    /// <summary>
    /// Runs from the generated FilterMode setter only when the mode actually changes. It wipes
    /// every horse flag so selections from one mode do not carry into another.
    /// </summary>
    partial void OnFilterModeChanged(BetFilterMode value)
    {
        foreach (var h in Horses)
        {
            h.PropertyChanged -= OnHorsePropertyChanged;
            h.ClearAll();
            h.PropertyChanged += OnHorsePropertyChanged;
        }
        OnPropertyChanged(nameof(ShowNagashiAxisSelector));
        OnPropertyChanged(nameof(SelectedNagashiAxisOption));
        OnPropertyChanged(nameof(ShowSecondAxis));
        OnPropertyChanged(nameof(IsNagashiStandard));
        OnPropertyChanged(nameof(ShowGroupC));
        FilterChanged?.Invoke();
    }

    /// <summary>
    /// An axis change also clears all flags, since an axis or group picked under one layout may not
    /// fit the next.
    /// </summary>
    partial void OnNagashiAxisChanged(NagashiAxis value)
    {
        foreach (var h in Horses)
        {
            h.PropertyChanged -= OnHorsePropertyChanged;
            h.ClearAll();
            h.PropertyChanged += OnHorsePropertyChanged;
        }
        OnPropertyChanged(nameof(SelectedNagashiAxisOption));
        OnPropertyChanged(nameof(ShowSecondAxis));
        OnPropertyChanged(nameof(IsNagashiStandard));
        FilterChanged?.Invoke();
    }

    private void UpdateNagashiAxisOptions()
    {
        // A new list instance replaces the old one rather than being cleared in place. Tabs not
        // listed get an empty list, and the axis then falls back to First.
        NagashiAxisOptions = [];
        switch (_currentTab)
        {
            case BetTabKind.Umaren:
            case BetTabKind.Wide:
            case BetTabKind.Sanrenpuku:
                NagashiAxisOptions.Add(new(NagashiAxis.First, "軸1頭"));
                break;
            case BetTabKind.Umatan:
                NagashiAxisOptions.Add(new(NagashiAxis.First, "1着固定"));
                NagashiAxisOptions.Add(new(NagashiAxis.Second, "2着固定"));
                break;
            case BetTabKind.Sanrentan:
                NagashiAxisOptions.Add(new(NagashiAxis.First, "1着固定"));
                NagashiAxisOptions.Add(new(NagashiAxis.Second, "2着固定"));
                NagashiAxisOptions.Add(new(NagashiAxis.FirstAndSecond, "1・2着固定"));
                break;
        }
        // Resets the axis to the first option for the tab. If that changes the value,
        // OnNagashiAxisChanged runs and clears the horse flags.
        NagashiAxis = NagashiAxisOptions.Count > 0 ? NagashiAxisOptions[0].Value : NagashiAxis.First;
        // Notified by hand because the list is replaced with a new instance and is not an
        // observable collection.
        OnPropertyChanged(nameof(NagashiAxisOptions));
        OnPropertyChanged(nameof(SelectedNagashiAxisOption));
    }
}
