namespace GalreMex.Infrastructure
{
    /// <summary>
    /// 削除処理の単一アイテムの結果
    /// </summary>
    public sealed record DeletionItemResult(string Name, Result Result);
}
