/*
 * Accumulates a bindable, timestamped log text: Append adds one line and Clear empties it.
 */
using System;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセットログ出力の責務を持つクラス
/// 単一責任の原則に従い、ログ機能の責務のみを持つ
/// </summary>
public partial class DatasetLogService : ObservableObject, IDatasetLogService {
    [ObservableProperty]
    private string _logText = string.Empty;

    /// <inheritdoc/>
    public void Append(string message) {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        // A null or empty message adds a bare newline as a blank separator; otherwise "done"
        // becomes "[HH:mm:ss] done" with local time, followed by a newline.
        LogText += string.IsNullOrEmpty(message) ? "\n" : $"[{timestamp}] {message}\n";
    }

    /// <inheritdoc/>
    public void Clear() {
        LogText = string.Empty;
    }
}
