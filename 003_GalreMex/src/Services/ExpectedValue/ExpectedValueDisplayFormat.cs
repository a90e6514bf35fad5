namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// Expected Value の表示文字列を組み立てる。
/// </summary>
public static class ExpectedValueDisplayFormat
{
    /// <summary>
    /// 期待値表示文字列を組み立てる。null は "-"、showBasis 時は末尾に「 (下限)」を付与する。
    /// </summary>
    public static string Format(double? expectedValue, bool showBasis)
    {
        // A missing expected value shows as "-" regardless of showBasis, so no lower-bound suffix
        // is ever attached to an absent value.
        if (!expectedValue.HasValue)
        {
            return "-";
        }

        // Always two decimals, e.g. 1.456 becomes "1.46", using the current culture's decimal
        // separator.
        var value = expectedValue.Value.ToString("F2");
        return showBasis ? $"{value} (下限)" : value;
    }
}
