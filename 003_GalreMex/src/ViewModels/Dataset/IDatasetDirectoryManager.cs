using System;
using System.ComponentModel;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセットフォルダの管理（保存先の変更・既定への復帰・エクスプローラー表示）
/// </summary>
/// <remarks>
/// <see cref="CurrentDirectory"/> の変更は PropertyChanged でも通知する。
/// </remarks>
public interface IDatasetDirectoryManager : INotifyPropertyChanged {
    /// <summary>フォルダ変更通知（変更前のフォルダ, 変更後のフォルダ）</summary>
    event Action<string, string>? DirectoryChanged;

    /// <summary>現在のデータセット保存先フォルダ</summary>
    string CurrentDirectory { get; }

    /// <summary>カスタムフォルダが設定されているか</summary>
    bool HasCustomDirectory { get; }

    /// <summary>フォルダを変更する。変更できなければ false</summary>
    bool ChangeDirectory(string newDirectory);

    /// <summary>デフォルトフォルダに戻す。戻せなければ false</summary>
    bool ResetToDefault();

    /// <summary>エクスプローラーでフォルダを開く（なければ作成してから開く）</summary>
    void OpenInExplorer();
}
