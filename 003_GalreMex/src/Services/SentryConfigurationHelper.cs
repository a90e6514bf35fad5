/*
 * Attaches app-level settings and training diagnostics to Sentry error reports. The first two
 * methods pass this app's fixed release prefix and folder name to the shared Nordatra helper. The
 * rest tag or untag values on the current Sentry scope, so events captured afterwards carry them.
 * The three setters and ClearTrainingContext cover the same eleven "training.*" tags, so calling
 * Clear after a run removes every tag the setters may have added.
 */
using System.Windows;

namespace GalreMex.Services;

public static class SentryConfigurationHelper
{
    /// <summary>
    /// Passed as the app folder argument to both shared helper calls, so options and scope setup
    /// use the same folder.
    /// </summary>
    private const string AppFolderName = "GalreMex";
    /// <summary>
    /// Passed to the shared helper as the release prefix, alongside the caller's version string.
    /// </summary>
    private const string ReleasePrefix = "ouchiai";
    /// <summary>
    /// Forwards to the shared helper with the two constants added; forceSend defaults to false when
    /// the caller omits it.
    /// </summary>
    public static void ConfigureSentryOptions(Sentry.SentryOptions options, string version, bool isDebug, bool forceSend = false)
    {
        Nordatra.Diagnostics.SentryConfigurationHelper.ConfigureSentryOptions(options, ReleasePrefix, version, AppFolderName, isDebug, forceSend);
    }

    /// <summary>
    /// Returns whatever string the shared helper returns; a null anonymousIdFilePath is passed
    /// through unchanged.
    /// </summary>
    public static string ConfigureSentryScope(string softwareName, string runtimeTag, string? anonymousIdFilePath = null)
    {
        return Nordatra.Diagnostics.SentryConfigurationHelper.ConfigureSentryScope(softwareName, runtimeTag, AppFolderName, anonymousIdFilePath);
    }

    /// <summary>Sentry スコープに学習時メモリ事前警告のタグを付ける。</summary>
    /// <param name="warningStatus">警告種別（none/info/warning/critical）。</param>
    /// <param name="estimatedMb">推定使用量(MB)。不明なら null。</param>
    /// <param name="usagePercent">実効可能容量に対する推定使用率(%)。不明なら null。</param>
    public static void SetMemoryWarningContext(
        string warningStatus,
        double? estimatedMb,
        double? usagePercent)
    {
        // Tags stay on the scope until unset, so a null argument explicitly removes the previous
        // value rather than leaving a stale figure from an earlier run.
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("training.memory_warning", warningStatus);
            if (estimatedMb.HasValue)
            {
                // The cast truncates toward zero, so an estimate of 1536.8 MB is tagged as "1536".
                scope.SetTag("training.memory_estimated_mb", ((int)estimatedMb.Value).ToString());
            }
            else
            {
                scope.UnsetTag("training.memory_estimated_mb");
            }

            if (usagePercent.HasValue)
            {
                // Truncated the same way: 87.9 percent becomes "87".
                scope.SetTag("training.memory_usage_percent", ((int)usagePercent.Value).ToString());
            }
            else
            {
                scope.UnsetTag("training.memory_usage_percent");
            }
        });
    }

    /// <summary>Sentry スコープに学習コンテキスト（Trainer種別・モデル種別・設定名・並列数）のタグを付ける。</summary>
    /// <param name="trainerDisplayName">Trainer の表示名（例: LightGBM）。</param>
    /// <param name="taskType">モデル種別（BinaryClassification 等）。</param>
    /// <param name="modelConfigName">モデル設定名。</param>
    /// <param name="parallelism">並列数。</param>
    public static void SetTrainingContext(
        string trainerDisplayName,
        string taskType,
        string modelConfigName,
        int parallelism)
    {
        // All four tags are overwritten on every call; parallelism is stored as its decimal
        // string, for example 4 becomes "4".
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("training.trainer", trainerDisplayName);
            scope.SetTag("training.task_type", taskType);
            scope.SetTag("training.config_name", modelConfigName);
            scope.SetTag("training.parallelism", parallelism.ToString());
        });
    }

    /// <summary>Sentry スコープに学習データ規模のタグを付ける。</summary>
    /// <param name="totalRecordCount">特徴量データセットの総サンプル数。</param>
    /// <param name="trainRowCount">学習に渡せた行数。</param>
    /// <param name="originalColumnCount">特徴量作成直後の列数。</param>
    /// <param name="expandedColumnCount">カテゴリ列展開後の学習用列数。</param>
    public static void SetTrainingDataContext(
        int totalRecordCount,
        int trainRowCount,
        int originalColumnCount,
        int expandedColumnCount)
    {
        // Counts are stored as plain decimal strings, so a tag value of "12000" means 12000 rows.
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.SetTag("training.total_records", totalRecordCount.ToString());
            scope.SetTag("training.train_rows", trainRowCount.ToString());
            scope.SetTag("training.original_columns", originalColumnCount.ToString());
            scope.SetTag("training.expanded_columns", expandedColumnCount.ToString());
        });
    }

    /// <summary>Sentry スコープから学習コンテキスト（Trainer種別・モデル種別・設定名・並列数・データ規模・事前警告）のタグを消す。</summary>
    public static void ClearTrainingContext()
    {
        // Removes the four context tags, the four data-size tags and the three memory tags set by
        // the methods above.
        Sentry.SentrySdk.ConfigureScope(scope =>
        {
            scope.UnsetTag("training.trainer");
            scope.UnsetTag("training.task_type");
            scope.UnsetTag("training.config_name");
            scope.UnsetTag("training.parallelism");
            scope.UnsetTag("training.total_records");
            scope.UnsetTag("training.train_rows");
            scope.UnsetTag("training.original_columns");
            scope.UnsetTag("training.expanded_columns");
            scope.UnsetTag("training.memory_warning");
            scope.UnsetTag("training.memory_estimated_mb");
            scope.UnsetTag("training.memory_usage_percent");
        });
    }}
