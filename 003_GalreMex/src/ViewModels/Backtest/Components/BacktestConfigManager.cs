/*
 * Holds editable backtest settings as observable properties, recomputes IsValid whenever a
 * validated field changes, and copies the current values into a BacktestConfig for a given
 * strategy.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Backtest.Models;
using System;

namespace GalreMex.ViewModels.Backtest.Components;

/// <summary>
/// バックテストの基本設定（単価、日付範囲など）を管理するクラス
/// </summary>
public partial class BacktestConfigManager : ObservableObject
{
    /// <summary>
    /// Each of these four fields also raises a change notice for IsValid, so bound views re-check
    /// validity.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _unitBet = 100;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private decimal _initialBalance = 10000;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private DateTime? _startDate = null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private DateTime? _endDate = null;

    [ObservableProperty]
    private int _randomSeed = 42;

    /// <summary>
    /// Both dates must be set, and StartDate may equal EndDate, so a one-day range is valid.
    /// </summary>
    public bool IsValid => UnitBet > 0 && InitialBalance > 0 && 
                          StartDate.HasValue && EndDate.HasValue && 
                          StartDate.Value <= EndDate.Value;

    public BacktestConfig CreateConfig(string strategyId)
    {
        // Copies the current values without consulting IsValid.
        return new BacktestConfig
        {
            StrategyId = strategyId,
            UnitBet = UnitBet,
            InitialBalance = InitialBalance,
            StartDate = StartDate,
            EndDate = EndDate
        };
    }
}
