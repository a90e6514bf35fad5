/*
 * Decides whether a trained model may fill the slot for races without a published horse weight. It
 * returns an empty string when the model is allowed and a reason otherwise. The selector-level
 * check applies the model's weight flag first, falls back to the selector's own block reason, and
 * prefixes any reason with the slot label.
 */
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.ViewModels.Win5.Components;

/// <summary>
/// 「馬体重未発表用モデル」枠で使用できるモデルかどうかの判定。
/// 学習済みモデル情報の馬体重使用フラグだけを根拠にする。
/// </summary>
public static class Win5NoHorseWeightModelRule
{
    /// <summary>
    /// 馬体重を使うモデルをこの枠で選べない理由を返す。選べる場合は空文字。
    /// </summary>
    public static string GetSelectionBlockReason(SavedModelInfo? model)
    {
        if (model is null || !model.RequiresHorseWeight)
            return string.Empty;

        return "馬体重を使うモデルは、馬体重が未発表のレースでは予測できないためこの枠には選べません";
    }

    /// <summary>
    /// 選択中のモデルを使用できない理由を返す。使用できる場合や未選択の場合は空文字。
    /// </summary>
    public static string GetUsageBlockReason(PredictionModelSelector selector)
    {
        if (selector.SelectedModel is null)
            return string.Empty;

        var reason = GetSelectionBlockReason(selector.SelectedModel);
        // The horse-weight reason takes priority; the selector's own reason is used only when the
        // model itself is allowed.
        if (reason.Length == 0)
            reason = selector.SelectionBlockReason;

        return reason.Length == 0 ? string.Empty : "馬体重未発表用モデル: " + reason;
    }
}
