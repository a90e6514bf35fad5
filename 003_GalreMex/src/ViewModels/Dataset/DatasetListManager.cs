/*
 * Holds the bindable list of dataset files and the current selection. LoadDatasets rebuilds the
 * list from the .oaidata files in a folder, newest first, and starts a background metadata read
 * for each item. DeleteDatasets removes files that sit directly in that folder, then clears the
 * selection and reloads the list. Setting SelectedDataset raises HasSelectedDataset and
 * SelectionChanged through the generated change hook.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using GalreMex.Infrastructure;
using GalreMex.Services.DatasetGeneration.OaiData;
using Nordatra.Diagnostics;

using Serilog;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセット一覧の管理を担当するクラス
/// 単一責任の原則に従い、一覧管理の責務のみを持つ
/// </summary>
public partial class DatasetListManager : ObservableObject, IDatasetListManager {
    [ObservableProperty]
    private ObservableCollection<DatasetItem> _datasets = new();

    [ObservableProperty]
    private DatasetItem? _selectedDataset;

    /// <summary>選択中のデータセットがあるか（IDatasetListManagerプロパティ公開用）</summary>
    public bool HasSelectedDataset => SelectedDataset != null;

    // 選択変更を通知するイベント
    public event Action? SelectionChanged;

    /// <summary>
    /// 指定フォルダからデータセット一覧を読み込み
    /// </summary>
    public void LoadDatasets(string directory) {
        // Cleared before the existence check, so a missing folder leaves an empty list rather than
        // old entries.
        Datasets.Clear();

        if (!Directory.Exists(directory)) return;

        try {
            var files = Directory.GetFiles(directory, "*.oaidata")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.CreationTime);

            foreach (var fileInfo in files) {
                // Example: 1,572,864 bytes is 1.5 MB and shows as "1.50 MB"; 512,000 bytes is
                // about 0.49 MB, so it shows as "500.0 KB" (number format follows the current
                // culture).
                var sizeMB = fileInfo.Length / (1024.0 * 1024.0);
                var sizeStr = sizeMB >= 1
                    ? $"{sizeMB:N2} MB"
                    : $"{fileInfo.Length / 1024.0:N1} KB";

                var item = new DatasetItem {
                    FileName = fileInfo.Name,
                    FilePath = fileInfo.FullName,
                    FileSize = sizeStr,
                    CreatedAt = fileInfo.CreationTime
                };

                Datasets.Add(item);

                // メタデータを非同期で読み込み（バックグラウンド）
                _ = LoadMetadataAsync(item);
            }
        } catch (Exception ex) {
            Log.Error(ex, "データセット一覧の読み込みに失敗しました: {Directory}", SentryPiiMasker.MaskFilePath( directory));
        }
    }

    /// <summary>
    /// データセットのメタデータを読み込み
    /// </summary>
    private async Task LoadMetadataAsync(DatasetItem item) {
        try {
            var reader = new OaiDataReader();
            // Without ConfigureAwait the continuation resumes on the caller's synchronization
            // context, so ApplyMetadata runs on the context LoadDatasets was called on.
            var metadata = await reader.ReadMetadataAsync(item.FilePath, CancellationToken.None);
            item.ApplyMetadata(metadata);
        } catch (Exception ex) {
            // Unreadable metadata only leaves the item without it, and is logged at Debug level.
            Log.Debug("メタデータの読み込みに失敗しました: {FilePath}, {Error}", item.FilePath, ex.Message);
        }
    }

    /// <summary>
    /// 選択中のデータセットを削除
    /// </summary>
    public bool DeleteSelected(string directory) {
        if (SelectedDataset == null) return false;

        // Indexing [0] holds because one non-null item yields exactly one result.
        var result = DeleteDatasets([SelectedDataset], directory)[0];
        return result.Result.IsSuccess;
    }

    /// <summary>監視対象フォルダ直下の *.oaidata を複数件削除する。</summary>
    public IReadOnlyList<DeletionItemResult> DeleteDatasets(IReadOnlyCollection<DatasetItem> datasets, string directory) {
        ArgumentNullException.ThrowIfNull(datasets);
        // An empty request returns without clearing the selection or reloading the list.
        if (datasets.Count == 0) return [];

        var results = new List<DeletionItemResult>();
        // Items with the same path, compared case-insensitively, are deleted once, keeping the
        // first occurrence.
        foreach (var dataset in datasets.DistinctBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase)) {
            Result result;
            try {
                var fullPath = Path.GetFullPath(dataset.FilePath);
                // Both sides are normalised to full paths, and the root loses any trailing
                // separator so it can match GetDirectoryName: for directory "C:\data\" the root is
                // "C:\data".
                var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
                // Only files whose parent is exactly the root pass; "C:\data\sub\a.oaidata" has
                // parent "C:\data\sub" and is refused, as is any path whose ".." segments resolve
                // outside.
                if (!string.Equals(Path.GetDirectoryName(fullPath), rootPath, StringComparison.OrdinalIgnoreCase)) {
                    result = Result.Failure("選択した保存先以外のファイルは削除できません。");
                } else {
                    File.Delete(fullPath);
                    Log.Information("データセットを削除しました: {FileName}", dataset.FileName);
                    result = Result.Success();
                }
            } catch (Exception ex) {
                Log.Error(ex, "データセットの削除に失敗しました: {FilePath}", SentryPiiMasker.MaskFilePath(dataset.FilePath));
                result = Result.Failure(UserErrorGuidance.File(ex, "データセットを削除できませんでした。"));
            }
            // Each distinct item gets one result in input order, and a failed item does not stop
            // the loop.
            results.Add(new DeletionItemResult(dataset.FileName, result));
        }

        // Selection is cleared and the list reloaded from disk even when every deletion failed.
        SelectedDataset = null;
        LoadDatasets(directory);
        return results;
    }

    /// <summary>
    /// 一覧とキャッシュされた選択状態をクリアする。
    /// </summary>
    public void Clear() {
        SelectedDataset = null;
        Datasets.Clear();
    }

    /// <summary>
    /// 選択変更時の処理
    /// </summary>
    partial void OnSelectedDatasetChanged(DatasetItem? value) {
        // HasSelectedDataset is computed, so its change notification must be raised here by hand.
        OnPropertyChanged(nameof(HasSelectedDataset));
        SelectionChanged?.Invoke();
    }

}
