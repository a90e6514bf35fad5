/*
 * Wraps one race record as a row in the prediction race list, deriving display text (date, course,
 * distance, start time, label) from the raw record and holding the flags that decide whether the
 * race can be predicted. Cancellation, plan lock, filter exclusion and the model's horse-weight
 * and odds requirements feed IsDimmed, IsGrayedOut and GrayoutReason, while the prediction
 * statistics feed StatisticsDisplay. The OnPropertyChanged override turns changes to selection,
 * grayout, heat level or statistics into fresh notifications for the four distance cells and the
 * result column, so bindings rebuild those computed values. Changing IsSelected also raises
 * SelectionChanged for listeners outside data binding.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 予測モデルレースリスト用の統一アイテム
/// </summary>
public partial class RaceListItem : ObservableObject
{
    public RaceListItem(RA raceData)
    {
        RaceData = raceData;
        // Assigns the backing field rather than IsCancelled, so no change notification is raised
        // during construction; a null DataKubun is checked as an empty string.
        _isCancelled = JvCodeConverter.IsRaceInvalid(RaceData.DataKubun ?? "");
    }

    /// <summary>
    /// レースデータ
    /// </summary>
    public RA RaceData { get; }

    /// <summary>出走表未確定ならグレーアウト（IsGrayedOut の明示通知用）</summary>
    public bool IsEntryListPending => RaceEntryListStatus.IsEntryListPending(RaceData);

    /// <summary>出走表未確定時のツールチップ</summary>
    public string EntryListPendingBadgeToolTip =>
        "枠番・馬番が未確定（開催前日 12:00 以降にデータ同期）";

    /// <summary>グレーアウト表示すべきか（ダイレクトプロパティ）</summary>
    public bool IsGrayedOut => IsDimmed || IsEntryListPending;

    /// <summary>グレーアウト表示すべきか</summary>
    public bool IsDimmed
    {
        get
        {
            // Entry-list pending is deliberately not part of this check; IsGrayedOut adds it on
            // top, so a race can be grayed out without being dimmed.
            if (IsCancelled) return true;
            if (IsLockedByPlan) return true;
            if (IsExcludedByFilter) return true;
            
            // 馬体重が必要でまだ未発表の場合、予想は不可能なのでグレーアウト
            if (ModelRequiresHorseWeight && !IsHorseWeightAvailable) return true;
            
            // オッズが必要でまだ未発表の場合、予想は不可能なのでグレーアウト
            if (ModelRequiresOdds && !IsOddsAvailable) return true;
            
            return false;
        }
    }

    /// <summary>グレーアウト理由</summary>
    public string GrayoutReason
    {
        get
        {
            // The first matching check wins, so a race that is both cancelled and plan-locked
            // reports only "レース中止"; the order here mirrors IsDimmed with the entry-list case
            // inserted before the availability checks.
            if (IsCancelled) return "レース中止";
            if (IsLockedByPlan) return "プラン制限により予想できません";
            if (IsExcludedByFilter) return "予測モデル対象外";
            if (IsEntryListPending) return EntryListPendingBadgeToolTip;
            // The combined case must be tested before the two single ones, otherwise a model
            // needing both values with neither published would show only "馬体重未発表".
            if (ModelRequiresHorseWeight && !IsHorseWeightAvailable && ModelRequiresOdds && !IsOddsAvailable) return "馬体重・オッズ未発表";
            if (ModelRequiresHorseWeight && !IsHorseWeightAvailable) return "馬体重未発表";
            if (ModelRequiresOdds && !IsOddsAvailable) return "オッズ未発表";
            return string.Empty;
        }
    }

    /// <summary>レースID</summary>
    public string RaceId => RaceData.Id;

    /// <summary>開催日（MM/dd表示）</summary>
    public string DateDisplay
    {
        get
        {
            // Only an eight-character value is split: "12345678" gives characters 5–6 and 7–8 as
            // "56/78"; any other length yields an empty string.
            var rawDate = RaceData.RaceDate.ToString();
            if (rawDate.Length == 8)
                return $"{rawDate.Substring(4, 2)}/{rawDate.Substring(6, 2)}";
            return string.Empty;
        }
    }

    /// <summary>競馬場名</summary>
    public string CourseName => GetCourseName(RaceData.JyoCd);

    /// <summary>レース番号</summary>
    public int RaceNum => RaceData.RaceNum;

    /// <summary>レース名（本題）</summary>
    public string RaceName => RaceData.Hondai?.Trim() ?? $"{RaceData.RaceNum}R";

    /// <summary>レース表示名（略称を優先）</summary>
    public string RaceLabel
    {
        get
        {
            // The fallback order is short name, then main title, then DisplayName, then empty;
            // each candidate is trimmed first, so a whitespace-only name falls through to the next
            // one.
            var ryakusho = RaceData.Ryakusho6?.Trim();
            if (!string.IsNullOrEmpty(ryakusho)) return ryakusho;
            var hondai = RaceData.Hondai?.Trim();
            if (!string.IsNullOrEmpty(hondai)) return hondai;
            var displayName = RaceData.DisplayName;
            if (!string.IsNullOrEmpty(displayName)) return displayName;
            return string.Empty;
        }
    }

    /// <summary>距離表示（芝1600m形式）</summary>
    public string DistanceDisplay
    {
        get
        {
            // An unrecognised track code gives an empty prefix, so the result is just the
            // distance, e.g. "1600m".
            var trackType = GetTrackTypeName(RaceData.TrackCd);
            return $"{trackType}{RaceData.Kyori}m";
        }
    }

    /// <summary>発走時刻（HH:mm）</summary>
    public string StartTime
    {
        get
        {
            // The value is read as hhmm packed into an integer: 1535 splits into 15 and 35 for
            // "15:35", and 930 becomes "09:30"; zero or negative means no time is known.
            var time = RaceData.HassoTime;
            if (time <= 0) return string.Empty;
            var hour = time / 100;
            var minute = time % 100;
            return $"{hour:D2}:{minute:D2}";
        }
    }

    /// <summary>選択状態</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>表示用の開催ラベル</summary>
    public string DisplaySummary => $"{DateDisplay} {CourseName} {RaceNum}R {RaceName}";

    /// <summary>馬体重利用可能フラグ</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _isHorseWeightAvailable = true;

    /// <summary>オッズ利用可能フラグ</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _isOddsAvailable = true;

    /// <summary>選択されている予測モデルが馬体重を必要とするか</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _modelRequiresHorseWeight;

    /// <summary>選択されている予測モデルがオッズを必要とするか</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _modelRequiresOdds;

    /// <summary>予測フィルタによって除外されるか（高指数馬を含まない等）</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _isExcludedByFilter;

    /// <summary>プランによるロック状態</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _isLockedByPlan;

    /// <summary>レース中止フラグ（ダイレクトプロパティ）</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGrayedOut))]
    [NotifyPropertyChangedFor(nameof(IsDimmed))]
    [NotifyPropertyChangedFor(nameof(GrayoutReason))]
    private bool _isCancelled;

    /// <summary>スコア分散</summary>
    [ObservableProperty]
    private double? _scoreVariance;

    /// <summary>期待値分散</summary>
    [ObservableProperty]
    private double? _expectedValueVariance;

    /// <summary>期待値最大</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatisticsDisplay))]
    [NotifyPropertyChangedFor(nameof(HasStatistics))]
    private double? _maxExpectedValue;

    /// <summary>実効出走頭数</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatisticsDisplay))]
    [NotifyPropertyChangedFor(nameof(HasStatistics))]
    private double? _effectiveNumberOfHorses;

    /// <summary>KLダイバージェンス</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatisticsDisplay))]
    [NotifyPropertyChangedFor(nameof(HasStatistics))]
    private double? _klDivergence;

    /// <summary>予想済みフラグ</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatisticsDisplay))]
    [NotifyPropertyChangedFor(nameof(HasStatistics))]
    private bool _isPredicted;

    /// <summary>指数ヒートレベル（0-3）</summary>
    [ObservableProperty]
    private int _heatLevel;

    /// <summary>統計情報表示文字列</summary>
    public string StatisticsDisplay
    {
        get
        {
            if (!IsPredicted)
                return string.Empty;
            return $"N:{EffectiveNumberOfHorses?.ToString("F1") ?? "---"} KL:{KlDivergence?.ToString("F2") ?? "---"} EV:{MaxExpectedValue?.ToString("F2") ?? "---"}";
        }
    }

    /// <summary>統計情報があるか</summary>
    public bool HasStatistics => IsPredicted;

    /// <summary>ヒートレベル 0〜3 の背景色（寒色→暖色）。</summary>
    private static readonly string[] HeatColors = ["#E3F2FD", "#FFF9C4", "#FFE0B2", "#FFCDD2"];

    /// <summary>状態から作る表示用の値（状態が変わるたびに通知し直す）。</summary>
    private static readonly string[] DisplayPropertyNames =
    [
        nameof(Cell10), nameof(Cell15), nameof(Cell20), nameof(Cell25),
        nameof(RowBackgroundBrush), nameof(ResultIcon), nameof(ResultBrush), nameof(ResultTooltip),
    ];

    /// <summary>距離帯の列（0〜3 = 1000/1500/2000/2500m 付近）。ちょうど中間の距離は長い方の列に入る。</summary>
    private int DistanceBand => System.Math.Clamp((RaceData.Kyori - 750) / 500, 0, 3);

    /// <summary>1000m 付近の列</summary>
    public RaceListCell Cell10 => CellOf(0);
    /// <summary>1500m 付近の列</summary>
    public RaceListCell Cell15 => CellOf(1);
    /// <summary>2000m 付近の列</summary>
    public RaceListCell Cell20 => CellOf(2);
    /// <summary>2500m 付近の列</summary>
    public RaceListCell Cell25 => CellOf(3);

    /// <summary>
    /// Only the column matching DistanceBand gets a real cell; the other three return
    /// RaceListCell.Empty. For example, 1600m gives (1600-750)/500 = 1, and 3000m gives 4, which is
    /// clamped to 3. HeatLevel is clamped before indexing HeatColors so an out-of-range level
    /// cannot throw, and unpredicted races get a transparent background. A new cell is built on
    /// every read, which is why DisplayPropertyNames must be re-notified whenever its inputs
    /// change.
    /// </summary>
    private RaceListCell CellOf(int band) => band != DistanceBand
        ? RaceListCell.Empty
        : new(this, DistanceDisplay, IsPredicted ? HeatColors[System.Math.Clamp(HeatLevel, 0, 3)] : "Transparent", "#1E88E5", IsSelected);

    /// <summary>行の背景色（予測できないレースは灰色）</summary>
    public string RowBackgroundBrush => IsGrayedOut ? "#EEEEEE" : "White";

    /// <summary>結果列の記号: 中止 ×、プラン制限 🔒、ほかの理由で予測できない －、予測済み ✓</summary>
    public string ResultIcon =>
        IsCancelled ? "×" : IsLockedByPlan ? "🔒" : IsGrayedOut ? "－" : IsPredicted ? "✓" : string.Empty;

    /// <summary>結果列の記号の色</summary>
    public string ResultBrush => IsCancelled ? "#C62828" : IsGrayedOut ? "#9E9E9E" : "#2E7D32";

    /// <summary>結果列のツールチップ: 予測できない理由、予測済みなら統計値（どちらもなければ null）</summary>
    public string? ResultTooltip
    {
        get
        {
            // A grayed-out row shows its reason; otherwise the statistics text shows, which is
            // empty until IsPredicted is set. An empty result becomes null so no tooltip appears.
            var text = IsGrayedOut ? GrayoutReason : StatisticsDisplay;
            return text.Length > 0 ? text : null;
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call runs first so the original property's notification goes out before the
        // derived ones it triggers.
        base.OnPropertyChanged(e);
        // IsGrayedOut covers every lock and availability flag, StatisticsDisplay every statistic and IsPredicted.
        if (e.PropertyName is nameof(IsSelected) or nameof(IsGrayedOut) or nameof(HeatLevel) or nameof(StatisticsDisplay))
        {
            foreach (var name in DisplayPropertyNames)
            {
                // Raised through base so these derived notifications are not examined again by
                // this override.
                base.OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>統計情報を全クリア</summary>
    public void ClearStatistics()
    {
        // Each setter raises its own notifications only when the value actually changes. Clearing
        // IsPredicted last makes StatisticsDisplay empty and HasStatistics false, which in turn
        // refreshes the cells and the result column through OnPropertyChanged.
        ScoreVariance = null;
        ExpectedValueVariance = null;
        MaxExpectedValue = null;
        EffectiveNumberOfHorses = null;
        KlDivergence = null;
        HeatLevel = 0;
        IsPredicted = false;
    }

    /// <summary>選択状態変更通知</summary>
    public event System.EventHandler? SelectionChanged;

    /// <summary>
    /// The generated hook runs only when the stored value changes, so assigning the same selection
    /// again raises no event.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke(this, System.EventArgs.Empty);

    private static string GetCourseName(string jyoCd)
    {
        // A null or empty code returns empty before any parsing is attempted.
        if (string.IsNullOrEmpty(jyoCd))
            return string.Empty;

        return RaceCourseCodeExtensions.ParseFromJvData(jyoCd).GetName();
    }

    private static string GetTrackTypeName(string trackCd)
    {
        // At least two characters are required because only the first two are interpreted.
        if (string.IsNullOrEmpty(trackCd) || trackCd.Length < 2)
            return string.Empty;

        // The first two characters are parsed as a number and mapped by range: "17" gives 芝, "24"
        // gives ダ, "55" gives 障. A code outside these ranges, or one that is not numeric such as
        // "A1", falls through to the empty string.
        if (int.TryParse(trackCd.Substring(0, 2), out var code))
        {
            if (code >= 10 && code <= 22) return "芝";
            if (code >= 23 && code <= 29) return "ダ";
            if (code >= 51 && code <= 59) return "障";
        }

        return string.Empty;
    }
}
