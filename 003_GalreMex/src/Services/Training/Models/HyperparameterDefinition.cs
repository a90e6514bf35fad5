namespace GalreMex.Services.Training.Models;

/// <summary>
/// チューニング可能なハイパーパラメータの定義
/// </summary>
public class HyperparameterDefinition
{
    /// <summary>
    /// パラメータ名
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// 表示名
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>
    /// 説明
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// パラメータ種別
    /// </summary>
    public HyperparameterType ParameterType { get; init; }

    /// <summary>
    /// デフォルト値
    /// </summary>
    public object? DefaultValue { get; init; }

    /// <summary>
    /// 最小値（Integer、Float指定時）
    /// </summary>
    public object? MinValue { get; init; }

    /// <summary>
    /// 最大値（Integer、Float指定時）
    /// </summary>
    public object? MaxValue { get; init; }

    /// <summary>
    /// グリッドサーチ用のデフォルト候補値
    /// </summary>
    public object[]? DefaultSearchValues { get; init; }
}
