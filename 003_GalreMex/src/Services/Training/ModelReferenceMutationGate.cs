/*
 * A single-slot, process-wide semaphore that lets one holder at a time check and change model
 * references.
 */
namespace GalreMex.Services.Training;

/// <summary>
/// モデル参照の確認と変更を直列化する、プロセス内で共有する短い同期点。
/// </summary>
internal static class ModelReferenceMutationGate
{
    internal static SemaphoreSlim Instance { get; } = new(1, 1);
}
