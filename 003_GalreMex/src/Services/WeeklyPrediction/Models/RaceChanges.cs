namespace GalreMex.Services.WeeklyPrediction.Models;
using System.Collections.Generic;

using JvLinkWrapper.Models;

/// <summary>
/// レース変更情報（UI表示用）
/// </summary>
public class RaceChanges
{
    /// <summary>
    /// レースID
    /// </summary>
    public string RaceId { get; set; } = string.Empty;

    /// <summary>
    /// 騎手変更（馬番 -> 変更後のJC情報）
    /// </summary>
    public Dictionary<int, JC> JockeyChanges { get; set; } = [];

    /// <summary>
    /// 天候変更情報（null = 変更なし）
    /// </summary>
    public WeatherChange? Weather { get; set; }

    /// <summary>
    /// コース変更情報（null = 変更なし）
    /// </summary>
    public CC? CourseChange { get; set; }

    /// <summary>
    /// 出走取消・競走除外となった馬番の集合。
    /// この集合に含まれる馬番だけを除外として扱う。
    /// </summary>
    public HashSet<int> ScratchedHorses { get; set; } = [];

    /// <summary>出走取消・競走除外の差分情報を確認できたか。確認できない場合は取消を推測しない。</summary>
    public bool IsScratchInfoAvailable { get; set; } = true;

    /// <summary>
    /// 変更があるかどうか
    /// </summary>
    public bool HasChanges => JockeyChanges.Count > 0 || Weather != null || CourseChange != null
                              || ScratchedHorses.Count > 0;
}

/// <summary>
/// 天候変更情報
/// </summary>
public class WeatherChange
{
    /// <summary>
    /// 天候コード
    /// </summary>
    public string? TenkoCd { get; set; }

    /// <summary>
    /// 芝馬場状態コード
    /// </summary>
    public string? SibaBabaCd { get; set; }

    /// <summary>
    /// ダート馬場状態コード
    /// </summary>
    public string? DirtBabaCd { get; set; }
}
