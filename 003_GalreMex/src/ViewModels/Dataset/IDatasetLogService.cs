using System.ComponentModel;

namespace GalreMex.ViewModels.Dataset;

/// <summary>
/// データセット生成ログの出力（<see cref="LogText"/> の変更は PropertyChanged で通知する）
/// </summary>
public interface IDatasetLogService : INotifyPropertyChanged {
    /// <summary>ログ全文</summary>
    string LogText { get; }

    /// <summary>時刻付きでログに1行追記する。空のメッセージは空行になる</summary>
    void Append(string message);

    /// <summary>ログを消去する</summary>
    void Clear();
}
