/*
 * Maps a WIN5 prediction model role to its full or short display label. Each switch tests only
 * HorseWeightUnannounced. Every other role, including any value added later, falls back to the
 * announced-weight label.
 */
using GalreMex.Services.Win5.Models;

namespace GalreMex.ViewModels.Win5;

/// <summary>
/// WIN5予測で使うモデルの役割ラベル（正式名／省略名）。
/// </summary>
public static class Win5ModelRoleLabels
{
    /// <summary>
    /// Public constants, so callers can also use the labels directly without a role value.
    /// </summary>
    public const string HorseWeightAnnounced = "馬体重発表済み用モデル";
    public const string HorseWeightUnannounced = "馬体重未発表用モデル";
    public const string HorseWeightAnnouncedShort = "発表済み用";
    public const string HorseWeightUnannouncedShort = "未発表用";

    /// <summary>WIN5予測モデル役割から正式名を取得する</summary>
    public static string For(Win5PredictionModelRole role) => role switch
    {
        Win5PredictionModelRole.HorseWeightUnannounced => HorseWeightUnannounced,
        _ => HorseWeightAnnounced
    };

    /// <summary>WIN5予測モデル役割から省略名を取得する</summary>
    public static string ShortFor(Win5PredictionModelRole role) => role switch
    {
        Win5PredictionModelRole.HorseWeightUnannounced => HorseWeightUnannouncedShort,
        _ => HorseWeightAnnouncedShort
    };
}
