/*
 * Implements dynamic loss scaling for FP16 mixed-precision training, plus helpers that choose and
 * describe a precision mode. ManualGradScaler expects this order each step: ScaleLoss before
 * backward, UnscaleGradients after it, then Step or ZeroGradientsIfInfinity, then Update. The
 * inf/nan flag set while unscaling is what the later three calls read. MixedPrecisionConfig checks
 * CUDA for BFloat16 support and maps each mode to its dtype, its display name and whether it needs
 * loss scaling.
 */
using GalreMex.Services.Training.Models;
using Serilog;
using TorchSharp;
using static TorchSharp.torch;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// Tensor Core学習用のGradScaler。<br />
/// FP16混合精度学習での勾配アンダーフロー/オーバーフローを防ぐための損失スケーラー。<br />
/// PyTorchの GradScaler に相当する機能を TorchSharp で実装。
/// </summary>
public class ManualGradScaler : IDisposable
{
    /// <summary>
    /// The current loss multiplier, which Update keeps between 1 and 65536 * 1024.
    /// </summary>
    private float _scale;
    private readonly float _growthFactor;
    private readonly float _backoffFactor;
    private readonly int _growthInterval;
    /// <summary>
    /// Counts clean Update calls since the last change of scale.
    /// </summary>
    private int _growthTracker;
    /// <summary>
    /// Set only by UnscaleGradients and kept until its next call, so Step, Update and
    /// ZeroGradientsIfInfinity all see the result of the latest unscale.
    /// </summary>
    private bool _foundInf;

    /// <summary>
    /// 現在のスケール値
    /// </summary>
    public float Scale => _scale;

    /// <summary>
    /// 前回のStepでinf/nanが検出されたかどうか
    /// </summary>
    public bool FoundInfinity => _foundInf;

    /// <summary>
    /// ManualGradScalerのコンストラクタ
    /// </summary>
    /// <param name="initScale">初期スケール値（デフォルト: 65536.0）</param>
    /// <param name="growthFactor">成長因子（デフォルト: 2.0）</param>
    /// <param name="backoffFactor">バックオフ因子（デフォルト: 0.5）</param>
    /// <param name="growthInterval">成長間隔（デフォルト: 2000）</param>
    public ManualGradScaler(float initScale = 65536.0f, float growthFactor = 2.0f, float backoffFactor = 0.5f, int growthInterval = 2000)
    {
        // These checks make sure growth always raises the scale and backoff always lowers it.
        if (initScale <= 0.0f)
        {
            throw new ArgumentException("initScale must be positive", nameof(initScale));
        }
        if (growthFactor <= 1.0f)
        {
            throw new ArgumentException("growthFactor must be greater than 1", nameof(growthFactor));
        }
        if (backoffFactor <= 0.0f || backoffFactor >= 1.0f)
        {
            throw new ArgumentException("backoffFactor must be between 0 and 1", nameof(backoffFactor));
        }
        if (growthInterval <= 0)
        {
            throw new ArgumentException("growthInterval must be positive", nameof(growthInterval));
        }

        _scale = initScale;
        _growthFactor = growthFactor;
        _backoffFactor = backoffFactor;
        _growthInterval = growthInterval;
        _growthTracker = 0;
        _foundInf = false;
    }

    /// <summary>
    /// スケール後の損失を計算する
    /// </summary>
    /// <param name="loss">スケール前の損失</param>
    /// <returns>スケール後の損失</returns>
    public Tensor ScaleLoss(Tensor loss) => loss * _scale;

    /// <summary>
    /// スケールした勾配をアンスケールする
    /// </summary>
    /// <param name="parameters">パラメータ列</param>
    public void UnscaleGradients(IEnumerable<global::TorchSharp.Modules.Parameter> parameters)
    {
        // Cleared first so the flag reflects only the gradients of this step.
        _foundInf = false;

        // Multiplying by the inverse undoes ScaleLoss; at a scale of 65536 each gradient is
        // multiplied by about 1.53e-5.
        var invScale = 1.0f / _scale;

        foreach (var param in parameters)
        {
            // Parameters that got no gradient in this backward pass are skipped.
            if (param.grad is null) continue;

            using (no_grad())
            {
                // In-place and under no_grad, so the rescale is not recorded by autograd.
                param.grad.mul_(invScale);

                // inf/nanチェック
                if (!_foundInf)
                {
                    // Once one bad gradient is found the checks stop, but unscaling continues for
                    // every remaining parameter; item<bool>() copies the result to the host.
                    using var isInf = param.grad.isinf();
                    using var isNan = param.grad.isnan();
                    using var hasInfOrNan = isInf.logical_or(isNan);
                    using var hasIssue = hasInfOrNan.any();

                    if (hasIssue.item<bool>())
                    {
                        _foundInf = true;
                        Log.Debug("[ManualGradScaler] inf/nan detected in gradients, scale={Scale}", _scale);
                    }
                }
            }
        }
    }

