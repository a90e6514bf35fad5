/*
 * Hosts the data browser grid and opens a horse detail window when a row is double-clicked,
 * keeping at most one window per key. The key comes from the trimmed registration number, with the
 * horse name appended when the number is all zeros. The window factory is taken from either of two
 * view-model types that may be the DataContext. If neither view model supplies it, the request is
 * only logged and nothing opens.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services;
using GalreMex.ViewModels;
using GalreMex.Views.HorseDetail;
using JvLinkWrapper.Models;
using Serilog;

namespace GalreMex.Views.DataManagement;

/// <summary>
/// DataBrowserView.xaml の相互作用ロジック
/// </summary>
public partial class DataBrowserView : UserControl
{
    /// <summary>
    /// 競走馬詳細ウィンドウの重複防止キー。
    /// 血統登録番号がすべて 0 の場合は未登録扱いとし、馬名を付加して区別する。
    /// UI を持たない純粋関数として公開し単体テスト可能にする。
    /// </summary>
    internal static string HorseDetailKey(string kettoNum, string? bamei)
    {
        var key = kettoNum.Trim();
        // A number that is empty after trimming also takes this branch, because All is true on an
        // empty sequence. A null name then yields the number followed by a bare separator.
        if (key.All(c => c == '0'))
        {
            return key + "|" + bamei?.Trim();
        }

        return key;
    }

    private readonly KeyedSingleInstanceWindow<string, GalreMex.Views.HorseDetail.HorseDetailWindow> _horseDetailWindows = new();

    public DataBrowserView()
    {
        InitializeComponent();
    }

    private void OnHorsesDataGridDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGrid dataGrid && dataGrid.SelectedItem is SE horse)
        {
            // Null or empty numbers are skipped, but a whitespace-only number passes this check
            // and becomes an empty key plus the name.
            if (string.IsNullOrEmpty(horse.KettoNum))
            {
                return;
            }

            try
            {
                var windowFactory = (DataContext as MainWindowViewModel)?.RaceDataBrowser.WindowFactory
                    ?? (DataContext as RaceDataBrowserViewModel)?.WindowFactory;

                if (windowFactory == null)
                {
                    Log.Warning("[DataBrowserView] IWindowFactory が ViewModel 経由で取得できません");
                    return;
                }

                var key = HorseDetailKey(horse.KettoNum, horse.Bamei);
                // An existing window for the same key is reloaded with the clicked row before it
                // is brought forward, so it shows the current data.
                if (_horseDetailWindows.TryGet(key, out var window))
                {
                    window.Load(horse.KettoNum, horse.Bamei);
                }

                _horseDetailWindows.ShowOrActivateFor(key,
                    () =>
                    {
                        var newWindow = windowFactory.CreateHorseDetailWindow();
                        // If Load throws, the unshown window is closed and the exception is
                        // rethrown, so the outer catch logs the failure.
                        try
                        {
                            newWindow.Load(horse.KettoNum, horse.Bamei);
                        }
                        catch
                        {
                            // 未表示の新規ウィンドウはここで後始末する。
                            WindowFactory.CloseUnshownWindow(newWindow);
                            throw;
                        }
                        return newWindow;
                    },
                    OwnerWindowResolver.SetShellOwner);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[DataBrowserView] 競走馬詳細ウィンドウの表示に失敗");
            }
        }
    }
}
