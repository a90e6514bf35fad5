/*
 * Shows bulk-deletion confirmations and results in the app's own BulkDeletionDialog window,
 * attaching an owner window to each dialog before showing it modally.
 */
using System.Collections.Generic;
using Nordatra.WpfFoundation.Services;
using GalreMex.Infrastructure;
using GalreMex.Views.Shared;

namespace GalreMex.Services;

/// <summary>
/// 一括削除の確認・結果ダイアログ <see cref="BulkDeletionDialog"/> を表示する実装。
/// ダイアログは自作のモーダルウィンドウで、オーナーは
/// <see cref="OwnerWindowResolver"/> で解決する。
/// </summary>
public sealed class BulkDeletionDialogs : IBulkDeletionDialogs
{
    public bool Confirm(string message)
    {
        var dialog = new BulkDeletionDialog("確認", message, confirmation: true);
        OwnerWindowResolver.SetOwner(dialog);
        // ShowDialog returns a nullable bool, so closing the window any way other than accepting
        // (false or null) counts as a refusal.
        return dialog.ShowDialog() == true;
    }

    public void ShowResults(IReadOnlyList<DeletionItemResult> results)
    {
        var dialog = new BulkDeletionDialog("削除結果", BulkDeletionMessages.Result(results), confirmation: false);
        OwnerWindowResolver.SetOwner(dialog);
        dialog.ShowDialog();
    }
}
