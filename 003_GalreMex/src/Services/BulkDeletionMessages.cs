/*
 * Builds the Japanese confirmation and result texts for bulk deletion, listing each item name on
 * its own bullet line.
 */
using System.Collections.Generic;
using System.Linq;
using GalreMex.Infrastructure;

namespace GalreMex.Services;

/// <summary>
/// 一括削除の確認・結果表示に使うユーザー向けメッセージを組み立てるヘルパーです。
/// </summary>
internal static class BulkDeletionMessages
{
    /// <summary>確認ダイアログに渡す削除対象一覧の文字列とメッセージを組み立てます。</summary>
    public static string Confirmation(
        string itemType,
        IReadOnlyList<string> names,
        string? warning = null)
    {
        var list = string.Join("\n", names.Select(x => "・" + x));
        // The count comes from names.Count; warning is inserted with no separator before the fixed
        // closing sentence, and a null warning adds nothing.
        return $"次の{names.Count}件の{itemType}を削除しますか？\n\n{list}\n\n{warning}削除したデータは元に戻せません。";
    }

    /// <summary>一括削除結果を表示メッセージにまとめる。</summary>
    public static string Result(IReadOnlyList<DeletionItemResult> results)
    {
        var succeeded = results.Where(x => x.Result.IsSuccess).ToArray();
        // Success and failure are split by the separate IsSuccess and IsFailure flags.
        var failed = results.Where(x => x.Result.IsFailure).ToArray();

        var message = $"削除済み: {succeeded.Length}件";
        if (succeeded.Length > 0)
        {
            message += "\n" + string.Join("\n", succeeded.Select(x => "・" + x.Name));
        }

        // The failure block, with each error message indented under its name, appears only when
        // something failed.
        if (failed.Length > 0)
        {
            message += $"\n\n削除できなかった項目: {failed.Length}件\n"
                + string.Join("\n", failed.Select(x => "・" + x.Name + "\n  " + x.Result.ErrorMessage))
                + "\n\n削除済みのデータは元に戻りません。削除できなかった項目は、原因を解消してからもう一度選択して削除してください。";
        }

        return message;
    }
}
