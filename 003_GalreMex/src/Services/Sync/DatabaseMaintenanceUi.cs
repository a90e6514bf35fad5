/*
 * RunAsync starts the maintenance task and reports elapsed time once at once, then about every
 * second until the task ends. FormatResult turns a compaction result into the completion text.
 */
using System.Diagnostics;
using JvLinkWrapper.Protocol.Messages;

namespace GalreMex.Services.Sync;

/// <summary>
/// 所要時間を見積もれない DB 保守（一時レコード削除・ファイル縮小）を、経過秒を知らせながら待つ UI 補助。
/// </summary>
internal static class DatabaseMaintenanceUi
{
    private static readonly TimeSpan ElapsedInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// 処理を開始し、終わるまで1秒ごとに経過時間を <paramref name="reportElapsed"/> へ渡す
    /// （呼び出し元の同期コンテキストで呼ばれる）。処理の結果をそのまま返す。
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> operation, Action<TimeSpan> reportElapsed)
    {
        var stopwatch = Stopwatch.StartNew();
        var task = operation();
        reportElapsed(TimeSpan.Zero);
        // Each pass races the task against a new one-second delay. The loop ends as soon as the
        // task finishes, so a quick task adds no extra wait.
        while (await Task.WhenAny(task, Task.Delay(ElapsedInterval)) != task)
        {
            reportElapsed(stopwatch.Elapsed);
        }
        // Awaiting the finished task returns its value or rethrows its exception.
        return await task;
    }

    /// <summary>ファイル縮小の結果を完了ダイアログ用の文にする。</summary>
    public static string FormatResult(DatabaseCompactionResult? compaction)
    {
        if (compaction is null)
        {
            return "ファイル縮小: 実行されませんでした";
        }

        if (!compaction.Success)
        {
            return "ファイル縮小: 完了しませんでした（データの削除は完了しています）"
                + (string.IsNullOrEmpty(compaction.ErrorMessage) ? "" : $"\n{compaction.ErrorMessage}");
        }

        const double mb = 1024d * 1024d;
        // Math.Max makes a file that grew show 0 recovered. Example: 104857600 → 52428800 bytes
        // shows 100.0 MB → 50.0 MB (50.0 MB recovered).
        var saved = Math.Max(0, compaction.SizeBeforeBytes - compaction.SizeAfterBytes);
        return $"ファイル縮小: {compaction.SizeBeforeBytes / mb:N1} MB → {compaction.SizeAfterBytes / mb:N1} MB（{saved / mb:N1} MB 回収）";
    }
}
