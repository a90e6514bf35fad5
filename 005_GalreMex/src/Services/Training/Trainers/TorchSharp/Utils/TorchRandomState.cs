/*
 * Keeps a process-wide record of the last explicit seed and seeds TorchSharp's CPU generator, plus
 * the CUDA one when CUDA is available. SetSeed records and applies a fixed seed. RandomizeSeed
 * clears the record and applies a seed mixed from the tick count and a new GUID hash. ClearSeed
 * only clears the record. The lock guards only the recorded value, not the torch seeding calls.
 */
using Serilog;
using TorchSharp;

namespace GalreMex.Services.Training.Trainers.TorchSharp.Utils;

/// <summary>
/// TorchSharpのランダムシード管理クラス
/// </summary>
/// <remarks>
/// グローバルシードを一元管理し、モデル訓練時の再現性を確保する。
/// </remarks>
public static class TorchRandomState
{
    private static readonly object _lock = new();
    /// <summary>
    /// Null means no fixed seed is recorded: before any SetSeed, or after ClearSeed or
    /// RandomizeSeed.
    /// </summary>
    private static int? _currentSeed;

    /// <summary>
    /// グローバルランダムシードを設定
    /// </summary>
    /// <param name="seed">シード値</param>
    /// <remarks>
    /// CPU/GPU両方のランダム性を固定し、再現可能な訓練を実現する。
    /// </remarks>
    public static void SetSeed(int seed)
    {
        lock (_lock)
        {
            _currentSeed = seed;
        }

        // Seeds the CPU generator every time; the CUDA generator below is seeded only when a
        // device is reported.
        torch.manual_seed(seed);

        if (torch.cuda.is_available())
        {
            torch.cuda.manual_seed(seed);
        }

        Log.Debug("[TorchRandomState] シード設定完了 - Seed: {Seed}, CUDA利用可能: {CudaAvailable}",
            seed, torch.cuda.is_available());
    }

    /// <summary>
    /// 現在のシードを取得
    /// </summary>
    /// <returns>現在のシード値（未設定の場合はnull）</returns>
    public static int? GetCurrentSeed()
    {
        lock (_lock)
        {
            return _currentSeed;
        }
    }

    /// <summary>
    /// シードをクリア
    /// </summary>
    /// <remarks>
    /// シードをクリアすると、次回の訓練では非決定的な結果が得られる。
    /// </remarks>
    public static void ClearSeed()
    {
        lock (_lock)
        {
            // Only the recorded value changes; the TorchSharp generators keep the state from their
            // last seeding.
            _currentSeed = null;
        }
    }

    /// <summary>
    /// ランダムシードを生成して設定（非決定的な訓練用）
    /// </summary>
    /// <remarks>
    /// 現在時刻とGUIDを使用してランダムなシードを生成する。
    /// 再現性が必要な場合は使用しないこと。
    /// </remarks>
    public static void RandomizeSeed()
    {
        lock (_lock)
        {
            _currentSeed = null;
        }

        // TorchSharpは自動的にランダムなシードを使用するが、
        // 明示的に時刻ベースのシードを設定することで一層のランダム性を確保
        var randomSeed = Environment.TickCount ^ Guid.NewGuid().GetHashCode();
        // XOR mixes the tick count with the GUID hash, so two calls within the same tick still
        // differ. The result can be any int, including a negative one.
        torch.manual_seed(randomSeed);

        if (torch.cuda.is_available())
        {
            torch.cuda.manual_seed(randomSeed);
        }

        Log.Debug("[TorchRandomState] ランダムシード設定完了 - 非決定的学習モード, CUDA利用可能: {CudaAvailable}",
            torch.cuda.is_available());
    }
}
