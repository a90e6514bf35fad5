/*
 * Holds one recommended bet row: race identity, bet type and combination, probability, expected
 * value, odds, popularity and stake. It also holds vote-selection state and a notice string. Only
 * IsVoteSelected and StartedNotice raise PropertyChanged, through the toolkit's generated
 * properties. The other properties are plain, and the *Display strings are recomputed from them on
 * every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ExpectedValue;

namespace GalreMex.Services.EdgeFinder.Models;

/// <summary>
/// 期待値に基づく推奨ベット 1 件。
/// </summary>
public partial class EdgeBet : ObservableObject
{
    /// <summary>
    /// The generated IsVoteSelected property raises PropertyChanged. CarryOverVoteStateFrom relies
    /// on this to copy the selection into a newly built row.
    /// </summary>
    [ObservableProperty]
    private bool _isVoteSelected;

    /// <summary>
    /// Identifies the same bet across rows. For example, race "R1" with Combination "3-7" gives
    /// "R1|&lt;BetType name&gt;|3-7", because an enum is interpolated by its name.
    /// </summary>
    public string VoteStateKey =>
        $"{RaceId}|{BetType}|{Combination}";

    /// <summary>
    /// 同一ベットの自動投票進行状況の通知文言。
    /// </summary>
    [ObservableProperty]
    private string? _startedNotice;

    public string RaceId { get; set; } = string.Empty;
    public int RaceNum { get; set; }
    public string RaceLabel { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    /// <summary>券種。</summary>
    public EdgeBetType BetType { get; set; }
    public string BetTypeLabel { get; set; } = string.Empty;

    /// <summary>
    /// This value is part of VoteStateKey. When UsesWakuban is set, CombinationDisplay adds " (枠)".
    /// </summary>
    public string Combination { get; set; } = string.Empty;
    public int[] HorseNumbers { get; set; } = Array.Empty<int>();

    /// <summary>並べ替え用のキー。</summary>
    public long SortIndex { get; set; }

    /// <summary>組み合わせが枠番によるものかどうか。</summary>
    public bool UsesWakuban { get; set; }

    /// <summary>期待値。</summary>
    public double ExpectedValue { get; set; }

    /// <summary>的中確率（0–1）。</summary>
    public double Probability { get; set; }

    /// <summary>
    /// 期待値表示文字列。レンジ odds かどうかに応じて表記を切り替える。
    /// </summary>
    public string ExpectedValueDisplay =>
        ExpectedValueDisplayFormat.Format(ExpectedValue, IsOddsRange);

    /// <summary>
    /// A value of 0.1234 is shown as "12.34%". The value is expected in the 0–1 range.
    /// </summary>
    public string ProbabilityDisplay => $"{Probability * 100:F2}%";

    /// <summary>
    /// 想定オッズ表示文字列。レンジ odds かどうかに応じて表記を切り替える。
    /// </summary>
    public string OddsDisplay =>
        OddsDisplayFormat.Format(Odds, OddsRaw, IsOddsRange, OddsMax, OddsMaxRaw);

    /// <summary>組み合わせ表示文字列。枠番による場合は「(枠)」を付ける。</summary>
    public string CombinationDisplay =>
        UsesWakuban ? Combination + " (枠)" : Combination;

    /// <summary>
    /// Passed together with OddsRaw, IsOddsRange, OddsMax and OddsMaxRaw to OddsDisplayFormat to
    /// build OddsDisplay.
    /// </summary>
    public decimal? Odds { get; set; }

    /// <summary>オッズがレンジ（最小～最大）かどうか。</summary>
    public bool IsOddsRange { get; set; }

    /// <summary>オッズの整数表現。</summary>
    public int? OddsRaw { get; set; }

    /// <summary>
    /// レンジ表示用の最大オッズ。
    /// </summary>
    public decimal? OddsMax { get; set; }

    /// <summary>レンジ最大オッズの整数表現。</summary>
    public int? OddsMaxRaw { get; set; }

    public int? Popularity { get; set; }

    /// <summary>
    /// A null value is shown as "-".
    /// </summary>
    public string PopularityDisplay => Popularity is { } p ? $"{p}" : "-";

    /// <summary>推奨賭け金。</summary>
    public decimal? RecommendedStake { get; set; }

    /// <summary>
    /// 賭け金をロック表示するかどうか。
    /// </summary>
    public bool IsStakingLocked { get; set; }

    /// <summary>推奨賭け金の表示文字列。</summary>
    public string RecommendedStakeDisplay =>
        IsStakingLocked
            ? "🔒"
            : RecommendedStake is { } s && s > 0
                ? $"{s:N0}円"
                : "—";

    /// <summary>前回の選択状態を引き継ぐ。</summary>
    public void CarryOverVoteStateFrom(EdgeBet previous)
    {
        // The parameter is non-nullable, but a null from a caller is still rejected explicitly.
        if (previous == null) throw new ArgumentNullException(nameof(previous));

        // Only true is carried over. If the previous row was unselected, the current selection is
        // left as it is.
        if (previous.IsVoteSelected)
            IsVoteSelected = true;
    }
}