    /// <summary>
    /// inf/nanがない場合のみ最適化ステップを実行
    /// </summary>
    /// <param name="optimizer">オプティマイザ</param>
    /// <returns>ステップを実行したかどうか</returns>
    public bool Step(optim.Optimizer optimizer)
    {
        // A skipped step leaves the weights unchanged, and Update must still be called so the
        // scale backs off.
        if (_foundInf)
        {
            Log.Debug("[ManualGradScaler] Skipping optimizer step due to inf/nan");
            return false;
        }

        optimizer.step(null);
        return true;
    }

    /// <summary>
    /// スケールを更新（inf/nan検出時はバックオフ、問題なければ成長）
    /// </summary>
    public void Update()
    {
        // Example with the defaults: an inf at scale 65536 drops it to 32768, and 2000 clean
        // updates in a row double it back. Afterwards the scale is clamped to between 1 and
        // 67108864.
        if (_foundInf)
        {
            _scale *= _backoffFactor;
            _growthTracker = 0;
            Log.Debug("[ManualGradScaler] Scale decreased to {Scale} due to inf/nan", _scale);
        }
        else
        {
            _growthTracker++;
            if (_growthTracker >= _growthInterval)
            {
                _scale *= _growthFactor;
                _growthTracker = 0;
                Log.Debug("[ManualGradScaler] Scale increased to {Scale}", _scale);
            }
        }

        // スケール値の範囲制限（安定性向上）
        _scale = Math.Max(1.0f, Math.Min(_scale, 65536.0f * 1024.0f));
    }

    /// <summary>
    /// 勾配をゼロにする（inf/nan検出時）
    /// </summary>
    /// <param name="parameters">パラメータ列</param>
    public void ZeroGradientsIfInfinity(IEnumerable<global::TorchSharp.Modules.Parameter> parameters)
    {
        // Does nothing after a clean unscale, so it is safe to call on every step.
        if (!_foundInf) return;

        foreach (var param in parameters)
        {
            if (param.grad is not null)
            {
                using (no_grad())
                {
                    param.grad.zero_();
                }
            }
        }
    }

    /// <summary>
    /// Disposable実装
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// Tensor Coreサポートのための混合精度設定ユーティリティ
/// </summary>
public static class MixedPrecisionConfig
{
    /// <summary>
    /// BFloat16がサポートされているかどうかを確認する
    /// </summary>
    /// <returns>BFloat16がサポートされているかどうか</returns>
    public static bool IsBFloat16Supported()
    {
        // Without CUDA it returns false without trying to allocate.
        if (!torch.cuda.is_available()) return false;

        try
        {
            // Support is detected by allocating a one-element BF16 tensor on CUDA; any exception
            // counts as unsupported.
            using var testTensor = torch.zeros(1, dtype: ScalarType.BFloat16, device: torch.CUDA);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug("[MixedPrecisionConfig] BFloat16サポート確認中にエラー: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// 推奨される混合精度モードを取得
    /// </summary>
    /// <param name="useGpu">GPUを使用するかどうか</param>
    /// <returns>推奨される混合精度モード</returns>
    public static MixedPrecisionMode GetRecommendedMode(bool useGpu)
    {
        // CPU use or missing CUDA gives Disabled, and BF16 is chosen ahead of FP16 whenever the
        // probe succeeds.
        if (!useGpu) return MixedPrecisionMode.Disabled;
        if (!torch.cuda.is_available()) return MixedPrecisionMode.Disabled;

        // BF16が利用可能なら推奨（LossScaling不要）
        if (IsBFloat16Supported())
        {
            return MixedPrecisionMode.BFloat16;
        }

        // BF16が無ければFP16（LossScaling必要）
        return MixedPrecisionMode.Float16;
    }

    /// <summary>
    /// 混合精度モードに対応するScalarTypeを取得
    /// </summary>
    /// <param name="mode">混合精度モード</param>
    /// <returns>対応するScalarType</returns>
    public static ScalarType GetScalarType(MixedPrecisionMode mode) => mode switch
    {
        MixedPrecisionMode.Float16 => ScalarType.Float16,
        MixedPrecisionMode.BFloat16 => ScalarType.BFloat16,
        _ => ScalarType.Float32
    };

    /// <summary>
    /// 混合精度モードの表示名を取得
    /// </summary>
    /// <param name="mode">混合精度モード</param>
    /// <returns>表示名</returns>
    public static string GetDisplayName(MixedPrecisionMode mode) => mode switch
    {
        MixedPrecisionMode.Float16 => "FP16",
        MixedPrecisionMode.BFloat16 => "BF16",
        _ => "FP32"
    };

    /// <summary>
    /// Tensor Coreを使用するかどうか
    /// </summary>
    /// <param name="mode">混合精度モード</param>
    /// <returns>Tensor Coreを使用するかどうか</returns>
    public static bool UsesTensorCore(MixedPrecisionMode mode) =>
        mode == MixedPrecisionMode.Float16 || mode == MixedPrecisionMode.BFloat16;

    /// <summary>
    /// 損失スケーリングが必要かどうか（FP16のみ必要、BF16は不要）
    /// </summary>
    /// <param name="mode">混合精度モード</param>
    /// <returns>損失スケーリングが必要かどうか</returns>
    public static bool RequiresLossScaling(MixedPrecisionMode mode) =>
        mode == MixedPrecisionMode.Float16;
}
