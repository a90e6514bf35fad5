/*
 * Holds a setup start-year choice: years from FirstDataYear up to the current year, newest first,
 * with a default DefaultYearsBack years before now. It also carries two description texts that the
 * opener fills in. YearsUntil also supplies the maintenance dialog's year list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Nordatra.WpfFoundation.ViewModels;

/// <summary>
/// セットアップの取得開始年を選ぶダイアログの ViewModel。説明文は開く側が設定する。
/// </summary>
public sealed partial class SetupYearSelectionDialogViewModel : ObservableObject
{
    /// <summary>JRA-VAN の蓄積データが提供される最初の年。</summary>
    public const int FirstDataYear = 1986;

    /// <summary>既定で選ぶ年（今年から数えて何年前か）。</summary>
    private const int DefaultYearsBack = 5;

    public SetupYearSelectionDialogViewModel()
    {
        // YearsUntil(1988) gives 1988, 1987, 1986. Any lastYear before FirstDataYear clamps the
        // count to 0 and yields an empty list rather than throwing.
        AvailableYears = YearsUntil(DateTime.Today.Year);
        _selectedYear = DateTime.Today.Year - DefaultYearsBack;
    }

    /// <summary>選べる年（新しい順）。</summary>
    public IReadOnlyList<int> AvailableYears { get; }

    [ObservableProperty]
    private int _selectedYear;

    /// <summary>取得対象のデータ種別の説明。</summary>
    [ObservableProperty]
    private string _dataSpecDescription = string.Empty;

    /// <summary>おすすめの取得期間。</summary>
    [ObservableProperty]
    private string _recommendationText = string.Empty;

    /// <summary><see cref="FirstDataYear"/> から <paramref name="lastYear"/> までの年（新しい順）。</summary>
    internal static IReadOnlyList<int> YearsUntil(int lastYear)
        => Enumerable.Range(FirstDataYear, Math.Max(0, lastYear - FirstDataYear + 1)).Reverse().ToList();
}
