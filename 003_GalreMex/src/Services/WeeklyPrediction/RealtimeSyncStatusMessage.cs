/*
 * Turns a realtime sync result or exception into status-bar text. BuildCompletionStatus checks, in
 * order, a blocking error code, then maintenance, then reports the counts with a note if anything
 * failed. IsAbortedWithoutUpdate lets callers avoid calling a blocked run with no data updated a
 * completion. BuildFailureStatus reports cancellation apart from other exceptions.
 */
namespace GalreMex.Services.WeeklyPrediction;

/// <summary>
/// リアルタイム更新の完了・失敗状態バーに表示する文言を組み立てます。
/// </summary>
/// <remarks>
/// 更新不成立が単に「失敗」では、JRA-VAN の阻害理由（メンテナンスやサーバーエラー）が
/// 利用者に伝わりません。文言の判定を画面から切り離し、単体テストを可能にしています。
/// </remarks>
public static class RealtimeSyncStatusMessage
{
    /// <summary>
    /// 完了結果から、状態バーに表示する文言を組み立てます。
    /// </summary>
    /// <param name="result">リアルタイム更新の完了結果です。</param>
    /// <returns>表示する状態文言です。</returns>
    /// <remarks>
    /// 阻害エラーコードがある場合は、JVLink の障害文言を優先して伝えます。
    /// メンテナンスで更新していない場合は、理由を伝えます。
    /// それ以外は取得件数を伝え、取得できなかったデータがあれば注記を添えます。
    /// </remarks>
    public static string BuildCompletionStatus(RealtimeSyncResult result)
    {
        // A blocking code takes priority over maintenance; a code without guidance text gets a
        // generic message.
        if (result.BlockingErrorCode is { } errorCode)
        {
            return JvLinkWrapper.Contracts.Utils.JvLinkErrorGuidance.TryGetUserMessage(
                    errorCode, out var guidance)
                ? guidance
                : "JRA-VAN のデータを取得できないため更新できませんでした。";
        }

        if (result.IsMaintenance)
        {
            return "サーバーメンテナンス中のため更新できませんでした。" +
                   "時間をおいて再度お試しください。";
        }

        // For counts of 12 and 36 this gives "更新完了: 馬体重 12件, オッズ 36件".
        var message =
            $"更新完了: 馬体重 {result.HorseWeightSuccessCount}件, オッズ {result.OddsSuccessCount}件";

        return result.HasFailures
            ? message + "（取得できなかったデータがあります。" +
              "時間をおいて再度お試しください）"
            : message;
    }

    /// <summary>
    /// 更新を 1 件も反映できないまま終わった結果かを判定します。
    /// </summary>
    /// <param name="result">リアルタイム更新の完了結果です。</param>
    /// <returns>阻害で更新を反映できず終わった結果なら <c>true</c> です。</returns>
    /// <remarks>
    /// 完了時のログや状態バーを「更新完了」と報告させないために、
    /// 阻害要因の有無とデータ反映の有無で判定します。
    /// </remarks>
    public static bool IsAbortedWithoutUpdate(RealtimeSyncResult result)
    {
        // A blocked or maintenance run that still updated some data returns false, so it is
        // reported as completed.
        return (result.IsMaintenance || result.BlockingErrorCode is not null)
               && !result.AnyDataUpdated;
    }

    /// <summary>
    /// 更新失敗時の状態文言を組み立てます。
    /// </summary>
    /// <param name="exception">失敗の原因です。</param>
    /// <returns>表示する状態文言です。</returns>
    /// <remarks>
    /// キャンセルは失敗と区別して伝え、それ以外は JVLink の障害案内文言を添えて伝えます。
    /// </remarks>
    public static string BuildFailureStatus(System.Exception exception)
    {
        // The type check also matches derived types such as TaskCanceledException.
        if (exception is OperationCanceledException)
        {
            return "更新がキャンセルされました";
        }

        // The failure text comes from the shared guidance and does not include the exception's own
        // message.
        var failureMessage =
            JvLinkWrapper.Contracts.Utils.JvLinkErrorGuidance.GetFailureMessage();
        return $"更新失敗: {failureMessage}";
    }
}
