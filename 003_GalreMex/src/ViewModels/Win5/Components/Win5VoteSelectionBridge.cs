/*
 * Keeps each displayed horse's IsSelected in step with the IsChecked state of the matching horse
 * in the voting panel, but only when the panel's date equals the current date. Rebind removes
 * earlier handlers, copies the current check states and subscribes to each matched selection so
 * later checks flow to the display. ToggleSelection changes the voting side, and the subscribed
 * handler carries the change back. A lock guards the subscription list. Deactivate stops all
 * further binding permanently.
 */
using System.ComponentModel;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// WIN5の選択状態と投票入力状態を同期します。
/// </summary>
public sealed class Win5VoteSelectionBridge
{
    /// <summary>
    /// Each item is stored with its exact handler so that it can be detached later.
    /// </summary>
    private readonly List<(Win5HorseSelectionItem Item, PropertyChangedEventHandler Handler)> _subscriptions = [];
    private readonly object _gate = new();
    /// <summary>
    /// Once set, the flag is never cleared, so Rebind returns immediately from then on.
    /// </summary>
    private bool _deactivated;

    /// <summary>
    /// 指定日の投票レグに合わせて、選択状態と IsSelected をバインドします。
    /// </summary>
    public void Rebind(Win5RaceListManager raceList, Win5VotingPanelManager voting, string? currentDate)
    {
        lock (_gate)
        {
            if (_deactivated)
            {
                return;
            }

            // Earlier handlers are detached first so repeated rebinds do not stack subscriptions.
            UnsubscribeCore();

            // A missing date or a panel for another date unselects every horse and leaves nothing
            // subscribed.
            if (string.IsNullOrEmpty(currentDate) || voting.KaisaiDate != currentDate)
            {
                foreach (var race in raceList.Races)
                {
                    foreach (var horseDisplay in race.Horses)
                    {
                        horseDisplay.IsSelected = false;
                    }
                }

                return;
            }

            foreach (var race in raceList.Races)
            {
                var leg = voting.Legs.FirstOrDefault(l => l.RaceIndex == race.RaceIndex);
                if (leg is null)
                {
                    foreach (var horseDisplay in race.Horses)
                    {
                        horseDisplay.IsSelected = false;
                    }

                    continue;
                }

                foreach (var horseDisplay in race.Horses)
                {
                    // Only horses in races with a matching leg get their RaceIndex set here.
                    horseDisplay.RaceIndex = race.RaceIndex;
                    var selection = leg.Horses.FirstOrDefault(h => h.Umaban == horseDisplay.Umaban);
                    if (selection is null)
                    {
                        horseDisplay.IsSelected = false;
                        continue;
                    }

                    horseDisplay.IsSelected = selection.IsChecked;
                    var capturedDisplay = horseDisplay;

                    // The local function captures this iteration's selection and display item. It
                    // reacts only to IsChecked and runs on whichever thread raises the event,
                    // outside the lock.
                    void Handler(object? _, PropertyChangedEventArgs e)
                    {
                        if (e.PropertyName == nameof(Win5HorseSelectionItem.IsChecked))
                        {
                            capturedDisplay.IsSelected = selection.IsChecked;
                        }
                    }

                    selection.PropertyChanged += Handler;
                    _subscriptions.Add((selection, Handler));
                }
            }
        }
    }

    /// <summary>
    /// 指定馬の投票入力のチェック状態を切り替えます。
    /// </summary>
    public bool ToggleSelection(
        Win5VotingPanelManager voting,
        string? currentDate,
        int raceIndex,
        int umaban)
    {
        // Runs without the lock or the deactivated flag. It returns false for a date mismatch, a
        // missing leg or horse, or a scratched horse.
        if (string.IsNullOrEmpty(currentDate) || voting.KaisaiDate != currentDate)
        {
            return false;
        }

        var leg = voting.Legs.FirstOrDefault(l => l.RaceIndex == raceIndex);
        var horse = leg?.Horses.FirstOrDefault(h => h.Umaban == umaban);
        if (horse is null || horse.IsScratched)
        {
            return false;
        }

        // For a horse subscribed through Rebind, the handler then copies the new value to
        // IsSelected.
        horse.IsChecked = !horse.IsChecked;
        return true;
    }

    public void Deactivate()
    {
        lock (_gate)
        {
            _deactivated = true;
            UnsubscribeCore();
        }
    }

    /// <summary>
    /// Unlike Deactivate, this leaves the bridge usable, so a later Rebind subscribes again.
    /// </summary>
    public void Unsubscribe()
    {
        lock (_gate)
        {
            UnsubscribeCore();
        }
    }

    private void UnsubscribeCore()
    {
        // A snapshot is taken and the list cleared before handlers are detached.
        var snapshot = _subscriptions.ToArray();
        _subscriptions.Clear();
        foreach (var (item, handler) in snapshot)
        {
            item.PropertyChanged -= handler;
        }
    }
}
