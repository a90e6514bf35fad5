/*
 * Checks a dataset split ratio entered through a binding. The value must be a finite float from 0
 * up to but not including 1. When the binding's source is an IDatasetSplitSettingsManager, the
 * value is also merged with the other ratio already in the manager and checked by
 * DatasetSplitOptions.Validate. The three-argument overload runs the basic range check first, then
 * validates a copy of the settings, so nothing is written to the manager until the pair passes as
 * a whole.
 */
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Training.Components.Interfaces;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GalreMex.Views.Training 
{
    /// <summary>
    /// データ分割の比率が0以上1未満で、かつ他方の比率と合わせて設定として成立するかを確認する。
    /// </summary>
    public sealed class DatasetSplitRatioValidationRule : ValidationRule {
        /// <summary>
        /// At ConvertedProposedValue the converter has already run, so value arrives as a float; at
        /// the raw step it would be the typed string and every input would fail the is-float check.
        /// </summary>
        public DatasetSplitRatioValidationRule() {
            // 変換後の値 (float) を検証する
            ValidationStep = ValidationStep.ConvertedProposedValue;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            // NaN and infinities fail float.IsFinite, 0 is accepted and 1 is rejected, so 0.2
            // passes while 1.0 and -0.1 both fail.
            if (value is not float ratio || !float.IsFinite(ratio) || ratio < 0 || ratio >= 1) {
                return new ValidationResult(false, "データ分割の比率は0以上1未満で入力してください。");
            }
            return ValidationResult.ValidResult;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo, BindingExpressionBase owner) {
            // 書き込み前には自身の入力値が未反映なので、反映済みの設定値へ候補値だけ差し替える
            ValidationResult basic = Validate(value, cultureInfo);
            if (!basic.IsValid) {
                return basic;
            }
            // A binding whose source is not the settings manager has no second ratio to compare
            // against, so it is rejected with a general message.
            if (owner is not BindingExpression expression
                || expression.ResolvedSource is not IDatasetSplitSettingsManager manager) {
                return new ValidationResult(false, "データ分割の設定を確認してください。");
            }
            DatasetSplitOptions candidate = new() {
                TrainRatio = manager.TrainRatio,
                ValidationRatio = manager.ValidationRatio
            };
            // Example: the manager holds 0.7 and 0.2, and the user types 0.9 into TrainRatio; the
            // candidate becomes 0.9 and 0.2 while the manager is untouched. The float cast is
            // sound because the basic check has already passed.
            if (expression.ResolvedSourcePropertyName == nameof(IDatasetSplitSettingsManager.TrainRatio)) {
                candidate.TrainRatio = (float)value;
            } else if (expression.ResolvedSourcePropertyName == nameof(IDatasetSplitSettingsManager.ValidationRatio)) {
                candidate.ValidationRatio = (float)value;
            } else {
                return new ValidationResult(false, "データ分割の設定を確認してください。");
            }
            // A null result means the pair is valid; any other string becomes the error shown on
            // the binding.
            string? splitError = candidate.Validate();
            return splitError == null
                ? ValidationResult.ValidResult
                : new ValidationResult(false, splitError);
        }
    }
}
