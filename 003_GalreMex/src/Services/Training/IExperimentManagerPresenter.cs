using GalreMex.ViewModels.Training;

namespace GalreMex.Services.Training;

/// <summary>実験管理ウィンドウの表示</summary>
public interface IExperimentManagerPresenter
{
    /// <summary>ウィンドウを表示する（開いていれば前面に出す）</summary>
    void Show(TrainingTabViewModel viewModel);

    /// <summary>この view model が開いたウィンドウを閉じる</summary>
    void Close(TrainingTabViewModel viewModel);
}
