/*
 * Shows one of two modal strategy-creation dialogs and packages what the user built into an
 * immutable result. The result holds the strategy instance, a fixed template ID and the dialog's
 * parameter values. Each Show method creates its dialog through the window factory, assigns an
 * owner window and shows it modally. It returns null unless the dialog reports acceptance and
 * produced a strategy.
 */
using System.Windows;
using GalreMex.Services.Backtest.Strategies;

namespace GalreMex.Services.Backtest;

/// <summary>
/// バックテスト戦略ダイアログの表示結果
/// </summary>
public sealed class BacktestStrategyDialogResult
{
    /// <summary>
    /// BacktestStrategyDialogResultを初期化します
    /// </summary>
    /// <param name="strategy">実行用の戦略インスタンス</param>
    /// <param name="templateId">組み合わせテンプレートID</param>
    /// <param name="parameters">戦略パラメータ</param>
    public BacktestStrategyDialogResult(IBettingStrategy strategy, string templateId, Dictionary<string, object> parameters)
    {
        // Nulls are rejected here so consumers can read all three properties without checks.
        Strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        TemplateId = templateId ?? throw new ArgumentNullException(nameof(templateId));
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
    }

    /// <summary>
    /// 実行用の戦略インスタンスを取得します
    /// </summary>
    public IBettingStrategy Strategy { get; }

    /// <summary>
    /// 組み合わせテンプレートIDを取得します
    /// </summary>
    public string TemplateId { get; }

    /// <summary>
    /// 戦略パラメータを取得します
    /// </summary>
    public Dictionary<string, object> Parameters { get; }
}

/// <summary>
/// バックテスト戦略ダイアログの表示を行うPresenter
/// </summary>
/// <remarks>
/// AddExpectedValueStrategyDialog / AddKellyStrategyDialog をShowDialogして、
/// 生成状態から IBettingStrategy / templateId / parameters を組み立てて返す。
/// 共通パターン（IWindowFactory.Create → OwnerWindowResolver.SetOwner → ShowDialog → CreatedStrategy）を戦略ごとに集約。
/// </remarks>
public sealed class BacktestStrategyDialogPresenter : IBacktestStrategyDialogPresenter
{
    private readonly IWindowFactory _windowFactory;

    /// <summary>
    /// BacktestStrategyDialogPresenterを初期化します
    /// </summary>
    /// <param name="windowFactory">ウィンドウファクトリ</param>
    public BacktestStrategyDialogPresenter(IWindowFactory windowFactory)
    {
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
    }

    /// <summary>
    /// EV戦略追加ダイアログを表示します
    /// </summary>
    /// <returns>結果（ユーザーが追加しなかった場合はnull）</returns>
    public BacktestStrategyDialogResult? ShowExpectedValueStrategy()
    {
        var dialog = _windowFactory.CreateAddExpectedValueStrategyDialog();
        // The owner is assigned before ShowDialog so the modal dialog is tied to an owner window
        // while it is open.
        Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetOwner(dialog);

        // Cancelling, closing, or a false or null dialog result all give null, as does an accepted
        // dialog that left CreatedStrategy null.
        if (dialog.ShowDialog() != true || dialog.CreatedStrategy == null)
        {
            return null;
        }

        // The template ID and parameter keys are fixed strings, so anything reading Parameters
        // must use the same keys, such as "evThreshold".
        return new BacktestStrategyDialogResult(
            dialog.CreatedStrategy,
            "ev-win",
            new Dictionary<string, object>
            {
                ["oddsMin"] = dialog.OddsMin,
                ["oddsMax"] = dialog.OddsMax,
                ["evThreshold"] = dialog.EvThreshold
            });
    }

    /// <summary>
    /// ケリー戦略追加ダイアログを表示します
    /// </summary>
    /// <returns>結果（ユーザーが追加しなかった場合はnull）</returns>
    public BacktestStrategyDialogResult? ShowKellyStrategy()
    {
        var dialog = _windowFactory.CreateAddKellyStrategyDialog();
        Nordatra.WpfFoundation.Services.OwnerWindowResolver.SetOwner(dialog);

        if (dialog.ShowDialog() != true || dialog.CreatedStrategy == null)
        {
            return null;
        }

        // Same flow as the expected-value dialog, but the parameters carry the fraction instead of
        // an EV threshold and the template ID differs.
        return new BacktestStrategyDialogResult(
            dialog.CreatedStrategy,
            "kelly-ev-win",
            new Dictionary<string, object>
            {
                ["fraction"] = dialog.Fraction,
                ["oddsMin"] = dialog.OddsMin,
                ["oddsMax"] = dialog.OddsMax
            });
    }
}
