/*
 * Defines a CPU and memory sampling feed that Start and Stop control and ResourceUpdated delivers.
 */
using GalreMex.Services.Training.Monitoring.Models;

namespace GalreMex.Services.Training.Monitoring;

/// <summary>
/// 学習中のCPU・メモリ使用状況を一定間隔で通知する
/// </summary>
public interface IResourceMonitorService : IDisposable
{
    /// <summary>使用状況の更新（タイマースレッドから呼ばれる）</summary>
    event EventHandler<ResourceUsageInfo>? ResourceUpdated;

    void Start();

    void Stop();
}
