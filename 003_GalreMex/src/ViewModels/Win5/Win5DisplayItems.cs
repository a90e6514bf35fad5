/*
 * Display objects for the Win5 screen. Win5WinnerDisplayItem is an immutable winner summary built
 * from an SE record. Win5HorseDisplayItem is an observable horse row built from a
 * Win5HorsePrediction, and its finish-order setters raise notifications for derived properties.
 * Win5SortOrderItem pairs a sort order with its label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Win5.Models;
using System.Diagnostics.CodeAnalysis;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// 1着馬の表示用DTO
/// </summary>
public class Win5WinnerDisplayItem
{
	public int Umaban { get; init; }
	public string Bamei { get; init; } = string.Empty;
	/// <summary>
	/// Stays "-" when FromSe gets Ninki of zero or less, otherwise it becomes the number followed
	/// by 番人気.
	/// </summary>
	public string NinkiDisplay { get; init; } = "-";
	/// <summary>
	/// FromSe divides the raw Odds by 10 and prints one decimal, so 123 becomes "12.3", and a value
	/// of zero or less keeps "-".
	/// </summary>
	public string OddsDisplay { get; init; } = "-";

	/// <summary>
	/// SE RecordからWinnerDisplayItemを生成するファクトリメソッド
	/// </summary>
	public static Win5WinnerDisplayItem FromSe(JvLinkWrapper.Models.SE se) => new()
	{
		Umaban = se.Umaban,
		Bamei = se.Bamei,
		NinkiDisplay = se.Ninki > 0 ? $"{se.Ninki}番人気" : "-",
		OddsDisplay = se.Odds > 0 ? $"{(decimal)se.Odds / 10m:F1}" : "-"
	};
}

/// <summary>
/// 馬の表示用DTO（UI向け）
/// </summary>
public partial class Win5HorseDisplayItem : ObservableObject
{
	/// <summary>
	/// These plain properties raise no change notification, and FromHorsePrediction never sets
	/// RaceIndex, so the caller must assign it.
	/// </summary>
	public int RaceIndex { get; set; }
	public int Umaban { get; set; }
	public string Bamei { get; set; } = string.Empty;

	/// <summary>
	/// 1着確率
	/// </summary>
	[ObservableProperty]
	private float _winProbability;
	/// <summary>
	/// 1着確率表示用
	/// </summary>
	[ObservableProperty]
	private string _winProbabilityDisplay = string.Empty;

	/// <summary>
	/// 単勝オッズ
	/// </summary>
	[ObservableProperty]
	private decimal _winOdds;
	/// <summary>
	/// オッズ表示用
	/// </summary>
	[ObservableProperty]
	private string _winOddsDisplay = string.Empty;

	/// <summary>
	/// 期待値表示用（計算済み、期待値が1以上なら高評価）
	/// </summary>
	[ObservableProperty]
	private string _expectedValueDisplay = string.Empty;
	/// <summary>
	/// FromHorsePrediction sets this when ExpectedValue is at least 1.0, so 0.95 gives false and
	/// 1.0 gives true.
	/// </summary>
	[ObservableProperty]
	private bool _isExpectedValueHigh;
	[ObservableProperty]
	private bool _isSelected;

	/// <summary>
	/// 1着かどうか（着順確定後に設定）
	/// </summary>
	[ObservableProperty]
	private bool _isWinner;
	/// <summary>
	/// IsWinner変更時に通知するプロパティ
	/// </summary>
	partial void OnIsWinnerChanged(bool value)
	{
		// FinishOrderDisplay and HasFinishOrder have no backing field, so bound cells would not
		// refresh without these calls.
		OnPropertyChanged(nameof(FinishOrderDisplay));
		OnPropertyChanged(nameof(HasFinishOrder));
	}

	/// <summary>
	/// 取消/除外フラグ
	/// </summary>
	public bool IsScratched { get; set; }

	/// <summary>
	/// 確定着順（1-18、0は着順データなし）
	/// </summary>
	[ObservableProperty]
	private int _kakuteiJyuni;
	/// <summary>
	/// KakuteiJyuni変更時に通知するプロパティ
	/// </summary>
	partial void OnKakuteiJyuniChanged(int value)
	{
		// IsWinner takes priority in FinishOrderDisplay: a winner shows 勝 whatever this holds, 3
		// shows "3", and 0 shows an empty string.
		OnPropertyChanged(nameof(FinishOrderDisplay));
		OnPropertyChanged(nameof(HasFinishOrder));
	}
	/// <summary>
	/// 着順表示用テキスト（「勝」/「2」/「3」など）。着順データがなければ空文字。
	/// </summary>
	public string FinishOrderDisplay => IsWinner ? "勝" : (KakuteiJyuni > 0 ? $"{KakuteiJyuni}" : "");
	/// <summary>
	/// 着順データがあるかどうか（DataGridのCellStyleバインディング用）
	/// </summary>
	public bool HasFinishOrder => IsWinner || KakuteiJyuni > 0;

	/// <summary>
	/// Win5HorsePredictionからDisplayItemを生成するファクトリメソッド
	/// </summary>
	public static Win5HorseDisplayItem FromHorsePrediction(Win5HorsePrediction prediction) => new()
	{
		Umaban = prediction.Umaban,
		Bamei = prediction.Bamei,
		WinProbability = prediction.WinProbability,
		WinProbabilityDisplay = prediction.WinProbabilityDisplay,
		WinOdds = prediction.WinOdds,
		WinOddsDisplay = prediction.WinOddsDisplay,
		ExpectedValueDisplay = prediction.ExpectedValueDisplay,
		IsExpectedValueHigh = prediction.ExpectedValue >= 1.0f,
		IsSelected = prediction.IsSelected
	};
}

/// <summary>
/// ソート順の表示用DTO
/// </summary>
public class Win5SortOrderItem(Win5HorseSortOrder sortOrder, string displayName)
{
	/// <summary>
	/// Both values come from the primary constructor and cannot change afterwards.
	/// </summary>
	public Win5HorseSortOrder SortOrder { get; } = sortOrder;
	public string DisplayName { get; } = displayName;
}
