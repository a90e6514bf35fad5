namespace GalreMex.ViewModels;

/// <summary>
/// 払戻表示用アイテム。
/// </summary>
public class PayoutDisplayItem
{
    /// <summary>払戻金（円）。</summary>
    public int Haraimodoshi { get; set; }

    /// <summary>人気順。</summary>
    public int? Popularity { get; set; }

    /// <summary>組番。</summary>
    public string Kumiban { get; set; } = string.Empty;
}
