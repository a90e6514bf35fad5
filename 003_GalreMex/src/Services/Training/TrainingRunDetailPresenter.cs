/*
 * Shows a modal detail dialog for one training run, built by the injected window factory and given
 * an owner before ShowDialog blocks until it closes.
 */
using System;
using System.Windows;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Training.Runs;

namespace GalreMex.Services.Training;

/// <summary>学習実行詳細の表示。</summary>
public sealed class TrainingRunDetailPresenter : ITrainingRunDetailPresenter
{
    private readonly IWindowFactory _windowFactory;

    public TrainingRunDetailPresenter(IWindowFactory windowFactory)
    {
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
    }

    public void Show(Run run)
    {
        if (run == null) throw new ArgumentNullException(nameof(run));
        // The cast throws InvalidCastException if the factory returns something other than a WPF
        // Window.
        var dialog = (Window)_windowFactory.CreateRunDetailDialog(run);
        OwnerWindowResolver.SetOwner(dialog);
        dialog.ShowDialog();
    }
}
