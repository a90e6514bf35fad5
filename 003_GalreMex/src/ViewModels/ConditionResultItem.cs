/*
 * Turns raw finishing-position counts for one race condition into display-ready figures. First,
 * second and third place stay as separate counts, while fourth, fifth and lower places are merged
 * into one bucket. It also derives the total, and formats the win rate and the top-three rate as
 * percentage strings. Every value is computed once in the constructor and can only be read
 * afterwards.
 */
namespace GalreMex.ViewModels;

/// <summary>
/// 条件別成績データ（バックテスト用）
/// </summary>
public class ConditionResultItem
{
    /// <summary>馬場状態の条件分類名。</summary>
    public static readonly string[] ConditionNames =
        ["芝・直線","芝・右","芝・左","ダ・直線","ダ・右","ダ・左","障害",
         "芝・良","芝・稍重","芝・重","芝・不良",
         "ダ・良","ダ・稍重","ダ・重","ダ・不良",
         "障・良","障・稍重","障・重","障・不良",
         "芝・短(~1600)","芝・中(~2200)","芝・長(2200~)",
         "ダ・短(~1600)","ダ・中(~2200)","ダ・長(2200~)"];

    public string ConditionName { get; }
    public int Chaku1 { get; }
    public int Chaku2 { get; }
    public int Chaku3 { get; }
    public int OutOfPlace { get; }
    public int Total { get; }
    public bool HasData { get; }
    public string WinRate { get; }
    public string PlaceRate { get; }

    /// <summary>
    /// 条件別成績を初期化する。
    /// </summary>
    public ConditionResultItem(string conditionName, int chaku1, int chaku2, int chaku3, int chaku4, int chaku5, int chakuGai)
    {
        ConditionName = conditionName;
        Chaku1 = chaku1;
        Chaku2 = chaku2;
        Chaku3 = chaku3;
        // Fourth, fifth and out-of-place finishes are summed, so only the top three positions
        // remain separately visible.
        OutOfPlace = chaku4 + chaku5 + chakuGai;
        Total = chaku1 + chaku2 + chaku3 + OutOfPlace;
        HasData = Total > 0;

        if (Total > 0)
        {
            // The cast to double avoids integer division; for example, 2 wins out of 8 runs gives
            // "25.0%" rather than "0.0%".
            WinRate = $"{(double)chaku1 / Total * 100:F1}%";
            PlaceRate = $"{(double)(chaku1 + chaku2 + chaku3) / Total * 100:F1}%";
        }
        else
        {
            // With no runs, the rates show "-" instead of dividing by zero.
            WinRate = "-";
            PlaceRate = "-";
        }
    }
}
