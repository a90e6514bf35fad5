/*
 * Registers the backtest feature's services, UI components and tab view model on the collection
 * and returns that same collection so calls can be chained. The strategy factory is one shared
 * instance, the services and components are built anew on each resolve, and the graph view model
 * is handed out through a singleton factory delegate.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalreMex.Services.Backtest;
using GalreMex.Services.Backtest.ReturnContribution;
using GalreMex.ViewModels.Backtest;
using GalreMex.ViewModels.Backtest.Components;

namespace GalreMex.DependencyInjection;

/// <summary>
/// バックテスト関連サービス登録拡張
/// </summary>
public static class BacktestServiceCollectionExtensions
{
    /// <summary>
    /// バックテスト関連サービスを登録
    /// </summary>
    public static IServiceCollection AddBacktest(this IServiceCollection services)
    {
        // 戦略ファクトリ
        services.AddSingleton<IBettingStrategyFactory, BettingStrategyFactory>();

        // バックテストサービス
        services.AddTransient<IBacktestService, BacktestService>();
        services.AddTransient<IBacktestPredictionService, BacktestPredictionService>();
        services.AddTransient<IBaselinePredictionService, BaselinePredictionService>();

        // 回収率寄与分析サービス
        services.AddTransient<IReturnContributionService, ReturnContributionService>();

        // Components
        services.TryAddTransient<BacktestModelSelector>();
        // TryAdd keeps any earlier registration of the same component type, whereas the Add calls
        // above append; with several registrations of one service type, a single resolve gets the
        // last one.
        services.TryAddTransient<BacktestConfigManager>();
        services.TryAddTransient<BettingStrategySelector>();
        services.TryAddTransient<BacktestProgressTracker>();
        services.TryAddTransient<BacktestResultManager>();

        // BacktestGraphViewModel はファクトリ経由で生成
        services.TryAddSingleton<Func<BacktestGraphViewModel>>(sp =>
        {
            // The delegate is a singleton, but each call builds a new graph view model whose
            // constructor arguments come from the provider captured here, so callers can create as
            // many instances as they need.
            return () => ActivatorUtilities.CreateInstance<BacktestGraphViewModel>(sp);
        });

        // ViewModels
        services.AddTransient<BacktestTabViewModel>();

        return services;
    }
}
