/*
 * Implements the same bulk-deletion confirm and result calls on the shared IDialogService,
 * choosing a warning or an info dialog from the per-item outcomes.
 */
using System.Collections.Generic;
using System.Linq;
using Nordatra.WpfFoundation.Services;
using GalreMex.Infrastructure;

namespace GalreMex.Services;

/// <summary>
/// 一括削除の確認・結果を共通ダイアログ（<see cref="IDialogService"/>）で表示する実装。
/// 結果メッセージの文言は <see cref="BulkDeletionMessages"/> と共通化してある。
/// </summary>
internal sealed class DialogServiceBulkDeletionDialogs : IBulkDeletionDialogs
{
    private readonly IDialogService _dialogs;

    public DialogServiceBulkDeletionDialogs(IDialogService dialogs) => _dialogs = dialogs;

    public bool Confirm(string message) => _dialogs.Confirm(message, "確認");

    public void ShowResults(IReadOnlyList<DeletionItemResult> results)
    {
        var message = BulkDeletionMessages.Result(results);
        // One failed item is enough to switch to the warning dialog; an empty result list has no
        // failures and so shows as info.
        var hasFailure = results.Any(item => item.Result.IsFailure);
        if (hasFailure)
        {
            _dialogs.ShowWarning(message, "削除結果");
        }
        else
        {
            _dialogs.ShowInfo(message, "削除結果");
        }
    }
}
