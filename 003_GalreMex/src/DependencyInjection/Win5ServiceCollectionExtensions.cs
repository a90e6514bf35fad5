using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalreMex.Services.Win5;
using GalreMex.ViewModels.Prediction.Components;
using GalreMex.ViewModels.Win5.Components;
using GalreMex.ViewModels.Win5Backtest.Components;

namespace GalreMex.DependencyInjection;

/// <summary>
/// WIN5 機能用の DI 拡張
/// </summary>
public static class Win5ServiceCollectionExtensions
{
    /// <summary>
    /// WIN5 関連サービスを DI に登録する。WIN5 画面の DataContext として
    /// 必要な ViewModel (PredictionModelSelector / Components) も含めて登録する。
    /// </summary>
    public static IServiceCollection AddWin5(this IServiceCollection services)
    {
        // JV-Link 利用可否ゲート
        services.AddJvLinkAvailability();

        // WIN5 データ供給
        services.AddSingleton<IWin5Service, Win5Service>();

        // WIN5 最適化サービス
        services.AddTransient<IWin5OptimizationService, Win5OptimizationService>();

        // Win5バックテストサービス
        services.AddTransient<IWin5BacktestService, Win5BacktestService>();

        // 組合せ全件の別 window 表示
        services.AddSingleton<IWin5CombinationWindowPresenter, Win5CombinationWindowPresenter>();

        // 未キー登録の PredictionModelSelector（既存登録があれば変更しない）
        services.TryAddTransient<PredictionModelSelector>();

        // WIN5 画面用は既定モデルの自動選択を行わない keyed 登録とする。
        services.AddKeyedTransient<PredictionModelSelector>("Win5NoHorseWeight", (_, _) =>
            new PredictionModelSelector { AutoSelectDefaultModel = false });

        // Win5.Components (周辺 VM): DI 解消可能にしておく
        services.TryAddTransient<Win5RaceListManager>();
        // TryAdd keeps any registration made earlier by another module, so calling AddWin5 after
        // it does not override it.
        services.TryAddTransient<Win5OptimizationManager>();
        services.TryAddTransient<Win5ProgressTracker>();

        // Win5Backtest.Components (周辺 VM): DI 解消可能にしておく
        services.TryAddTransient<Win5BacktestConfigManager>();
        services.TryAddTransient<Win5BacktestProgressTracker>();
        services.TryAddTransient<Win5BacktestResultManager>();
        // A factory is registered so callers can create a fresh graph view model on demand, with
        // constructor arguments resolved from the container at that time.
        services.TryAddSingleton<Func<Win5BacktestGraphViewModel>>(sp => () => ActivatorUtilities.CreateInstance<Win5BacktestGraphViewModel>(sp));

        // Win5TabViewModel と Win5BacktestTabViewModel を DI 解消可能にしておく
        services.AddTransient<ViewModels.Win5.Win5TabViewModel>();
        // These tab view models are transient, so each resolve gives a new instance that shares
        // only the singleton services above.
        services.AddTransient<ViewModels.Win5Backtest.Win5BacktestTabViewModel>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
