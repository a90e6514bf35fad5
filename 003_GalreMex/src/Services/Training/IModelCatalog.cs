using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Training;

/// <summary>
/// 保存済みモデル一覧（アプリ全体で共有するスナップショット）。
/// 最初の利用時に一度だけストアから読み込み、以降はメモリ上の一覧を返す。
/// </summary>
public interface IModelCatalog
{
    /// <summary>一覧が読み直されたとき（UI スレッドで通知）</summary>
    event EventHandler? Changed;

    /// <summary>保存済みモデル一覧</summary>
    IReadOnlyList<SavedModelInfo> Models { get; }

    /// <summary>保存済みモデルが1件以上あるか</summary>
    bool HasAnyModel { get; }

    /// <summary>現在の一覧と読込失敗の有無</summary>
    ModelCatalogSnapshot Snapshot { get; }

    /// <summary>ストアから読み直して <see cref="Changed"/> を通知する</summary>
    void Refresh();

    /// <summary>
    /// モデル参照を変更する処理を、他の変更と重ならないよう排他したうえで、
    /// 読み直した一覧を渡して実行する。終了後に <see cref="Changed"/> を通知する。
    /// </summary>
    Task<bool> ExecuteWithStableSnapshotAsync(Func<ModelCatalogSnapshot, Task<bool>> action);
}
