namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// カラムの役割
/// </summary>
public enum ColumnRole
{
    /// <summary>分析データ（特徴量）</summary>
    Feature,

    /// <summary>識別子（レースID・血統登録番号など、学習には使わない）</summary>
    Identifier,

    /// <summary>役割なし（学習の入力にも識別子にも使わない列）</summary>
    None,
}
