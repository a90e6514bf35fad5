namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// リソース使用状況を追跡するマネージャーのインターフェース
/// </summary>
public interface IResourceMonitorTracker : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// CPU使用率 (0-100)
    /// </summary>
    double CpuUsagePercent { get; }

    /// <summary>
    /// CPU使用率の表示文字列 (例: "45%")
    /// </summary>
    string CpuUsageDisplay { get; }

    /// <summary>
    /// メモリ使用率 (0-100)
    /// </summary>
    double MemoryUsagePercent { get; }

    /// <summary>
    /// メモリ使用量の表示文字列 (例: "6.2GB / 16GB")
    /// </summary>
    string MemoryUsageDisplay { get; }

    /// <summary>
    /// ページング警告の表示文字列
    /// </summary>
    string PagingWarningDisplay { get; }

    /// <summary>
    /// ページング警告を表示するかどうか
    /// </summary>
    bool ShowPagingWarning { get; }

    /// <summary>
    /// リソース使用状況を更新します
    /// </summary>
    /// <param name="info">リソース使用状況</param>
    void UpdateResource(Services.Training.Monitoring.Models.ResourceUsageInfo info);

    /// <summary>
    /// リソース使用状況をリセットします
    /// </summary>
    void Reset();
}
