/*
 * Wraps the outcome of a return-contribution calculation. The Success factory sets the
 * contributions map and the measurement metadata. Failure sets only an error message and leaves
 * Contributions as an empty dictionary.
 */
using GalreMex.Services.Training.Models;

namespace GalreMex.Services.Backtest.ReturnContribution;

/// <summary>算出結果</summary>
public sealed class ReturnContributionResult
{
    public bool IsSuccess { get; init; }

    /// <summary>
    /// Null on success; only Failure sets it.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>特徴量キー → 回収率寄与（ベースライン回収率とのドロップ＝a_j）</summary>
    public IReadOnlyDictionary<string, float> Contributions { get; init; } = new Dictionary<string, float>();

    /// <summary>算出メタ</summary>
    public ReturnContributionInfo? Measurement { get; init; }

    /// <summary>成功結果を生成</summary>
    public static ReturnContributionResult Success(
        IReadOnlyDictionary<string, float> contributions,
        ReturnContributionInfo measurement) =>
        new()
        {
            IsSuccess = true,
            Contributions = contributions,
            Measurement = measurement,
        };

    /// <summary>失敗結果を生成</summary>
    public static ReturnContributionResult Failure(string errorMessage) =>
        new()
        {
            IsSuccess = false,
            ErrorMessage = errorMessage,
        };
}
