namespace GalreMex.Services;

/// <summary>
/// オッズ表示のフォーマット処理を担うサービスインターフェース
/// </summary>
public interface IOddsDisplayService
{
    /// <summary>
    /// オッズ値を小数第一位でフォーマットします
    /// </summary>
    string FormatOdds(int? oddsRaw);

    /// <summary>
    /// 複勝オッズを最小-最大の範囲でフォーマットします
    /// </summary>
    string FormatFukushoOdds(int? minOddsRaw, int? maxOddsRaw);

    /// <summary>
    /// 文字列オッズを数値化してフォーマットします
    /// </summary>
    string FormatOddsFromString(string? oddsStr);
}
