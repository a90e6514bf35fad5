/*
 * Dialog window around a picker view model. It closes itself when the view model raises
 * CloseRequested with a dialog result. It exposes the confirmed model and the reload flag, which
 * the launcher reads after ShowDialog returns. A double-click on a row is mapped back to its list
 * item and passed to the view model to confirm. The detail button keeps at most one detail window
 * per model name, owned by this window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalreMex.Services;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Shared;
using GalreMex.Views.Prediction;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.Views.Shared;

public partial class ModelPickerWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ModelPickerViewModel _viewModel;
    private readonly IWindowFactory _windowFactory;
    /// <summary>
    /// Keys compare case-insensitively, so "ModelA" and "modela" share one detail window.
    /// </summary>
    private readonly KeyedSingleInstanceWindow<string, ModelDetailWindow> _modelDetailWindows =
        new(StringComparer.OrdinalIgnoreCase);

    public ModelPickerWindow(ModelPickerViewModel viewModel, IWindowFactory windowFactory)
    {
        InitializeComponent();

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        DataContext = _viewModel;
        Title = _viewModel.Title;

        // Both subscriptions are removed in OnClosed, so each lasts exactly as long as the window
        // is open.
        _viewModel.CloseRequested += OnCloseRequested;
        Closed += OnClosed;
    }

    /// <summary>ユーザーが確定したモデル。確定しなかった場合は null。</summary>
    public SavedModelInfo? SelectedModel => _viewModel.Result;

    /// <summary>モデル一覧のリロードがあったか（ホストの更新判断に使う）。</summary>
    public bool ModelsRefreshed => _viewModel.ModelsRefreshed;

    private void OnCloseRequested(object? sender, bool dialogResult)
    {
        // The view model's flag becomes the value that ShowDialog returns to the launcher.
        DialogResult = dialogResult;
        Close();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Unsubscribing here means the view model no longer holds this closed window through its
        // event.
        _viewModel.CloseRequested -= OnCloseRequested;
        Closed -= OnClosed;
    }

    private void OnModelListDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click outside any row resolves to null, and that null is still passed to
        // ConfirmItem.
        _viewModel.ConfirmItem(ResolveRowItem(e.OriginalSource));
    }

    /// <summary>
    /// クリック元から親方向に辿り（Visual / Visual3D は VisualTree、それ以外は LogicalTree）、
    /// 最も近い ListBoxItem の DataContext を返す。見つからなければ null。
    /// </summary>
    internal static ModelPickerItem? ResolveRowItem(object? originalSource)
    {
        DependencyObject? current = originalSource as DependencyObject;
        while (current != null)
        {
            if (current is ListBoxItem rowContainer)
                return rowContainer.DataContext as ModelPickerItem;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D; content elements such as
            // a Run are walked through the logical tree instead.
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return null;
    }

    private void OnShowDetailClick(object sender, RoutedEventArgs e)
    {
        // With no row selected there is no model to show, so the click does nothing.
        var model = _viewModel.SelectedItem?.Model;
        if (model == null) return;
        try
        {
            // モデル名ごとに 1 枚だけ開く。同じモデルの詳細が既に開いていれば
            // 最新の内容を読み込み直してからアクティブ化し、なければ新規に開く。
            if (_modelDetailWindows.TryGet(model.Name, out var cachedWindow))
                cachedWindow.Load(model);
            _modelDetailWindows.ShowOrActivateFor(
                model.Name,
                () =>
                {
                    var wnd = _windowFactory.CreateModelDetailWindow(model);
                    wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    return wnd;
                },
                window => window.Owner = this);
        }
        catch (Exception ex)
        {
            // Failures are reported with this picker as owner, and the picker stays open.
            Log.Error(ex, "モデル詳細ウィンドウの表示中にエラーが発生しました");
            DialogService.ShowMessage(this, "モデルの詳細を表示できませんでした。時間をおいて再度お試しください。",
                "モデル選択", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
