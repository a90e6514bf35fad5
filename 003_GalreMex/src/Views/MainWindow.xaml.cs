using System.Windows.Controls;
using System.Windows.Navigation;
using GalreMex.Services;
using GalreMex.ViewModels;
using GalreMex.Views.Pages;
using Wpf.Ui.Controls;

namespace GalreMex.Views;

/// <summary>
/// メインウィンドウ。各ジョブのページをタブに並べ、ステータスバー・ライセンスヘッダー・お知らせバーを表示する。
/// </summary>
public partial class MainWindow : FluentWindow
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow(MainWindowViewModel viewModel, IDialogCoordinator dialogCoordinator)
    {
        InitializeComponent();
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;

        // Pages take the shared view model in their constructors, so they are created here.
        AddPage("データ同期", new DataSyncPage(viewModel));
        AddPage("データ閲覧", new DataBrowserPage(viewModel));
        AddPage("学習データ", new TrainingDataPage(viewModel));
        AddPage("特徴量", new FeatureListPage(viewModel));
        AddPage("学習", new TrainingPage(viewModel));
        AddPage("予測", new PredictionPage(viewModel));
        AddPage("バックテスト", new BacktestPage(viewModel));
        AddPage("IPAT", new IpatPage(viewModel));
        AddPage("自動投票", new AutoVotingPage(viewModel));
        AddPage("WIN5", new Win5Page(viewModel));
        AddPage("WIN5バックテスト", new Win5BacktestPage(viewModel));
        AddPage("セットアップ", new SetupMaintenancePage(viewModel));
        AddPage("ヘルプ", new HelpPage(viewModel));

        // Starts the tab initializations and hands the view models their dialogs.
        _viewModel.SetDialogCoordinator(dialogCoordinator);
    }

    private void AddPage(string header, Page page) =>
        PageTabs.Items.Add(new TabItem
        {
            Header = header,
            Content = new Frame { Content = page, NavigationUIVisibility = NavigationUIVisibility.Hidden },
        });
}
