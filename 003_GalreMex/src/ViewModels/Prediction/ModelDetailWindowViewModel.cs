/*
 * Fills a model detail window with bindable values. Load copies a saved model's name, trainer,
 * creation time, training data end date and metric text into strings. It then replaces
 * TrackRecords with that model's entries from the track record store, newest first, each wrapped
 * in a row with preformatted text. Until Load is called, every string is empty and the list is
 * empty.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest;
using GalreMex.Services.Training.Models;
using GalreMex.Services.TrackRecord;

namespace GalreMex.ViewModels.Prediction;

public partial class ModelDetailWindowViewModel : ObservableObject
{
    private readonly ITrackRecordStore _trackRecordStore;

    public ModelDetailWindowViewModel(ITrackRecordStore trackRecordStore)
    {
        // The store is required, so a null argument throws here rather than failing later in Load.
        _trackRecordStore = trackRecordStore ?? throw new ArgumentNullException(nameof(trackRecordStore));
    }

    [ObservableProperty]
    private string _modelName = string.Empty;

    [ObservableProperty]
    private string _trainerDisplayName = string.Empty;

    [ObservableProperty]
    private string _createdAtText = string.Empty;

    [ObservableProperty]
    private string _trainingDataEndDateText = string.Empty;

    [ObservableProperty]
    private string _primaryMetricText = string.Empty;

    public ObservableCollection<TrackRecordDisplayItem> TrackRecords { get; } = new();

    [ObservableProperty]
    private bool _hasTrackRecords;

    /// <summary>
    /// モデル情報と紐付く戦績を読み込む。
    /// </summary>
    public void Load(SavedModelInfo model)
    {
        var invariant = CultureInfo.InvariantCulture;
        ModelName = model.Name;
        TrainerDisplayName = model.TrainerDisplayName;
        // An unset creation time (default DateTime) shows "-" instead of 0001/01/01 00:00.
        CreatedAtText = model.CreatedAt == default
            ? "-"
            : model.CreatedAt.ToString("yyyy/MM/dd HH:mm", invariant);
        TrainingDataEndDateText = FormatTrainingDataEndDate(model.TrainingDataEndDate);
        PrimaryMetricText = model.PrimaryMetricDisplayText;

        // Clearing first means loading a second model replaces the rows instead of appending to
        // them; entries are looked up by model name.
        TrackRecords.Clear();
        foreach (var entry in _trackRecordStore.GetEntries(model.Name).OrderByDescending(e => e.RecordedAt))
        {
            TrackRecords.Add(new TrackRecordDisplayItem(entry));
        }
        // Recomputed after filling, so it is false when the store returns no entries for this
        // model.
        HasTrackRecords = TrackRecords.Count > 0;
    }

    private static string FormatTrainingDataEndDate(int? trainingDataEndDate)
    {
        var dt = BacktestBoundaryAdvisor.ParseYyyyMmDd(trainingDataEndDate);
        // When the parse gives null, including for a null input, the text says no end date was
        // recorded (old model).
        return dt?.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) ?? "記録なし (旧モデル)";
    }
}

/// <summary>戦績履歴の行表示用ラッパー。DataGrid Binding 用に整形済みの値を保持する。</summary>
public class TrackRecordDisplayItem
{
    public TrackRecordDisplayItem(TrackRecordEntry entry)
    {
        var invariant = CultureInfo.InvariantCulture;
        RecordedAt = entry.RecordedAt;
        RecordedAtText = entry.RecordedAt.ToString("yyyy/MM/dd HH:mm", invariant);
        StrategyDisplayName = entry.StrategyDisplayName;
        StartDate = entry.StartDate;
        // Start and end dates joined by a wave dash, for example 2024/01/06〜2024/03/31.
        PeriodText = $"{entry.StartDate.ToString("yyyy/MM/dd", invariant)}〜{entry.EndDate.ToString("yyyy/MM/dd", invariant)}";
        TotalBets = entry.TotalBets;
        // The missing-odds suffix appears only when the count is positive, for example 36R 72点
        // (オッズ欠落 2R).
        RacesBetsText = entry.OddsMissingRaceCount > 0
            ? $"{entry.TotalRaces}R {entry.TotalBets}点 (オッズ欠落 {entry.OddsMissingRaceCount}R)"
            : $"{entry.TotalRaces}R {entry.TotalBets}点";
        HitRate = entry.HitRate;
        // Rates are fractions scaled to percent with one decimal: a hit rate of 0.1234 gives
        // 12.3%, and the decimal return rate is scaled by 100m.
        HitRateText = (entry.HitRate * 100).ToString("F1", invariant) + "%";
        ReturnRate = entry.ReturnRate;
        ReturnRateText = (entry.ReturnRate * 100m).ToString("F1", invariant) + "%";
    }

    public DateTime RecordedAt { get; }
    public string RecordedAtText { get; }
    public string StrategyDisplayName { get; }
    public DateTime StartDate { get; }
    public string PeriodText { get; }
    public int TotalBets { get; }
    public string RacesBetsText { get; }
    public double HitRate { get; }
    public string HitRateText { get; }
    public decimal ReturnRate { get; }
    public string ReturnRateText { get; }
}
