/*
 * Unit checks on the training rules, with rows built in memory instead of through the container:
 * split-ratio validation, time-series and hash splits, target labels and their exclusions, early
 * stopping, and which metrics suit a task. The Row helper always gives a Speed feature and an
 * ActualRank feature, and it adds ActualRank to Identifiers only when a rank is given.
 */
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.Training.DataPreparation;
using GalreMex.Services.Training.Models;
using GalreMex.Services.Training.Splitting;
using GalreMex.Services.Training.Tuning;
using GalreMex.Services.Training.Tuning.Metrics;

namespace GalreMex.Tests.Training;

/// <summary>分割・ラベル・早期終了・評価指標の規則</summary>
public class TrainingRuleTests
{
    /// <summary>
    /// Without a rank, Identifiers is empty but Features still has an ActualRank key with a null
    /// value; this row is what the label test expects to be dropped.
    /// </summary>
    private static DatasetRow Row(string raceId, int date, object? rank = null) => new()
    {
        RaceId = raceId,
        RaceDate = date,
        Identifiers = rank is null ? new() : new() { ["ActualRank"] = rank },
        Features = new() { ["Speed"] = 1.0, ["ActualRank"] = rank }
    };

    /// <summary>
    /// Train and validation ratios are judged together: 0.8 + 0.1 and 0.9 + 0.1 pass, a zero train
    /// ratio fails, 0.7 + 0.4 = 1.1 fails, and NaN fails.
    /// </summary>
    [Theory]
    [InlineData(0.8f, 0.1f, true)]
    [InlineData(0.9f, 0.1f, true)]
    [InlineData(0f, 0.1f, false)]
    [InlineData(0.7f, 0.4f, false)]
    [InlineData(float.NaN, 0.1f, false)]
    public void SplitRatiosAreValidatedTogether(float train, float validation, bool valid)
    {
        Assert.Equal(valid, new DatasetSplitOptions { TrainRatio = train, ValidationRatio = validation }.Validate() is null);
    }

    [Fact]
    public void TimeSeriesSplitPutsTheEarliestRowsInTrainingAndTheRestInTest()
    {
        // The dates run downward from 20240110 to 20240101, so the split must sort by date rather
        // than keep the input order.
        var rows = Enumerable.Range(0, 10).Select(i => Row($"r{i}", 20240110 - i)).ToList();
        var (train, validation, test) = new DataPreparationService().SplitData(rows, new DatasetSplitOptions { TrainRatio = 0.6f, ValidationRatio = 0.2f });

        // For 10 rows, 0.6 gives 6 training rows, 0.2 gives 2 validation rows, and the remaining 2
        // go to test.
        Assert.Equal([20240101, 20240102, 20240103, 20240104, 20240105, 20240106], train.Select(r => r.RaceDate));
        Assert.Equal([20240107, 20240108], validation.Select(r => r.RaceDate));
        Assert.Equal([20240109, 20240110], test.Select(r => r.RaceDate));
    }

    [Fact]
    public void HashSplitKeepsEachRaceTogetherAndFollowsTheSeed()
    {
        // There are 400 races with two rows each, 800 rows in all, so a split that separated a
        // race would show up.
        var rows = Enumerable.Range(0, 400).SelectMany(i => new[] { Row($"race{i}", 20240101), Row($"race{i}", 20240101) }).ToList();
        var options = new DatasetSplitOptions { UseTimeSeriesSplit = false, TrainRatio = 0.5f, ValidationRatio = 0.25f };
        var (train, validation, test) = new DataPreparationService().SplitData(rows, options);

        var trainRaces = train.Select(r => r.RaceId).ToHashSet();
        Assert.DoesNotContain(validation.Concat(test), r => trainRaces.Contains(r.RaceId));
        // The expected counts are 0.5 × 800 = 400 training rows and 0.25 × 800 = 200 validation
        // rows, each allowed a margin of 80 because hashing only approximates the ratios.
        Assert.InRange(train.Count, 320, 480);
        Assert.InRange(validation.Count, 120, 280);
        var reseeded = Enumerable.Range(0, 400).Select(i => SplitDeterminer.DetermineSplit($"race{i}", new DatasetSplitOptions
        {
            UseTimeSeriesSplit = false, TrainRatio = 0.5f, ValidationRatio = 0.25f, RandomSeed = 7
        }));
        // Even-indexed rows are the first row of each race, so this compares the default seed's
        // split of all 400 races with seed 7's; the two sequences must differ.
        Assert.NotEqual(rows.Where((_, i) => i % 2 == 0).Select(r => SplitDeterminer.DetermineSplit(r.RaceId, options)), reseeded);
    }

