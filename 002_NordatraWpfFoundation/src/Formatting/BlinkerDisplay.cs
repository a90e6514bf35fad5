namespace Nordatra.WpfFoundation.Formatting;

/// <summary>ブリンカー装着の表示。</summary>
public static class BlinkerDisplay
{
    /// <summary>装着なら「B」（出馬表の慣例）、未装着・不明は空文字。</summary>
    public static string Format(bool? blinkerUsed) => blinkerUsed == true ? "B" : string.Empty;
}
