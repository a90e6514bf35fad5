/*
 * Holds the Kelly staking values along with their defaults, limits and static repair functions.
 * Setting a value does not check it. RefreshInto runs each stored value through its clamp and
 * passes the results to setters the caller supplies, so consumers see repaired values while the
 * stored ones stay as they are. CloneStaking copies the six values into a plain StakingSettings.
 * StakingSettingsChanged is raised only when a caller calls RaiseStakingSettingsChanged.
 */
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.GpuPlugin.Models;
using Nordatra.Ipat;
using GalreMex.Services.Voting;
using CommunityToolkit.Mvvm.Messaging;
using Nordatra.Diagnostics;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Settings;

namespace GalreMex;

/// <summary>
/// 資金管理（ケリー基準）の設定。
/// </summary>
public class StakingSettings
{
    public const decimal DefaultKellyBankroll = 100000m;
    public decimal KellyBankroll { get; set; } = DefaultKellyBankroll;
    public const int DefaultKellyFractionPercent = 25;
    public const int MinKellyFractionPercent = 1;
    public const int MaxKellyFractionPercent = 100;

    public const decimal DefaultKellyOddsMin = 0m;
    public const decimal DefaultKellyOddsMax = 999.9m;
    public const decimal MinKellyOdds = 0m;
    public const decimal MaxKellyOdds = 999.9m;

    public const decimal DefaultKellyMinProbabilityPercent = 0m;
    public const decimal DefaultKellyMinExpectedValue = 1.0m;

    /// <summary>
    /// 0以上の整数へ整形する。負数は0へ正規化する
    /// （設定ファイル手動編集等による不正値の流入に備える）。
    /// </summary>
    public static decimal ClampKellyBankroll(decimal bankroll)
    {
        // Rounds halves away from zero: 1234.5 becomes 1235, and -0.5 becomes -1 and then 0.
        decimal rounded = Math.Round(bankroll, 0, MidpointRounding.AwayFromZero);
        return rounded < 0m ? 0m : rounded;
    }

    public int KellyFractionPercent { get; set; } = DefaultKellyFractionPercent;

    /// <summary>
    /// ケリーの係数（%）を検証する。1-100の範囲外は既定値25%を返す。
    /// </summary>
    public static int ClampKellyFractionPercent(int percent) =>
        percent is < MinKellyFractionPercent or > MaxKellyFractionPercent
            ? DefaultKellyFractionPercent
            : percent;

    public decimal KellyOddsMin { get; set; } = DefaultKellyOddsMin;

    public decimal KellyOddsMax { get; set; } = DefaultKellyOddsMax;

    public decimal KellyMinProbabilityPercent { get; set; } = DefaultKellyMinProbabilityPercent;

    /// <summary>
    /// A minimum outside 0 to 999.9 falls back to 0, so both -3 and 1000 give 0.
    /// </summary>
    public static decimal ClampKellyOddsMin(decimal value) => value is < 0m or > MaxKellyOdds ? 0m : value;

    /// <summary>
    /// A maximum outside the range falls back to the 999.9 cap.
    /// </summary>
    public static decimal ClampKellyOddsMax(decimal value) => value is < 0m or > MaxKellyOdds ? MaxKellyOdds : value;

    public static (decimal Min, decimal Max) ClampKellyOddsRange(decimal min, decimal max)
    {
        decimal clampedMin = ClampKellyOddsMin(min);
        decimal clampedMax = ClampKellyOddsMax(max);
        // If the bounds still cross after each is repaired, as with min 50 and max 10, both go
        // back to the defaults 0 and 999.9 instead of being swapped.
        if (clampedMin > clampedMax)
        {
            return (DefaultKellyOddsMin, DefaultKellyOddsMax);
        }

        return (clampedMin, clampedMax);
    }

    /// <summary>
    /// Uses MaxKellyFractionPercent (100) as the probability ceiling, so 120 gives 0.
    /// </summary>
    public static decimal ClampKellyMinProbabilityPercent(decimal value) =>
        value is < 0m or > MaxKellyFractionPercent ? 0m : value;

    public decimal KellyMinExpectedValue { get; set; } = DefaultKellyMinExpectedValue;

    /// <summary>
    /// Also capped at 100, but out-of-range values become the default 1.0 rather than 0, so -1
    /// gives 1.0.
    /// </summary>
    public static decimal ClampKellyMinExpectedValue(decimal value) =>
        value is < 0m or > MaxKellyFractionPercent ? DefaultKellyMinExpectedValue : value;

    public void RefreshInto(
        Action<decimal> setBankroll,
        Action<int> setFractionPercent,
        Action<decimal> setOddsMax,
        Action<decimal> setOddsMin,
        Action<decimal> setMinProbabilityPercent,
        Action<decimal> setMinExpectedValue)
    {
        // All six values are clamped before any setter runs, so a setter that writes back into
        // this object cannot change the inputs to later clamps. Note that the odds maximum is set
        // before the minimum.
        decimal bankroll = ClampKellyBankroll(KellyBankroll);
        int fractionPercent = ClampKellyFractionPercent(KellyFractionPercent);
        (decimal oddsMin, decimal oddsMax) = ClampKellyOddsRange(KellyOddsMin, KellyOddsMax);
        decimal minProbabilityPercent = ClampKellyMinProbabilityPercent(KellyMinProbabilityPercent);
        decimal minExpectedValue = ClampKellyMinExpectedValue(KellyMinExpectedValue);

        setBankroll(bankroll);
        setFractionPercent(fractionPercent);
        setOddsMax(oddsMax);
        setOddsMin(oddsMin);
        setMinProbabilityPercent(minProbabilityPercent);
        setMinExpectedValue(minExpectedValue);
    }

    /// <summary>資金管理設定の値が変わったことを通知する。</summary>
    public event EventHandler? StakingSettingsChanged;

    public void RaiseStakingSettingsChanged()
    {
        StakingSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 資金管理の値をコピーした新規インスタンスを生成する。
    /// </summary>
    public StakingSettings CloneStaking()
    {
        // The copy has no event subscribers. Called on a PredictionSettings, it also drops the
        // sync fields, because the result is a plain StakingSettings.
        return new StakingSettings
        {
            KellyBankroll = KellyBankroll,
            KellyFractionPercent = KellyFractionPercent,
            KellyOddsMin = KellyOddsMin,
            KellyOddsMax = KellyOddsMax,
            KellyMinProbabilityPercent = KellyMinProbabilityPercent,
            KellyMinExpectedValue = KellyMinExpectedValue
        };
    }
}
