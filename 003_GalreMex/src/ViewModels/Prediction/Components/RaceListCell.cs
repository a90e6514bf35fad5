namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// レース一覧の 1 行にある距離帯セル（列見出し 10/15/20/25 = 1000/1500/2000/2500m 付近）。
/// レースの距離に最も近い列にだけ中身が入り、ほかの列は <see cref="Empty"/>。
/// 色は WPF がブラシへ変換する文字列（"#RRGGBB"）。
/// </summary>
/// <param name="Item">この列に入るレース（空の列は null）</param>
/// <param name="Text">距離表示（芝1600m 形式）</param>
/// <param name="Background">背景色（予測済みならヒートレベルの色）</param>
/// <param name="DotBrush">予測対象の印の色</param>
/// <param name="HasDot">予測対象として選択中か（印を出すか）</param>
public sealed record RaceListCell(RaceListItem? Item, string Text, string Background, string DotBrush, bool HasDot)
{
    public static readonly RaceListCell Empty = new(null, string.Empty, "Transparent", "Transparent", false);
}
