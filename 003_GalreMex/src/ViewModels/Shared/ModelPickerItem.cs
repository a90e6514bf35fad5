/*
 * Pairs a saved model with an optional reason it cannot be picked, and describes a picker request.
 * The request holds the title, the candidate models, the current selection, an optional reload
 * callback and an optional callback that returns a block reason for each model.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Shared;

/// <summary>
/// モデル選択ダイアログの1行分の状態を保持します。
/// 詳細情報の読み込み中やメタデータ不正の場合も、選択不能な行として画面へ返します。
/// </summary>
public sealed class ModelPickerItem
{
    public ModelPickerItem(SavedModelInfo model, string? blockReason)
    {
        Model = model;
        // A null, empty or whitespace-only reason becomes an empty string, so IsSelectable is true
        // exactly when no real reason was given. For example, "  " yields a selectable row.
        DisabledReason = string.IsNullOrWhiteSpace(blockReason)
            ? string.Empty
            : blockReason;
    }

    public SavedModelInfo Model { get; }

    public string DisabledReason { get; }

    public bool IsSelectable => DisabledReason.Length == 0;
}

/// <summary>
/// 呼出元が持つ候補モデルと制約を表現する汎用モデル選択リクエスト。
/// </summary>
public sealed class ModelPickerRequest
{
    public string Title { get; init; } = "予測モデルを選択";

    public string? Description { get; init; }

    public IReadOnlyList<SavedModelInfo> Models { get; init; } = Array.Empty<SavedModelInfo>();

    public SavedModelInfo? CurrentSelection { get; init; }

    public Func<IReadOnlyList<SavedModelInfo>>? ReloadModels { get; init; }

    public Func<SavedModelInfo, string?>? SelectionBlockReason { get; init; }
}
