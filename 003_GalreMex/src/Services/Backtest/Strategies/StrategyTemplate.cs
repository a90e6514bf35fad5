/*
 * Describes a parameterised strategy to the UI through Parameters and builds instances through the
 * CreateWithParameters delegate. ParameterDefinition holds one parameter's name, type, default and
 * bounds, and Create does not check these.
 */
using System;
using System.Collections.Generic;

namespace GalreMex.Services.Backtest.Strategies;

/// <summary>
/// 戦略テンプレート
/// </summary>
public class StrategyTemplate
{
    public string TemplateId { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// パラメータなし戦略の場合はnull、パラメータあり戦略の場合は非null
    /// </summary>
    public Func<Dictionary<string, object>, IBettingStrategy>? CreateWithParameters { get; set; }

    /// <summary>
    /// Both factory templates set this to true, and Create does not read it.
    /// </summary>
    public bool RequiresParameters { get; set; }

    /// <summary>
    /// パラメータスキーマ（UI表示用）
    /// </summary>
    public IReadOnlyList<ParameterDefinition> Parameters { get; set; } = Array.Empty<ParameterDefinition>();

    /// <summary>
    /// テンプレートからインスタンスを生成
    /// </summary>
    public IBettingStrategy Create(Dictionary<string, object>? parameters = null)
    {
        // A null dictionary becomes an empty one, so the delegate sees every key as missing and
        // the factory's delegates use their defaults. CreateWithParameters must be set before
        // Create is called, and both factory templates set it.
        return CreateWithParameters!(parameters ?? new Dictionary<string, object>());
    }
}

/// <summary>
/// パラメータ定義（UI表示用）
/// </summary>
public class ParameterDefinition
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public Type ParameterType { get; set; } = typeof(decimal);
    public object? DefaultValue { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public string Description { get; set; } = string.Empty;
}
