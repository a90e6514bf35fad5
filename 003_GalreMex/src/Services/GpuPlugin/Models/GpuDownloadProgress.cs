namespace GalreMex.Services.GpuPlugin.Models;

/// <summary>ダウンロード進捗の 1 通知。TotalBytes が null なら不確定進捗 (総数不明) を示す。</summary>
public readonly record struct GpuDownloadProgress(GpuDownloadPhase Phase, long DownloadedBytes, long? TotalBytes);
