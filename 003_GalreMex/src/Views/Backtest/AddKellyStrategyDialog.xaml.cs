/*
 * Collects a Kelly fraction, given in percent, and a lower and upper win-odds bound from three
 * text boxes, then builds a KellyExpectedValueWinStrategy from them. Every edit reruns
 * TryParseInputs to refresh a name and ID preview, and the add button runs the same check again
 * before it stores the values and the strategy and closes the dialog with DialogResult true.
 * Because both paths share one parser, the preview always matches what would be created.
 */
using Nordatra.WpfFoundation.Controls;
using Nordatra.WpfFoundation.Helpers;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Backtest.Strategies;
using System.Windows;
using System.Windows.Controls;

namespace GalreMex.Views.Backtest
{
    /// <summary>
    /// <see cref="KellyExpectedValueWinStrategy"/> (単勝フラクショナルケリー) の
    /// パラメータ (フラクション / 単勝オッズ下限・上限) を指定する追加ダイアログ。
    /// OK で生成したパラメータを受け取り <see cref="CreatedStrategy"/> を公開する。
    /// </summary>
    public partial class AddKellyStrategyDialog : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>OKで確定した フラクション (0〜1 の割合)。</summary>
        public decimal Fraction { get; private set; }

        /// <summary>OKで確定した 単勝オッズ下限。</summary>
        public decimal OddsMin { get; private set; }

        /// <summary>OKで確定した 単勝オッズ上限。</summary>
        public decimal OddsMax { get; private set; }

        /// <summary>OKで確定した戦略インスタンス。</summary>
        public KellyExpectedValueWinStrategy? CreatedStrategy { get; private set; }

        public AddKellyStrategyDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => ClampIntoWorkArea();
            FractionTextBox.TextChanged += OnTextChanged;
            OddsMinTextBox.TextChanged += OnTextChanged;
            OddsMaxTextBox.TextChanged += OnTextChanged;
            // Fills the preview once at startup so it reflects the initial text before any edit.
            UpdatePreview();
        }

        private void ClampIntoWorkArea() => WindowPlacementHelper.ClampIntoWorkArea(this);

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        /// <summary>入力値から表示名・Idプレビューを更新する (パース不能時は入力確認を促す表示)。</summary>
        private void UpdatePreview()
        {
            // The specific error is discarded here, so the preview shows only a generic prompt.
            if (!TryParseInputs(out var f, out var oddsMin, out var oddsMax, out _))
            {
                PreviewNameTextBlock.Text = "入力値を確認してください";
                PreviewIdTextBlock.Text = string.Empty;
                return;
            }

            // A throwaway instance is built with the same arguments as AddButton_Click, only to
            // read its DisplayName and Id.
            var preview = new KellyExpectedValueWinStrategy(f, oddsMin, oddsMax);
            PreviewNameTextBlock.Text = preview.DisplayName;
            PreviewIdTextBlock.Text = $"ID: {preview.Id}";
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // On failure the public properties keep their earlier values (0 and null by default)
            // and the dialog stays open.
            if (!TryParseInputs(out var f, out var oddsMin, out var oddsMax, out var error))
            {
                DialogService.ShowMessage(error, "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Fraction = f;
            OddsMin = oddsMin;
            OddsMax = oddsMax;
            CreatedStrategy = new KellyExpectedValueWinStrategy(f, oddsMin, oddsMax);

            // Callers should read CreatedStrategy and the other properties only after ShowDialog
            // returns true.
            DialogResult = true;
            Close();
        }

        /// <summary>フラクション / オッズ下限 / オッズ上限をパースし、ドメイン値 (フラクションは割合) に変換する。</summary>
        private bool TryParseInputs(
            out decimal fraction,
            out decimal oddsMin,
            out decimal oddsMax,
            out string errorMessage)
        {
            // Out parameters must be assigned on every path, so failures return zeros.
            fraction = 0m;
            oddsMin = 0m;
            oddsMax = 0m;

            if (!NumericText.TryParse(FractionTextBox.Text, allowNegative: false, out var f))
            {
                errorMessage = "フラクションは数値で入力してください。";
                return false;
            }
            // The range is checked in percent, before conversion. For example, 25 passes and
            // becomes 0.25, while 0.5 is rejected.
            if (f < 1m || f > 100m)
            {
                errorMessage = "フラクションは1〜100%の範囲で入力してください。";
                return false;
            }

            if (!NumericText.TryParse(OddsMinTextBox.Text, allowNegative: false, out oddsMin))
            {
                errorMessage = "オッズ下限は数値で入力してください。";
                return false;
            }
            // A lower bound of 0 is accepted.
            if (oddsMin < 0m)
            {
                errorMessage = "オッズ下限は0以上で入力してください。";
                return false;
            }

            if (!NumericText.TryParse(OddsMaxTextBox.Text, allowNegative: false, out oddsMax))
            {
                errorMessage = "オッズ上限は数値で入力してください。";
                return false;
            }
            // For example, 999.9 passes but 1000 and 0 are rejected.
            if (oddsMax <= 0m || oddsMax > 999.9m)
            {
                errorMessage = "オッズ上限は0より大きく999.9以下で入力してください。";
                return false;
            }
            // Equal bounds such as 5 and 5 pass, so a single odds value can be targeted.
            if (oddsMin > oddsMax)
            {
                errorMessage = "オッズ下限は上限以下である必要があります。";
                return false;
            }

            // 表示は % / ドメインは割合 (0.05 で 5% 等) で受け渡す
            fraction = f / 100m;
            errorMessage = string.Empty;
            return true;
        }
    }
}
