using System.Collections.Generic;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// カラム選択設定
/// </summary>
public class ColumnConfig
{
    /// <summary>識別子（rkey、予測対象外）</summary>
    public List<string> Identifiers { get; set; } = new();

    /// <summary>分析用（特徴量または目的変数の候補）</summary>
    public List<string> AnalysisData { get; set; } = new();

    /// <summary>除外（明示的に使用しない）</summary>
    public List<string> Excluded { get; set; } = new();
}
