/*
 * Dialog that reads an odds range and an expected-value threshold from three text boxes, shows a
 * live preview of the strategy they would produce, and on Add stores the parsed values and builds
 * an ExpectedValueWinStrategy. The text-change preview and the Add button both go through
 * TryParseInputs, so the preview and the final result follow one set of rules. Callers read
 * CreatedStrategy and the three value properties after the dialog closes with DialogResult true.
 */
using System.Windows;
using Nordatra.WpfFoundation.Controls;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Backtest.Strategies;
using FluentWindow = Wpf.Ui.Controls.FluentWindow;

namespace GalreMex.Views.Backtest;

/// <summary>
/// 回収率プラス期待値戦略を新規作成するダイアログのコードビハインド。
/// オッズ・期待値の入力検証と戦略生成を担う。
/// </summary>
public partial class AddExpectedValueStrategyDialog : FluentWindow
{
    /// <summary>作成された戦略（DialogResult = true の場合のみ非 null）</summary>
    public ExpectedValueWinStrategy? CreatedStrategy { get; private set; }

    /// <summary>入力されたオッズ下限（検証はダイアログ内で完了済み）</summary>
    public decimal OddsMin { get; private set; }

    /// <summary>入力されたオッズ上限（検証はダイアログ内で完了済み）</summary>
    public decimal OddsMax { get; private set; }

    /// <summary>入力された期待値閾値（検証はダイアログ内で完了済み）</summary>
    public decimal EvThreshold { get; private set; }

    public AddExpectedValueStrategyDialog()
    {
        InitializeComponent();
        OddsMinTextBox.TextChanged += OnTextChanged;
        OddsMaxTextBox.TextChanged += OnTextChanged;
        EvThresholdTextBox.TextChanged += OnTextChanged;
        // Runs once before any typing, so the preview reflects the initial text box contents
        // instead of staying blank.
        UpdatePreview();
    }

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The detailed error text is discarded here; the preview only shows a generic prompt, and
        // the specific message appears only when Add is pressed.
        if (!TryParseInputs(out var min, out var max, out var ev, out _))
        {
            PreviewNameTextBlock.Text = "入力値を確認してください";
            PreviewIdTextBlock.Text = string.Empty;
            return;
        }

        // プレビューは確定時と同じ生成ロジックを使い、見た目と実体を一致させる
        var strategy = new ExpectedValueWinStrategy(min, max, ev);
        PreviewNameTextBlock.Text = strategy.DisplayName;
        PreviewIdTextBlock.Text = $"ID: {strategy.Id}";
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseInputs(out var min, out var max, out var ev, out var error))
        {
            DialogService.ShowMessage(error, "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The properties are assigned before DialogResult is set, so they are already filled in
        // when the caller sees a true result.
        OddsMin = min;
        OddsMax = max;
        EvThreshold = ev;
        CreatedStrategy = new ExpectedValueWinStrategy(OddsMin, OddsMax, EvThreshold);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// 入力欄を解析する。
    /// オッズ区間は 0〜999.9 を妥当範囲とする。
    /// </summary>
    private bool TryParseInputs(out decimal min, out decimal max, out decimal ev, out string error)
    {
        // Assigns every output up front so that each early return leaves defined values.
        min = max = ev = 0m;

        if (!NumericText.TryParse(OddsMinTextBox.Text, allowNegative: false, out min)
            || !NumericText.TryParse(OddsMaxTextBox.Text, allowNegative: false, out max)
            || !NumericText.TryParse(EvThresholdTextBox.Text, allowNegative: false, out ev))
        {
            error = "オッズと期待値は数値で入力してください。";
            return false;
        }

        // Example: min 5 and max 3 fail on min > max, min 0 and max 1000 fail on the 999.9 cap,
        // and min 2.0 with max 2.0 passes because equal bounds are allowed.
        if (min < 0m || max <= 0m || max > 999.9m || min > max)
        {
            error = "オッズ下限は0以上、上限は0より大きく999.9以下で入力し、下限を上限以下にしてください。";
            return false;
        }

        if (ev <= 0m)
        {
            error = "期待値は0より大きい値を入力してください。";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
