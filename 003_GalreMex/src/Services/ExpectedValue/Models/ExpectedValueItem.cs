/*
 * Holds one expected-value row for binding: plain fields carry the data, and the display
 * properties rebuild their strings from those fields on every read. Odds text comes from
 * OddsDisplayFormat, using all four odds values and the range flag, and expected-value text comes
 * from ExpectedValueDisplayFormat. Only the vote-selection flag raises change notifications,
 * through the IsVoteSelected property the toolkit generates from _isVoteSelected; assigning the
 * other setters notifies no binding. The threshold flags evaluate to false when ExpectedValue is
 * null, because the `is >=` pattern does not match null.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.Services.ExpectedValue.Models;

/// <summary>
/// Expected Value計算結果の1件
/// </summary>
public partial class ExpectedValueItem : ObservableObject
{
    /// <summary>賭式種別</summary>
    public BetTabKind BetType { get; set; }

    /// <summary>馬券表示名</summary>
    public string BetTypeLabel { get; set; } = string.Empty;

    /// <summary>馬番列（枠連は枠番列）</summary>
    public int[] HorseNumbers { get; set; } = System.Array.Empty<int>();

    /// <summary>組合せキー文字列（ソート用）</summary>
    public string Combination { get; set; } = string.Empty;

    /// <summary>枠番が組合せに含まれる票種か（組合せ表示に " (枠)" を付与する判定に使う）</summary>
    public bool UsesWakuban { get; set; }

    /// <summary>安定並び順の番号</summary>
    public long SortIndex { get; set; }

    /// <summary>的中確率（0～1）</summary>
    public double Probability { get; set; }

    /// <summary>オッズ値</summary>
    public decimal? Odds { get; set; }

    /// <summary>
    /// オッズの内部値（未登録・取消・無投票などの特殊値を表示側で解釈するためのもの）。
    /// </summary>
    public int? OddsRaw { get; set; }

    /// <summary>オッズ変動範囲（OddsMax を伴う）を持つ行を識別するフラグ</summary>
    public bool IsOddsRange { get; set; }

    /// <summary>オッズ変動範囲の上端値。値がないときは <see cref="OddsMaxRaw"/> の特殊値表示になる</summary>
    public decimal? OddsMax { get; set; }

    /// <summary>オッズ変動範囲の上端値の内部値（特殊値を含む）</summary>
    public int? OddsMaxRaw { get; set; }

    /// <summary>期待値。オッズ変動範囲を伴う場合は下限期待値</summary>
    public double? ExpectedValue { get; set; }

    /// <summary>人気順</summary>
    public int? Popularity { get; set; }

    /// <summary>的中確率（%表示）</summary>
    public string ProbabilityDisplay => $"{Probability * 100.0:F2}%";

    /// <summary>組合せ表示文字列</summary>
    public string CombinationDisplay
    {
        get
        {
            // A row without bracket numbers shows the stored key as is. With UsesWakuban set,
            // "1-3" is shown as "1-3 (枠)".
            if (!UsesWakuban) return Combination;

            return $"{Combination} (枠)";
        }
    }

    /// <summary>オッズ表示文字列。OddsRaw に特殊値を保持する場合はその表示へ整形する</summary>
    public string OddsDisplay => OddsDisplayFormat.Format(Odds, OddsRaw, IsOddsRange, OddsMax, OddsMaxRaw);

    /// <summary>
    /// 期待値表示文字列（下限接尾辞なし）。
    /// </summary>
    public string ExpectedValueDisplay
    {
        get
        {
            // Passes false so the lower-bound suffix is never added here, even on range rows;
            // ExpectedValueDisplayWithBasis is the variant that adds it when IsOddsRange is set.
            return ExpectedValueDisplayFormat.Format(ExpectedValue, false);
        }
    }

    /// <summary>期待値表示文字列（IsOddsRange 時に下限接尾辞を付与）</summary>
    public string ExpectedValueDisplayWithBasis => ExpectedValueDisplayFormat.Format(ExpectedValue, IsOddsRange);

    /// <summary>人気順表示文字列</summary>
    public string PopularityDisplay => Popularity is { } p ? $"{p}" : "-";

    /// <summary>期待値が計算できているか</summary>
    public bool HasValidExpectedValue => ExpectedValue.HasValue;

    /// <summary>高期待値か（EV ≥ 1.5）</summary>
    public bool IsHighExpectedValue => ExpectedValue is >= 1.5;

    /// <summary>プラス期待値か（EV ≥ 1.0）</summary>
    public bool IsPositiveExpectedValue => ExpectedValue is >= 1.0;

    /// <summary>買い目エクスポート時の対象チェック状態</summary>
    [ObservableProperty]
    private bool _isVoteSelected;
}
