using System;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセットフォルダの *.oaidata ファイルの変更監視
/// </summary>
public interface IDatasetFileWatcher : IDisposable {
    /// <summary>監視対象フォルダのファイルが追加・削除・変更されたときの通知</summary>
    event Action? FilesChanged;

    /// <summary>指定フォルダの監視を開始する</summary>
    void Start(string directory);

    /// <summary>監視を停止する</summary>
    void Stop();

    /// <summary>監視対象フォルダを切り替える</summary>
    void ChangeDirectory(string newDirectory);
}