    [Fact]
    public void LabelsFollowTheTargetAndRowsWithoutARankAreDropped()
    {
        var rows = new List<DatasetRow> { Row("a", 1, 1), Row("a", 1, 3), Row("a", 1, 4), Row("a", 1) };
        var computer = new TargetValueComputer();

        var result = computer.ComputeTargetValues(rows, TargetType.Top3Binary);
        // Ranks 1 and 3 are in the top three and rank 4 is not. Only three rows remain, so the
        // rankless row was removed from the list in place.
        Assert.Equal([1, 1, 0], rows.Select(r => Convert.ToInt32(r.Target)));
        Assert.Equal(1, result.ExcludedCount);
        // Two positives out of three kept rows give a ratio of 2/3, checked to 6 decimals.
        Assert.Equal(2.0 / 3, result.PositiveClassRatio!.Value, 6);

        // With WinnerBinary only rank 1 is positive, so the same rows give 1, 0, 0.
        Assert.Equal([1, 0, 0], rows.Select(r => Convert.ToInt32(computer.ComputeTargetValue(r, TargetType.WinnerBinary))));
        computer.RemoveTargetRelatedColumns(rows, TargetType.Top3Binary);
        // ActualRank is removed from the features so the label cannot leak into training.
        Assert.All(rows, r => Assert.False(r.Features.ContainsKey("ActualRank")));
    }

    [Fact]
    public void EarlyStoppingCountsOnlyImprovementsBeyondMinDeltaAndStopsAtPatience()
    {
        // Patience is 2 and MinDelta is 0.01, so a gain of 0.01 or less does not count as an
        // improvement.
        var config = new EarlyStoppingConfig { Enabled = true, Patience = 2, MinDelta = 0.01 };
        var tracker = new BestScoreTracker();
        var checker = new TuningStoppingConditionChecker(new StoppingCondition { EarlyStopping = config });

        Assert.True(tracker.TryUpdateBest(0.70, new() { ["n"] = 1 }, 1, isHigherBetter: true, config));
        // The gain from 0.70 to 0.705 is 0.005, which is below MinDelta, so the best stays at 0.70
        // and the count of trials without improvement rises to 1.
        Assert.False(tracker.TryUpdateBest(0.705, new() { ["n"] = 2 }, 2, isHigherBetter: true, config));
        Assert.False(checker.Check(2, 0, tracker.TrialsWithoutImprovement).ShouldStop);
        Assert.False(tracker.TryUpdateBest(0.60, new() { ["n"] = 3 }, 3, isHigherBetter: true, config));
        // The drop to 0.60 brings the count to 2, which equals the patience, so the checker stops.
        Assert.True(checker.Check(3, 0, tracker.TrialsWithoutImprovement).ShouldStop);
        // The best parameters are still those of the first trial, because no later trial counted
        // as an improvement.
        Assert.Equal(1, tracker.BestParameters["n"]);
        // 0.5 against 0.4 is a gain of 0.1, which is above MinDelta.
        Assert.True(config.HasImproved(0.5, 0.4));
    }

    [Fact]
    public void MetricsMustSuitTheTask()
    {
        // Auto resolves to AUC for binary classification. RSquared and ReturnRate are refused with
        // an ArgumentException for that task.
        Assert.Equal("AUC", new StandardMetric(TuningMetricType.Auto, TaskType.BinaryClassification).Name);
        Assert.Throws<ArgumentException>(() => new StandardMetric(TuningMetricType.RSquared, TaskType.BinaryClassification));
        Assert.Throws<ArgumentException>(() => new StandardMetric(TuningMetricType.ReturnRate, TaskType.BinaryClassification));
    }
}
