/*
 * Sends one training_env event through the shared telemetry client, with a payload built by
 * TrainingEnvironmentPayload.Create from a TrainingEnvironmentContext.
 */
namespace GalreMex.Services.Telemetry;

/// <summary>
/// 学習の開始時に、実行環境から組み立てたペイロードで <c>training_env</c> を送信する
/// best-effort 送信器。
/// <para>
/// 送信失敗・キャンセルは学習を止めない。呼び出しは学習 1 回につき 1 回を想定する。
/// </para>
/// </summary>
public sealed class TrainingEnvironmentTelemetryReporter : ITrainingEnvironmentTelemetryReporter
{
    private readonly ITelemetryClient _telemetry;

    /// <summary>学習環境の送信器を生成する (DI 用)。</summary>
    public TrainingEnvironmentTelemetryReporter(ITelemetryClient telemetry)
    {
        _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
    }

    /// <inheritdoc />
    public async Task ReportAsync(TrainingEnvironmentContext context, CancellationToken ct = default)
    {
        // A null context throws before the try block, so it is the one error that reaches the
        // caller.
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // ペイロード構築と送信の例外はすべて握りつぶし、学習を止めない。
        try
        {
            IReadOnlyDictionary<string, object> payload = TrainingEnvironmentPayload.Create(
                context.CpuCoreCount,
                context.TotalPhysicalMemoryBytes,
                context.PerTrialMemoryMb,
                context.EffectiveParallelism,
                context.TrainerId,
                context.IsTorchSharpBased);

            // The client returns false on its own failures and that result is ignored, so only
            // exceptions reach the warning log below.
            await _telemetry.SendAsync("training_env", payload, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 呼び出し元のキャンセルによる送信中止はエラーとして扱わない
        }
        catch (Exception ex)
        {
            // An OperationCanceledException raised while the caller's token is not cancelled is
            // not matched by the filter above and is logged here as a warning.
            Serilog.Log.Warning(ex, "[Telemetry] 学習環境の送信に失敗しました (best-effort)");
        }
    }
}
