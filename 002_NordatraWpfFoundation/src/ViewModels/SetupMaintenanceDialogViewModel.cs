/*
 * Holds a maintenance dialog's choices: the operation, which starts as re-setup, and a start year
 * taken from the shared newest-first year list. The default year is five years before the current
 * year. Two bool properties mirror the operation for radio buttons. Setting one to true switches
 * the operation. Setting one to false is ignored, so a button being unchecked never clears the
 * choice.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Nordatra.WpfFoundation.ViewModels;

/// <summary>
/// 初回セットアップ後の保守（再セットアップ／リビルド）と取得開始年を選ぶダイアログの ViewModel。
/// </summary>
public sealed partial class SetupMaintenanceDialogViewModel : ObservableObject
{
    public SetupMaintenanceDialogViewModel()
    {
        AvailableYears = SetupYearSelectionDialogViewModel.YearsUntil(DateTime.Today.Year);
        // With current year Y the default is Y - 5, the same offset the year selection dialog
        // uses.
        _selectedYear = DateTime.Today.Year - 5;
    }

    /// <summary>選べる年（新しい順）。</summary>
    public IReadOnlyList<int> AvailableYears { get; }

    [ObservableProperty]
    private int _selectedYear;

    /// <summary>
    /// Each change of operation raises change notices for both bool properties, so both radio
    /// buttons refresh together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReSetupSelected), nameof(IsRebuildSelected))]
    private MaintenanceOperation _selectedOperation = MaintenanceOperation.ReSetup;

    /// <summary>取得開始年が効かない項目の注記。</summary>
    [ObservableProperty]
    private string _yearScopeNote = string.Empty;

    /// <summary>再セットアップを選んでいるか（ラジオボタン用）。</summary>
    public bool IsReSetupSelected
    {
        get => SelectedOperation == MaintenanceOperation.ReSetup;
        set { if (value) SelectedOperation = MaintenanceOperation.ReSetup; }
    }

    /// <summary>リビルドを選んでいるか（ラジオボタン用）。</summary>
    public bool IsRebuildSelected
    {
        get => SelectedOperation == MaintenanceOperation.Rebuild;
        set { if (value) SelectedOperation = MaintenanceOperation.Rebuild; }
    }
}
