/*
 * Checks two shared foundation pieces. RangeObservableCollection must signal bulk edits with a
 * single Reset, and MaintenanceState, together with its bridge from JV-Link response codes, must
 * notify only on real state changes. Each test subscribes to the events first, drives the object,
 * then compares the recorded sequence.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Nordatra.WpfFoundation.Collections;
using Nordatra.WpfFoundation.Services;

namespace GalreMex.Tests.Foundation;

public class CollectionAndStateTests
{
    [Fact]
    public void Range_collection_raises_one_reset_per_bulk_change_and_none_for_an_empty_add()
    {
        var collection = new RangeObservableCollection<int> { 1 };
        var actions = new List<NotifyCollectionChangedAction>();
        collection.CollectionChanged += (_, e) => actions.Add(e.Action);

        // The three-item AddRange gives one Reset, the empty AddRange none, and ReplaceAll one
        // more: two Resets in all, with no per-item events.
        collection.AddRange([2, 3, 4]);
        collection.AddRange([]);
        collection.ReplaceAll([9, 8]);

        Assert.Equal([NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Reset], actions);
        Assert.Equal([9, 8], collection);
    }

    [Fact]
    public void Maintenance_state_notifies_only_real_changes_and_enters_only_once()
    {
        var state = new MaintenanceState();
        var changed = new List<string?>();
        var entered = 0;
        state.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        state.MaintenanceEntered += (_, e) => { Assert.True(e.IsUnderMaintenance); entered++; };

        // Setting the same value again returns false and raises nothing. Turning maintenance off
        // raises PropertyChanged but not MaintenanceEntered, so entered stays at 1.
        Assert.True(state.SetUnderMaintenance(true));
        Assert.False(state.SetUnderMaintenance(true));
        Assert.True(state.SetUnderMaintenance(false));

        Assert.Equal([nameof(MaintenanceState.IsUnderMaintenance), nameof(MaintenanceState.IsUnderMaintenance)], changed);
        Assert.Equal(1, entered);
        Assert.False(state.IsUnderMaintenance);
    }

    [Theory]
    [InlineData(new[] { -504 }, true)]
    [InlineData(new[] { -504, -1 }, true)]   // another error keeps the maintenance state
    [InlineData(new[] { -504, 0 }, false)]   // a normal answer ends it
    public void Maintenance_bridge_follows_the_jvlink_response_codes(int[] codes, bool expected)
    {
        var state = new MaintenanceState();
        var bridge = new MaintenanceStateBridge(state);

        // Codes are reported in order: -504 enters maintenance, a following -1 leaves it on, and a
        // following 0 clears it.
        foreach (var code in codes)
        {
            bridge.ReportResponseCode(code);
        }

        Assert.Equal(expected, state.IsUnderMaintenance);
    }
}
