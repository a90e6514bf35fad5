namespace GalreMex.ViewModels.Training.Components.Interfaces;

/// <summary>
/// OaiData ファイル管理の契約。
/// <see cref="System.ComponentModel.INotifyPropertyChanged"/> を含むのでバインディングが反映される。
/// </summary>
public interface IOaiDataFileManager : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// 利用可能なファイルの一覧
    /// </summary>
    System.Collections.ObjectModel.ObservableCollection<DatasetItem> AvailableFiles { get; }
    /// <summary>
    /// 選択されているファイル
    /// </summary>
    DatasetItem? SelectedFile { get; set; }

    /// <summary>
    /// ファイルが選択されているかどうか
    /// </summary>
    bool HasSelectedFile { get; }

    /// <summary>
    /// ファイルが選択されたイベントです
    /// </summary>
    event System.EventHandler<DatasetItem>? FileSelected;

    /// <summary>
    /// 利用可能なファイルを設定します
    /// </summary>
    void SetFiles(System.Collections.Generic.IEnumerable<DatasetItem> files);

    /// <summary>
    /// ファイル情報をクリアします
    /// </summary>
    void Clear();

    /// <summary>
    /// データセットディレクトリのパスを取得します
    /// </summary>
    string GetDatasetDirectory();

    /// <summary>
    /// ディレクトリからOaiDataファイルを読み込みます
    /// </summary>
    System.Threading.Tasks.Task<int> LoadFilesAsync();
}
