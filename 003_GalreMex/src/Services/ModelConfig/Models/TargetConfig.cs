namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 目的変数設定
/// </summary>
public class TargetConfig
{
    /// <summary>目的変数タイプ</summary>
    public TargetType Type { get; set; }

    /// <summary>カスタムカラム名（Custom時）</summary>
    public string? CustomColumnName { get; set; }

    /// <summary>カスタム式（Custom時）</summary>
    public string? CustomExpression { get; set; }
}
