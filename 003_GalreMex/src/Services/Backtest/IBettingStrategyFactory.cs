/*
 * Lists betting strategies and strategy templates, and looks up a single one of either by its
 * string ID.
 */
using GalreMex.Services.Backtest.Strategies;

namespace GalreMex.Services.Backtest;

public interface IBettingStrategyFactory
{
    IReadOnlyList<IBettingStrategy> GetAvailableStrategies();
    IBettingStrategy GetStrategy(string strategyId);
    IReadOnlyList<StrategyTemplate> GetAvailableTemplates();
    StrategyTemplate GetTemplate(string templateId);
}
