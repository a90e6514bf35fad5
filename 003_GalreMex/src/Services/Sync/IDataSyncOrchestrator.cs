/*
 * Declares what the data sync screen binds to: display strings and flags whose changes come
 * through INotifyPropertyChanged, the per-data-spec metadata list, and a completion event. It also
 * pairs the sync and temporary-record cleanup operations with Can checks.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Sync;

/// <summary>
/// データ同期画面の操作（同期・再セットアップ・一時レコード削除・同期状況確認）と、その表示状態。
/// </summary>
public interface IDataSyncOrchestrator : INotifyPropertyChanged
{
    string StatusMessage { get; }
    string SyncLog { get; }
    bool IsSyncing { get; }
    bool IsSetupIncomplete { get; }
    string SyncButtonText { get; }
    ObservableCollection<DataSpecMetadataDto> DataSpecMetadataList { get; }
    string LastSyncTimeDisplay { get; }
    string DataCountDisplay { get; }

    /// <summary>データ同期が完了したとき（一覧の再読み込み用）。</summary>
    event Action? SyncCompleted;

    void SetUserInteraction(IUserInteraction userInteraction);
    /// <summary>状態に応じて初回セットアップ・セットアップ継続・差分同期のいずれかを行う。</summary>
    Task SyncDataAsync();
    bool CanSyncData();
    Task SetupMaintenanceAsync();
    Task CleanupTemporaryRecordsAsync();
    bool CanCleanupTemporaryRecords();
    Task CheckSyncStatusAsync();
}
