/*
 * Turns exceptions into user-facing Japanese messages and picks a log level for training failures.
 * InvalidInput and GuidedFailure tag an exception through its Data dictionary so its own message
 * is shown later. Training, File and Download walk the exception and its InnerException chain from
 * outermost inward and return the first matching rule's message, so rule order decides which
 * message wins; Training and Download fall back to File.
 */
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.GpuPlugin;
using Serilog.Events;

namespace GalreMex.Infrastructure;

internal static class UserErrorGuidance
{
    /// <summary>
    /// Plain objects serve as Data keys, so only exceptions tagged through Mark can match; only the
    /// key's presence is checked, never the stored value.
    /// </summary>
    private static readonly object InputGuidanceKey = new();
    private static readonly object FailureGuidanceKey = new();

    public static ArgumentException InvalidInput(string message)
        => Mark(new ArgumentException(message), InputGuidanceKey);

    public static InvalidOperationException GuidedFailure(string message)
        => Mark(new InvalidOperationException(message), FailureGuidanceKey);

    /// <summary>
    /// Warning only when the first matching cause was tagged as invalid input; any other guidance,
    /// or none at all, gives Error.
    /// </summary>
    public static LogEventLevel TrainingFailureLogLevel(Exception error)
    {
        var guidance = TrainingGuidance(error);
        return guidance?.Cause.Data.Contains(InputGuidanceKey) == true
            ? LogEventLevel.Warning
            : LogEventLevel.Error;
    }

    public static string Training(Exception error, string? fallback = null)
    {
        var guidance = TrainingGuidance(error);
        if (guidance != null)
        {
            return guidance.Value.Message;
        }

        return File(
            error,
            fallback ?? "学習を完了できませんでした。学習データと設定を確認してください。解決しない場合はログを添えてサポートへお問い合わせください。");
    }

    private static (Exception Cause, string Message)? TrainingGuidance(Exception error)
    {
        foreach (var cause in Causes(error))
        {
            if (cause.Data.Contains(InputGuidanceKey) || cause.Data.Contains(FailureGuidanceKey))
            {
                return (cause, cause.Message);
            }

            if (cause is LibtorchRuntimeUnavailableException)
            {
                return (cause, cause.Message);
            }

            // Matched by message text, ignoring case, for any exception type; a cause that is also
            // an OutOfMemoryException gets this GPU message because this rule is tested first.
            if (cause.Message.Contains("CUDA out of memory", StringComparison.OrdinalIgnoreCase))
            {
                return (cause, "GPUのメモリが不足しています。バッチサイズを下げるか、CPUで学習してください。");
            }

            if (cause is OutOfMemoryException)
            {
                return (
                    cause,
                    "メモリ不足のため学習を完了できません。\n以下の方法でメモリ使用量を削減してください:\n・並列度を1に下げる\n・高カーディナリティカラムをOneHotHashに変更する\n・MaxCategoriesを設定してOneHotの展開カラム数を制限する\n・データセットのレコード数を減らす\n・FastTree 等ツリー系トレーナーで多次元データを扱う場合は他のトレーナー (LightGBM 等) を検討する");
            }
        }

        return null;
    }

    public static string File(Exception error, string fallback = "ファイルを読み込めませんでした。ファイルと設定を確認してください。")
    {
        foreach (var cause in Causes(error))
        {
            // Within each cause the rules run in this order before the walk moves one level
            // inward, so memory exhaustion outranks every other rule at the same level.
            if (cause is OutOfMemoryException)
            {
                return "メモリが不足しています。ほかのアプリを終了してから再度お試しください。CSVの場合は、行数を減らすかファイルを分割してください。";
            }

            if (cause is CsvSourceChangedException)
            {
                return cause.Message;
            }

            var importedFeatureMessage = ImportedFeatureImportErrors.GetUserMessage(cause);
            if (importedFeatureMessage != null)
            {
                return importedFeatureMessage;
            }

            if (cause is FileNotFoundException or DirectoryNotFoundException)
            {
                return "ファイルが見つかりません。保存場所を確認し、選び直してください。";
            }

            if (cause is UnauthorizedAccessException)
            {
                return "ファイルにアクセスできません。保存場所のアクセス権を確認してください。";
            }

            if (cause is InvalidDataException or EndOfStreamException or Newtonsoft.Json.JsonException)
            {
                return "データが破損しているか、対応していない形式です。ファイルを作り直すか、別のファイルを選んでください。";
            }

            if (cause is IOException ioException)
            {
                // Only the low 16 bits of HResult are compared; e.g. 0x80070020 masks to 32 and
                // gives the file-in-use message, while other IOException codes fall through to the
                // next cause.
                var code = ioException.HResult & 0xFFFF;
                if (code is 32 or 33)
                {
                    return "ファイルがほかのアプリで開かれています。そのアプリでファイルを閉じてから、再度読み込んでください。";
                }
            }
        }

        return fallback;
    }

    public static string Download(Exception error)
    {
        foreach (var cause in Causes(error))
        {
            var gpuPluginMessage = GpuPluginDownloadErrors.GetUserMessage(cause);
            if (gpuPluginMessage != null)
            {
                return gpuPluginMessage;
            }
        }

        // Unlike the GPU plugin check above, these type tests look only at the outermost
        // exception, not its inner causes.
        if (error is OperationCanceledException or TimeoutException)
        {
            return "ダウンロードの応答に時間がかかっています。通信環境を確認して、再度お試しください。";
        }

        if (error is InvalidDataException or EndOfStreamException)
        {
            return "ダウンロードしたファイルを正常に読み込めませんでした。再度ダウンロードしてください。解決しない場合はサポートへお問い合わせください。";
        }

        if (error is InvalidOperationException)
        {
            return "ダウンロードに失敗しました。通信環境を確認して、再度お試しください。解決しない場合はサポートへお問い合わせください。";
        }

        // Anything else goes through File's chain walk with a download-specific fallback.
        return File(error, "ダウンロードに失敗しました。通信環境を確認して、再度お試しください。解決しない場合はサポートへお問い合わせください。");
    }

    private static T Mark<T>(T error, object key) where T : Exception
    {
        error.Data[key] = true;
        return error;
    }

    private static IEnumerable<Exception> Causes(Exception error)
    {
        // Stops when InnerException is null; an AggregateException contributes only its first
        // inner exception through this property.
        for (var cause = error; cause != null; cause = cause.InnerException!)
        {
            yield return cause;
        }
    }
}
