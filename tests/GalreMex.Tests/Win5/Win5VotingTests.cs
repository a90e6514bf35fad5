/*
 * Checks that the Win5 voting panel opens a vote confirmation only when the plan gate is open.
 * Each panel gets a gate evaluated from canSemiAutoVoting and an ipatgo gateway with no stored
 * credentials. Its vote history lives in a temporary folder, and it reports each confirmation it
 * opens through shown.Add.
 */
using GalreMex.Services.Voting;
using GalreMex.Services.Win5.Models;
using GalreMex.ViewModels.Win5;
using GalreMex.ViewModels.Win5.Components;
using JvLinkWrapper.Models;
using Nordatra.Ipat;

namespace GalreMex.Tests.Win5;

public sealed class Win5VotingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("win5-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class NoCredentials : IIpatCredentialStore
    {
        public void Save(IpatCredentials value) { }
        public IpatCredentials? Load() => null;
        public void Delete() { }
    }

    /// <summary>
    /// The Win5 day has five legs, each with four horses numbered 1 to 4.
    /// </summary>
    private static Win5Info Info() => new()
    {
        Date = "20251005",
        Races = Enumerable.Range(1, 5).Select(leg => new Win5RaceInfo
        {
            RaceIndex = leg,
            RaceId = $"20251005050402{leg:D2}",
            Horses = Enumerable.Range(1, 4).Select(u => new SE { Umaban = u, Bamei = $"H{u}" }).ToList(),
        }).ToList(),
    };

    /// <summary>
    /// canSemiAutoVoting feeds both the gate and the gateway's licence delegate; the other gate
    /// inputs are fixed.
    /// </summary>
    private Win5VotingPanelManager Panel(bool canSemiAutoVoting, List<Win5VoteConfirmationViewModel> shown) => new(
        () => VotingGate.Evaluate(VotingGateScope.ImmediateSubmission, true, true, false, canSemiAutoVoting, () => true, () => true),
        new IpatGoVotingService(Path.Combine(_dir, "ipatgo.exe"), "GalreMexTests", new NoCredentials(), () => canSemiAutoVoting),
        new VoteHistoryStore(Path.Combine(_dir, "vote-history.json")),
        () => null,
        () => false,
        shown.Add);

    [Fact]
    public void A_win5_vote_opens_its_confirmation_only_behind_an_open_gate()
    {
        var shown = new List<Win5VoteConfirmationViewModel>();
        var guest = Panel(canSemiAutoVoting: false, shown);
        guest.LoadFromWin5Info(Info());
        // Horse 1 is checked in every leg so the selection is valid, and only the gate can stop
        // the vote.
        foreach (var leg in guest.Legs) leg.Horses[0].IsChecked = true;

        guest.VoteCommand.Execute(null);

        // The guest's vote opens nothing, and the panel shows the not-Pro-plan reason.
        Assert.Empty(shown);
        Assert.Equal(VotingGate.NotProPlanReason, guest.Message);

        var opened = Panel(canSemiAutoVoting: true, shown);
        opened.LoadFromWin5Info(Info());
        // The result selects horses 1 and 3 in leg 1 and horse 2 in every other leg, giving 2 × 1
        // × 1 × 1 × 1 = 2 combinations.
        opened.ApplyOptimizationResult(new Win5OptimizationResult
        {
            RacePredictions = Enumerable.Range(1, 5).Select(leg => new Win5RacePrediction
            {
                RaceIndex = leg,
                SelectedUmabans = leg == 1 ? new List<int> { 1, 3 } : new List<int> { 2 },
            }).ToList(),
        });
        // At 200 per combination, the two combinations cost 400 in total.
        opened.AmountPerCombination = 200;
        // The gate is refreshed so VoteCommand reflects the open gate before CanExecute is
        // checked.
        opened.RefreshGate();

        Assert.Equal(2, opened.CombinationCount);
        Assert.True(opened.VoteCommand.CanExecute(null));
        opened.VoteCommand.Execute(null);

        var confirmation = Assert.Single(shown);
        Assert.Equal(400, confirmation.TotalAmount);
        // The confirmation has one display line per leg, and its history key comes from the Win5
        // date.
        Assert.Equal(5, confirmation.LegDisplayLines.Count);
        Assert.Equal("WIN5-20251005", confirmation.HistoryKey);
    }
}
