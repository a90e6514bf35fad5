/*
 * Opens the WIN5 combination list window: a window is created through the injected factory, loaded
 * with the result, race info and popularity maps, and then shown. Load runs before Show, so the
 * window is already filled when it appears.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.Services.Win5;

/// <summary>WIN5 の組み合わせ全件を別ウィンドウで表示する。</summary>
public interface IWin5CombinationWindowPresenter
{
    /// <summary>最適化結果の組み合わせ一覧ウィンドウを開く。</summary>
    void Show(Win5OptimizationResult result, Win5Info win5Info, IReadOnlyList<Dictionary<int, int>> ninkiPerRace);
}

/// <summary><see cref="IWin5CombinationWindowPresenter"/> の実装 (ウィンドウは <see cref="IWindowFactory"/> で作る)。</summary>
public sealed class Win5CombinationWindowPresenter : IWin5CombinationWindowPresenter
{
    private readonly IWindowFactory _windowFactory;

    public Win5CombinationWindowPresenter(IWindowFactory windowFactory)
    {
        // A null factory fails at construction rather than on the first Show.
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
    }

    /// <inheritdoc />
    public void Show(Win5OptimizationResult result, Win5Info win5Info, IReadOnlyList<Dictionary<int, int>> ninkiPerRace)
    {
        // Each call creates a new window, so repeated calls open separate windows.
        var window = _windowFactory.CreateWin5CombinationWindow();
        window.Load(result, win5Info, ninkiPerRace);
        window.Show();
    }
}
