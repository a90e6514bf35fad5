using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Inference;

/// <summary>
/// TorchSharp（libtorch）学習モデルを実際にロードする前の安全性ゲート。
/// <para>
/// libtorch ランタイムが使えない場合は、TorchSharp ネイティブロードを試みる前に
/// 回復可能な <see cref="LibtorchRuntimeUnavailableException"/> として返し、
/// ネイティブ初期化でのクラッシュを避ける。
/// </para>
/// </summary>
public static class TorchSharpModelRuntimeGate
{
    /// <summary>TorchSharp ネイティブランタイム（libtorch）を使うバックエンド名。</summary>
    public const string TorchSharpBackend = "TorchSharp";

    /// <summary>指定モデルが libtorch ランタイム（TorchSharp ネイティブ）を使うか。</summary>
    public static bool RequiresLibtorch(SavedModelInfo? model)
        => string.Equals(model?.Backend, TorchSharpBackend, StringComparison.Ordinal);

    /// <summary>
    /// TorchSharp モデルを実際にロードしてよいかを判定する。
    /// libtorch で解決できない場合は回復可能な例外を返し、解決可能な場合は <c>null</c> を返す。
    /// TorchSharp モデルではない場合（ML.NET zip 等）も <c>null</c>。
    /// </summary>
    public static LibtorchRuntimeUnavailableException? Check(
        SavedModelInfo? model,
        Func<LibtorchRuntimeAvailability> getAvailability)
    {
        // Models that are not TorchSharp, including null, always pass without any availability
        // check.
        if (RequiresLibtorch(model) is false) return null;

        // Availability is checked again on every call rather than remembered, so a runtime
        // installed later is picked up.
        var availability = getAvailability();
        // Only Available passes; every other state becomes a recoverable exception carrying the
        // state it was given.
        return availability is LibtorchRuntimeAvailability.Available
            ? null
            : new LibtorchRuntimeUnavailableException(availability);
    }

    /// <summary>
    /// TorchSharp モデルをロードしない理由のメッセージ。libtorch が使える場合や
    /// TorchSharp モデルでない場合は <c>string.Empty</c>。
    /// </summary>
    public static string GetBlockReason(
        SavedModelInfo? model,
        Func<LibtorchRuntimeAvailability> getAvailability)
        => Check(model, getAvailability)?.Message ?? string.Empty;
}
