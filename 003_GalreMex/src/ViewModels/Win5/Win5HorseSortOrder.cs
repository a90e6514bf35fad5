namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5レースビューの出走馬並び順。
/// </summary>
public enum Win5HorseSortOrder
{
    /// <summary>馬番順</summary>
    Umaban = 0,

    /// <summary>勝率順（降順）</summary>
    WinProbability = 1,

    /// <summary>着順順</summary>
    FinishOrder = 2,
}
