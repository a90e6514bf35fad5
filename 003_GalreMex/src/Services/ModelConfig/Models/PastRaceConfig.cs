using System.Collections.Generic;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// 過去走データ付与設定
/// </summary>
public class PastRaceConfig
{
    /// <summary>有効にするか</summary>
    public bool Enabled { get; set; }

    /// <summary>取得する過去走数（デフォルト5）</summary>
    public int PastRaceCount { get; set; } = 5;

    /// <summary>選択された付与対象カラムキー（空なら全カラム付与）</summary>
    public List<string> SelectedColumnKeys { get; set; } = new();
}
