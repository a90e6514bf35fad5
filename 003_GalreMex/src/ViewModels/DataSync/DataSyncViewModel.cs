/*
 * Thin ViewModel over a DataSyncOrchestrator: every bound property reads straight from the
 * service, each command delegates to a service method, and SyncCompleted is forwarded to the
 * service's own event. The service's PropertyChanged notifications are re-raised under the same
 * property name, so bindings update only because these properties share the service's names. A
 * change to IsSyncing also makes the guarded commands re-query their CanExecute.
 * SetUserInteraction passes UI hooks to the service after construction, and Dispose detaches the
 * relay.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using JvLinkWrapper.Models;

using GalreMex.Services;
using GalreMex.Services.Sync;

namespace GalreMex.ViewModels.DataSync;

/// <summary>
/// Wpf.Ui 化版のデータ同期 ViewModel。
/// 実ロジックは <see cref="DataSyncOrchestrator"/> に集約し、MainViewModel.Sync.cs の
/// 旧実装(MessageBox.ask 等)に依存しない。UI 操作(一覧画面へ遷移)は <see cref="SyncCompleted"/> で通知する。
/// </summary>
public sealed partial class DataSyncViewModel : ObservableObject, IDisposable {
    private readonly DataSyncOrchestrator _service;
    private bool _disposed;

    public DataSyncViewModel(DataSyncOrchestrator service) {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // This subscription keeps this instance reachable from the service until Dispose removes
        // it.
        _service.PropertyChanged += OnServicePropertyChanged;
    }

    private void OnServicePropertyChanged(object? sender, PropertyChangedEventArgs e) {
        OnPropertyChanged(e.PropertyName);
        // The toolkit commands do not re-query CanExecute by themselves, so without these calls
        // the buttons would keep the enabled state they had before the sync state changed.
        if (e.PropertyName == nameof(IsSyncing)) {
            SyncDataCommand.NotifyCanExecuteChanged();
            SetupMaintenanceCommand.NotifyCanExecuteChanged();
            CleanupTemporaryRecordsCommand.NotifyCanExecuteChanged();
        }
    }

    public string StatusMessage => _service.StatusMessage;
    public string SyncLog => _service.SyncLog;
    public bool IsSyncing => _service.IsSyncing;
    public bool IsSetupIncomplete => _service.IsSetupIncomplete;
    public string SyncButtonText => _service.SyncButtonText;
    public ObservableCollection<DataSpecMetadataDto> DataSpecMetadataList => _service.DataSpecMetadataList;
    public string LastSyncTimeDisplay => _service.LastSyncTimeDisplay;
    public string DataCountDisplay => _service.DataCountDisplay;

    private bool CanSyncData() => _service.CanSyncData();

    [RelayCommand(CanExecute = nameof(CanSyncData))]
    private Task SyncDataAsync() => _service.SyncDataAsync();

    /// <summary>
    /// Setup maintenance uses the same guard as sync, so both are enabled or disabled together.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSyncData))]
    private Task SetupMaintenanceAsync() => _service.SetupMaintenanceAsync();

    private bool CanCleanupTemporaryRecords() => _service.CanCleanupTemporaryRecords();

    [RelayCommand(CanExecute = nameof(CanCleanupTemporaryRecords))]
    private Task CleanupTemporaryRecordsAsync() => _service.CleanupTemporaryRecordsAsync();

    /// <summary>
    /// Not gated by IsSyncing, so a status check stays available while a sync runs.
    /// </summary>
    [RelayCommand]
    private Task CheckSyncStatusAsync() => _service.CheckSyncStatusAsync();

    /// <summary>
    /// DI 解決後に確認ダイアログなどの UI 操作を差し込む。
    /// コンストラクタ引数を増やさずに UI 注入するための専用メソッド。
    /// </summary>
    public void SetUserInteraction(IUserInteraction userInteraction) => _service.SetUserInteraction(userInteraction);

    /// <summary>
    /// Handlers are attached to the service's event directly, so the service holds them and Dispose
    /// does not detach them.
    /// </summary>
    public event Action? SyncCompleted {
        add => _service.SyncCompleted += value;
        remove => _service.SyncCompleted -= value;
    }

    public void Dispose() {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _service.PropertyChanged -= OnServicePropertyChanged;
        _disposed = true;
    }
}
