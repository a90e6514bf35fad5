using GalreMex.Infrastructure;
using GalreMex.Services.ExpectedValue.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.ExpectedValue;

/// <summary>
/// 期待値計算サービスのインターフェース。
/// オッズと予測確率から期待値を計算します。
/// </summary>
public interface IExpectedValueCalculator
{
    /// <summary>
    /// 単勝の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateTansho(string raceId, List<HorsePrediction> predictions);

    /// <summary>
    /// 複勝の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateFukusho(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>枠連の期待値を計算する。</summary>
    Result<List<ExpectedValueItem>> CalculateWakuren(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>
    /// 馬連の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateUmaren(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>
    /// ワイドの期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateWide(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>
    /// 馬単の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateUmatan(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>
    /// 三連複の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateSanrenpuku(
        string raceId,
        List<HorsePrediction> predictions
    );

    /// <summary>
    /// 三連単の期待値を計算する。
    /// </summary>
    Result<List<ExpectedValueItem>> CalculateSanrentan(
        string raceId,
        List<HorsePrediction> predictions
    );
}
