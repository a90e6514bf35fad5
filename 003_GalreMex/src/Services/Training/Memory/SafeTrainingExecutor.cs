/*
 * Wraps a single ML.NET Fit call so that an OutOfMemoryException triggers one retry after a
 * forced, compacting full garbage collection. A second failure is logged and rethrown as
 * InvalidOperationException carrying the user-facing reduction advice, with the original exception
 * as inner. Exceptions other than OutOfMemoryException pass through untouched.
 */
using Microsoft.ML;
using Serilog;

namespace GalreMex.Services.Training.Memory;

/// <summary>
/// 学習実行時の OutOfMemoryException 保護ヘルパー。
///
/// ML.NET の学習 (Fit) は内部で大きな配列を確保するため、OutOfMemoryException を起こしやすい。
///
/// このヘルパーは 1 回のリトライ (GC + LOH Compaction) + フレンドリーメッセージ変換を担当する。
/// </summary>
public static class SafeTrainingExecutor
{
    /// <summary>ユーザー向けメッセージ</summary>
    public const string OutOfMemoryUserMessage =
        "メモリ不足のため学習を完了できません。\n" +
        "以下の方法でメモリ使用量を削減してください:\n" +
        "・並列度を1に下げる\n" +
        "・高カーディナリティカラムをOneHotHashに変更する\n" +
        "・MaxCategoriesを設定してOneHotの展開カラム数を制限する\n" +
        "・データセットのレコード数を減らす\n" +
        "・FastTree 等ツリー系トレーナーで多次元データを扱う場合は他のトレーナー (LightGBM 等) を検討する";

    /// <summary>
    /// Fit を実行し、OutOfMemoryException 発生時は 1 回リトライする。
    /// リトライも失敗した場合は分かりやすいメッセージで InvalidOperationException をスローする。
    /// </summary>
    public static ITransformer FitSafely(
        IEstimator<ITransformer> trainer,
        IDataView trainData,
        string trainerName)
    {
        try
        {
            return trainer.Fit(trainData);
        }
        catch (OutOfMemoryException)
        {
            Log.Warning(
                "[SafeTrainingExecutor] {Trainer} の Fit() で OutOfMemoryException 発生 - GC 実行後にリトライ",
                trainerName);

            // LOH Compaction + 完全GC で再試行
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            // CompactOnce applies to the next blocking full collection and then resets, so it is
            // set again on every retry path.
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            // Waiting for finalizers between the two collections lets objects they release be
            // reclaimed by the second pass.
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);

            try
            {
                // Only one retry is made, with the same trainer and data.
                return trainer.Fit(trainData);
            }
            catch (OutOfMemoryException ex2)
            {
                Log.Error(ex2,
                    "[SafeTrainingExecutor] {Trainer} の Fit() でリトライ後も OutOfMemoryException 発生",
                    trainerName);
                // The inner exception keeps the original out-of-memory details for logs while
                // callers get the readable message.
                throw new InvalidOperationException(OutOfMemoryUserMessage, ex2);
            }
        }
    }
}
