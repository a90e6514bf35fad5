/*
 * Shows the experiment manager window for a TrainingTabViewModel through a single-instance window
 * holder, so repeated Show calls reuse the open window instead of creating another. A window
 * opened for a different view model, detected by comparing its DataContext by reference, is closed
 * and replaced, and Close only acts when the caller's view model is the one on display.
 */
using System;
using GalreMex.ViewModels.Training;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.Services.Training;

/// <summary>実験管理ウィンドウを単一インスタンスで表示する。</summary>
public sealed class ExperimentManagerPresenter : IExperimentManagerPresenter {
    private readonly IWindowFactory _windowFactory;
    private readonly SingleInstanceWindow<System.Windows.Window> _window = new();

    public ExperimentManagerPresenter(IWindowFactory windowFactory) { _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory)); }

    public void Show(TrainingTabViewModel viewModel) {
        if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));
        if (_window.Current is { } open && !ReferenceEquals(open.DataContext, viewModel)) _window.Close();  // 別インスタンスは置き換える
        // The factory runs only when a new window must be built, and the shell window is set as
        // its owner.
        _window.ShowOrActivate(() => _windowFactory.CreateExperimentManagerWindow(viewModel), OwnerWindowResolver.SetShellOwner);
    }

    public void Close(TrainingTabViewModel viewModel) {
        if (viewModel == null) throw new ArgumentNullException(nameof(viewModel));
        if (_window.Current is { } open && ReferenceEquals(open.DataContext, viewModel)) _window.Close();  // 表示元と一致するときだけ閉じる
    }
}
