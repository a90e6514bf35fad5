/*
 * Confirm returns the user's answer to a message; ShowResults displays a list of
 * DeletionItemResult values.
 */
using System.Collections.Generic;
using GalreMex.Infrastructure;

namespace GalreMex.Services;

/// <summary>
/// 一括削除の確認と結果表示を行うダイアログ。
/// </summary>
public interface IBulkDeletionDialogs
{
    bool Confirm(string message);
    void ShowResults(IReadOnlyList<DeletionItemResult> results);
}
