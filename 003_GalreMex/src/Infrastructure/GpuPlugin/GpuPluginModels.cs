namespace GalreMex.Infrastructure.GpuPlugin;

/// <summary>
/// アプリ同梱 libtorch の利用可否を判定した結果。
/// </summary>
public enum LibtorchRuntimeAvailability
{
    /// <summary>適切な backend がインストールされ、即時に利用できる</summary>
    Available,
    /// <summary>ランタイム本体またはCUDAが未インストール</summary>
    NotInstalled,
    /// <summary>インストール済みだが、アプリが要求するバージョンと不一致</summary>
    VersionMismatch,
    /// <summary>状態は正しいがプロセス内ロードされた古いネイティブに依存しており、再起動が必要</summary>
    RestartRequired
}

/// <summary>
/// ランタイムの種別。解決するインストール先を切り替えるために使用する。
/// </summary>
public enum RuntimeKind
{
    /// <summary>CPU版libtorch</summary>
    Cpu,
    /// <summary>CUDA版libtorch</summary>
    Cuda
}

/// <summary>
/// アンインストールの結果
/// </summary>
public enum UninstallOutcome
{
    /// <summary>削除を完了した</summary>
    Removed,
    /// <summary>アプリが保持している古いネイティブモジュールがあり、再起動後の削除が必要</summary>
    PendingRestart
}
