namespace GalreMex.Services.Training.Trainers;

/// <summary>
/// <see cref="IDeviceSelectionService.Resolve"/> の戻り値
/// </summary>
public sealed record DeviceSelectionResult
{
    /// <summary>
    /// 実際に使用するデバイス
    /// </summary>
    public required ResolvedDevice Device { get; init; }

    /// <summary>
    /// 解決理由 (UI / ログ用)
    /// </summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>
    /// 指定デバイスで学習続行可能か
    /// </summary>
    public required bool CanProceed { get; init; }

    /// <summary>
    /// 利用者が要求したモード (UI 警告で利用)
    /// </summary>
    public required DeviceMode RequestedMode { get; init; }

    /// <summary>
    /// GPU 強制でフォールバックした場合の具体的な対応案内 (UI 警告用、必要な時のみ)
    /// </summary>
    public string Guidance { get; init; } = string.Empty;
}
