/*
 * Holds bindable probability calibration settings: a temperature and an odds blend ratio, with
 * enable flags. Each change to either value raises property notifications for its display string
 * and for IsDefault. It also raises CalibrationChanged, except during Reset, which instead raises
 * it once after both values are restored.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 確率キャリブレーション設定を管理する。
/// 温度スケーリングとオッズブレンドのパラメータを持つ。
/// </summary>
public partial class ProbabilityCalibrationManager : ObservableObject
{
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    [ObservableProperty]
    public partial bool IsOddsBlendEnabled { get; set; }

    /// <summary>
    /// Raised on each temperature or blend change outside Reset, and once per Reset call even if
    /// the values were already at their defaults.
    /// </summary>
    public event EventHandler? CalibrationChanged;

    /// <summary>
    /// デフォルト温度
    /// </summary>
    public const double DefaultTemperature = 1.0;

    /// <summary>
    /// デフォルトのオッズブレンド比率
    /// </summary>
    public const double DefaultOddsBlendAlpha = 1.0;

    /// <summary>
    /// 温度の最小値
    /// </summary>
    public const double MinTemperature = 0.1;

    /// <summary>
    /// 温度の最大値
    /// </summary>
    public const double MaxTemperature = 3.0;

    /// <summary>
    /// UIバインド用温度表示文字列
    /// </summary>
    public string TemperatureDisplay => Math.Abs(Temperature - 1.0) < 0.01
        ? $"{Temperature:F1} (標準)"
        : Temperature < 1.0
            ? $"{Temperature:F1} (本命集中)"
            : $"{Temperature:F1} (穴狙い)";

    /// <summary>
    /// UIバインド用オッズブレンド比率表示文字列
    /// </summary>
    public string OddsBlendAlphaDisplay => Math.Abs(OddsBlendAlpha - 1.0) < 0.01
        ? "モデルのみ"
        : Math.Abs(OddsBlendAlpha) < 0.01
            ? "オッズのみ"
            : $"モデル {OddsBlendAlpha:P0} / オッズ {(1.0 - OddsBlendAlpha):P0}";

    /// <summary>
    /// 設定がデフォルト（OFF）かどうか
    /// </summary>
    public bool IsDefault => Math.Abs(Temperature - 1.0) < 0.01 && Math.Abs(OddsBlendAlpha - 1.0) < 0.01;

    /// <summary>
    /// 温度パラメータ（1.0=標準、&gt;1.0=穴狙い、&lt;1.0=本命集中）
    /// </summary>
    [ObservableProperty]
    public partial double Temperature { get; set; } = DefaultTemperature;

    /// <summary>
    /// デフォルト値にリセットする。
    /// </summary>
    public void Reset()
    {
        // Suppressing the per-property events keeps a reset from firing CalibrationChanged twice,
        // with a half-reset state in between.
        _suppressCalibrationChanged = true;
        try
        {
            Temperature = DefaultTemperature;
            OddsBlendAlpha = 1.0;
        }
        finally
        {
            _suppressCalibrationChanged = false;
        }

        CalibrationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// OddsBlendAlpha is the model's share: 1.0 shows model only, 0.0 shows odds only, and 0.7
    /// shows model 70% / odds 30% via P0 formatting.
    /// </summary>
    [ObservableProperty]
    public partial double OddsBlendAlpha { get; set; } = 1.0;

    private bool _suppressCalibrationChanged;

    partial void OnTemperatureChanged(double value)
    {
        // The temperature display and IsDefault are computed properties, so their change
        // notifications are raised here by hand. For example, 0.8 shows "0.8 (本命集中)", and values
        // within 0.01 of 1.0 count as standard.
        OnPropertyChanged(nameof(TemperatureDisplay));
        OnPropertyChanged(nameof(IsDefault));
        if (!_suppressCalibrationChanged)
        {
            CalibrationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    partial void OnOddsBlendAlphaChanged(double value)
    {
        OnPropertyChanged(nameof(OddsBlendAlphaDisplay));
        OnPropertyChanged(nameof(IsDefault));
        if (!_suppressCalibrationChanged)
        {
            CalibrationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
