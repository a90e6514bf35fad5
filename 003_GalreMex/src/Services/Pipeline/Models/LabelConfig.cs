namespace GalreMex.Services.Pipeline.Models;

/// <summary>
/// ラベル生成設定
/// </summary>
public class LabelConfig
{
    /// <summary>
    /// ラベル生成器ID
    /// </summary>
    public string LabelerId { get; set; } = "winner-binary";
}
