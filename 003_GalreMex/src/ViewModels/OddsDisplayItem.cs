namespace GalreMex.ViewModels;

/// <summary>
/// オッズ表示用アイテム。
/// </summary>
public class OddsDisplayItem
{
    /// <summary>人気順（取得できない場合は null）。</summary>
    public int? Popularity { get; set; }

    /// <summary>組番。</summary>
    public string Kumiban { get; set; } = string.Empty;

    /// <summary>オッズ。</summary>
    public string Odds { get; set; } = string.Empty;
}
