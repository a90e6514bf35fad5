namespace GalreMex.Services.Training.Splitting;

/// <summary>
/// データ分割器の登録と検索
/// </summary>
public interface ISplitterRegistry
{
    /// <summary>IDで分割器を引く（大文字小文字を区別）。見つからなければ null</summary>
    ISplitter? GetById(string id);
}
