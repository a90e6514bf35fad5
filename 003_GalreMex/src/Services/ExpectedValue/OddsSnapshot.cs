using GalreMex.Services.ExpectedValue.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// オッズ更新入力の値オブジェクト。
/// 提供順序（<see cref="Odds"/> → <see cref="OddsRaw"/> → <see cref="OddsMax"/> → <see cref="OddsMaxRaw"/>）は変更しない。
/// </summary>
/// <param name="Odds">オッズ下端（提供順序 1）</param>
/// <param name="OddsRaw">オッズ下端内部値（提供順序 2）</param>
/// <param name="OddsMax">オッズ上端（提供順序 3）</param>
/// <param name="OddsMaxRaw">オッズ上端内部値（提供順序 4）</param>
public readonly record struct OddsSnapshot(
    decimal? Odds,
    int? OddsRaw,
    decimal? OddsMax,
    int? OddsMaxRaw)
{
    /// <summary>
    /// 単勝向け。単勝は単一オッズのため OddsRaw/OddsMax/OddsMaxRaw は null 固定。
    /// </summary>
    public static OddsSnapshot FromOdds(decimal? odds)
        => new(Odds: odds, OddsRaw: null, OddsMax: null, OddsMaxRaw: null);

    /// <summary>
    /// <see cref="ExpectedValueItem"/> から4値を拾う（値コピー）。
    /// </summary>
    public static OddsSnapshot FromItem(ExpectedValueItem item)
        => new(item.Odds, item.OddsRaw, item.OddsMax, item.OddsMaxRaw);

    /// <summary>表示文字列へ整形する（<see cref="OddsDisplayFormat.Format"/>）。</summary>
    public string Format(bool isOddsRange) => OddsDisplayFormat.Format(Odds, OddsRaw, isOddsRange, OddsMax, OddsMaxRaw);

    /// <summary>
    /// 表示文字列が同一か。<paramref name="isOddsRange"/> は比較対象双方で共通のレンジ判定。
    /// </summary>
    public bool DisplayEquals(OddsSnapshot other, bool isOddsRange)
        => string.Equals(Format(isOddsRange), other.Format(isOddsRange), System.StringComparison.Ordinal);
}
