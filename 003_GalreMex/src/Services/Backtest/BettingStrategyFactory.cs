/*
 * Builds the fixed catalogue of betting strategies for the backtest: two ready-made strategy
 * instances and two parameterised templates. Fixed strategies are looked up by their Id and
 * templates by their TemplateId. Each template's CreateWithParameters delegate reads a loosely
 * typed parameter dictionary through GetDecimalParameter and builds a new strategy instance on
 * every call. Instances created from templates are not added to the fixed list, so GetStrategy
 * never returns them.
 */
using System.Collections.Generic;
using System.Linq;
using GalreMex.Services.Backtest.Strategies;

namespace GalreMex.Services.Backtest;

public class BettingStrategyFactory : IBettingStrategyFactory
{
    private readonly List<IBettingStrategy> _strategies;
    private readonly List<StrategyTemplate> _templates;

    public BettingStrategyFactory()
    {
        // Both lists are filled once here and never changed afterwards, so the read-only views
        // handed out later always show the same entries in this order.
        _strategies = new List<IBettingStrategy>
        {
            new TopPickWinStrategy(),
            new Top3PlaceStrategy()
        };
        _templates = new List<StrategyTemplate>
        {
            CreateExpectedValueWinTemplate(),
            CreateKellyExpectedValueWinTemplate()
        };
    }

    private static StrategyTemplate CreateExpectedValueWinTemplate()
    {
        return new StrategyTemplate
        {
            TemplateId = "ev-win",
            TemplateName = "期待値ベース単勝",
            Description = "予測勝率×オッズ > 1 の馬に賭ける戦略。オッズ範囲でフィルタリング可能。",
            RequiresParameters = true,
            Parameters = new List<ParameterDefinition>
            {
                new()
                {
                    // The MinValue and MaxValue here describe the UI schema only;
                    // GetDecimalParameter passes any value through without clamping it to these
                    // bounds.
                    Name = "oddsMin",
                    DisplayName = "オッズ下限",
                    ParameterType = typeof(decimal),
                    DefaultValue = 0m,
                    MinValue = 0m,
                    MaxValue = 999.9m,
                    Description = "この倍率以上の馬のみ対象（0=制限なし）"
                },
                new()
                {
                    Name = "oddsMax",
                    DisplayName = "オッズ上限",
                    ParameterType = typeof(decimal),
                    DefaultValue = 999.9m,
                    MinValue = 0m,
                    MaxValue = 999.9m,
                    Description = "この倍率以下の馬のみ対象（999.9=制限なし）"
                }
            },
            CreateWithParameters = parameters =>
            {
                var oddsMin = GetDecimalParameter(parameters, "oddsMin", 0m);
                var oddsMax = GetDecimalParameter(parameters, "oddsMax", 999.9m);

                // The threshold is fixed at 1.0, so this template does not let the user adjust it.
                // A horse then qualifies only when probability × odds is strictly above 1; for
                // example 0.3 × 4.0 = 1.2 qualifies.
                return new ExpectedValueWinStrategy(oddsMin, oddsMax, 1.0m);
            }
        };
    }

    private static StrategyTemplate CreateKellyExpectedValueWinTemplate()
    {
        return new StrategyTemplate
        {
            TemplateId = "kelly-ev-win",
            TemplateName = "期待値単勝(ケリー資金配分)",
            Description = "残高×ケリー比率×フラクションで賭け金を変動させる。",
            RequiresParameters = true,
            Parameters = new List<ParameterDefinition>
            {
                new()
                {
                    Name = "fraction",
                    DisplayName = "フラクション",
                    ParameterType = typeof(decimal),
                    DefaultValue = 0.25m,
                    MinValue = 0.01m,
                    MaxValue = 1.0m,
                    Description = "分数ケリー係数（デフォルト0.25=クォーターケリー）"
                },
                new()
                {
                    Name = "oddsMin",
                    DisplayName = "オッズ下限",
                    ParameterType = typeof(decimal),
                    DefaultValue = 0m,
                    MinValue = 0m,
                    MaxValue = 999.9m,
                    Description = "この倍率以上の馬のみ対象（0=制限なし）"
                },
                new()
                {
                    Name = "oddsMax",
                    DisplayName = "オッズ上限",
                    ParameterType = typeof(decimal),
                    DefaultValue = 999.9m,
                    MinValue = 0m,
                    MaxValue = 999.9m,
                    Description = "この倍率以下の馬のみ対象（999.9=制限なし）"
                }
            },
            CreateWithParameters = parameters =>
            {
                // Values are read without range checks here. A fraction of 0, or an oddsMin above
                // oddsMax, makes the KellyExpectedValueWinStrategy constructor throw
                // ArgumentOutOfRangeException out of this delegate.
                var fraction = GetDecimalParameter(parameters, "fraction", 0.25m);
                var oddsMin = GetDecimalParameter(parameters, "oddsMin", 0m);
                var oddsMax = GetDecimalParameter(parameters, "oddsMax", 999.9m);

                return new KellyExpectedValueWinStrategy(fraction, oddsMin, oddsMax);
            }
        };
    }

    /// <summary>
    /// Returns defaultValue when the dictionary is null or lacks the key. Numeric types are
    /// converted to decimal, and strings are parsed with decimal.TryParse under the current
    /// culture. Any other type, or a string that doesn't parse, falls back to the default; for
    /// example "2.5" gives 2.5m, while a bool gives defaultValue.
    /// </summary>
    private static decimal GetDecimalParameter(Dictionary<string, object>? parameters, string key, decimal defaultValue)
    {
        if (parameters == null || !parameters.TryGetValue(key, out var value))
            return defaultValue;

        return value switch
        {
            decimal d => d,
            double d => (decimal)d,
            float f => (decimal)f,
            int i => i,
            long l => l,
            string s when decimal.TryParse(s, out var result) => result,
            _ => defaultValue
        };
    }

    public IReadOnlyList<IBettingStrategy> GetAvailableStrategies() => _strategies.AsReadOnly();

    public IBettingStrategy? GetStrategy(string strategyId)
    {
        // Null or empty ids return null without searching.
        if (string.IsNullOrEmpty(strategyId))
            return null;

        // Uses exact, case-sensitive string equality and returns the first strategy whose Id
        // matches, or null when none does.
        return _strategies.FirstOrDefault(s => s.Id == strategyId);
    }

    public IReadOnlyList<StrategyTemplate> GetAvailableTemplates() => _templates.AsReadOnly();

    public StrategyTemplate? GetTemplate(string templateId)
    {
        if (string.IsNullOrEmpty(templateId))
            return null;

        // Same lookup rule as GetStrategy, applied to TemplateId.
        return _templates.FirstOrDefault(t => t.TemplateId == templateId);
    }
}
