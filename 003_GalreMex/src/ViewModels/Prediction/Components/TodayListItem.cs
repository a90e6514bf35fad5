/*
 * An immutable row for today's race list. It is built either from a prediction result and its
 * horse entry, or, when no prediction exists, from raw race and horse records with an optional
 * odds value. HasPrediction records which constructor ran and drives the derived members. Without
 * a prediction the rank text is empty; with one, scratched horses show a scratch mark and sort
 * last through int.MaxValue. Expected value, odds text and finish order are computed on each read
 * from the stored fields, and the frame number picks a background color string.
 */
using System;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>
/// 本日のレース一覧アイテム
/// </summary>
public class TodayListItem
{
    /// <summary>
    /// Set only by the prediction constructor; the other constructor leaves both fields null.
    /// </summary>
    private readonly int? _predictedRank;
    private readonly double? _normalizedProbability;

    /// <summary>
    /// 予測結果から生成します
    /// </summary>
    public TodayListItem(PredictionResult result, HorsePrediction horse, bool isConfirmed, int kakuteiJyuni)
    {
        // Race fields come from the result as given. Horse fields, including scratch state and
        // odds status, come from the prediction entry.
        RaceId = result.RaceId;
        CourseName = result.CourseName;
        RaceNum = result.RaceNum;
        RaceName = result.RaceName;
        IsConfirmed = isConfirmed;
        Umaban = horse.Umaban;
        Wakuban = horse.Wakuban;
        HorseName = horse.HorseName;
        JockeyName = horse.JockeyName;
        IsScratched = horse.IsScratched;
        _predictedRank = horse.PredictedRank;
        _normalizedProbability = horse.NormalizedProbability;
        Odds = horse.Odds;
        OddsStatus = horse.OddsStatus;
        HasPrediction = true;
        // The finish position comes from the caller here, not from the prediction entry.
        KakuteiJyuni = kakuteiJyuni;
    }

    /// <summary>
    /// 予測結果のないレース・出走馬データから生成します
    /// </summary>
    public TodayListItem(RA race, SE horse, bool isConfirmed, decimal? odds)
    {
        RaceId = race.Id;
        CourseName = race.RaceCourse.GetShortName();
        RaceNum = race.RaceNum;
        // A missing title falls back to the race number, so race 11 with no title shows as 11R.
        RaceName = race.Hondai?.Trim() ?? $"{race.RaceNum}R";
        IsConfirmed = isConfirmed;
        Umaban = horse.Umaban;
        Wakuban = horse.Wakuban;
        HorseName = horse.Bamei?.Trim() ?? "";
        JockeyName = horse.KisyuRyakusyo?.Trim() ?? "";
        // Scratch state is derived from the horse's abnormality code through IsNonStarter.
        IsScratched = horse.Abnormal.IsNonStarter();
        _predictedRank = null;
        _normalizedProbability = null;
        Odds = odds;
        // An empty status makes OddsDisplay fall back to the numeric odds.
        OddsStatus = "";
        HasPrediction = false;
        // Here the finish position comes straight from the horse record; a value of zero or less
        // counts as no result, so HasFinishOrder is false and FinishOrderDisplay is empty.
        KakuteiJyuni = horse.KakuteiJyuni;
    }

    /// <summary>
    /// RaceId
    /// </summary>
    public string RaceId { get; }

    /// <summary>
    /// 場名
    /// </summary>
    public string CourseName { get; }

    /// <summary>
    /// レース番号
    /// </summary>
    public int RaceNum { get; }

    /// <summary>
    /// レース名
    /// </summary>
    public string RaceName { get; }

    /// <summary>
    /// 確定オッズかどうか
    /// </summary>
    public bool IsConfirmed { get; }

    /// <summary>
    /// レース表示（場名 + レース番号）
    /// </summary>
    public string RaceDisplay => $"{CourseName} {RaceNum}R";

    /// <summary>
    /// 馬番
    /// </summary>
    public int Umaban { get; }

    /// <summary>
    /// 枠番
    /// </summary>
    public int Wakuban { get; }

    /// <summary>
    /// 馬名
    /// </summary>
    public string HorseName { get; }

    /// <summary>
    /// 騎手名
    /// </summary>
    public string JockeyName { get; }

    /// <summary>
    /// 取消フラグ
    /// </summary>
    public bool IsScratched { get; }

    /// <summary>
    /// 予測順位
    /// </summary>
    public int? PredictedRank => _predictedRank;

    /// <summary>
    /// 正規化済みProbability(0.0-1.0)
    /// </summary>
    public double? NormalizedProbability => _normalizedProbability;

    /// <summary>
    /// オッズ
    /// </summary>
    public decimal? Odds { get; }

    /// <summary>
    /// オッズステータス
    /// </summary>
    public string OddsStatus { get; }

    /// <summary>
    /// 予測の有無
    /// </summary>
    public bool HasPrediction { get; }

    /// <summary>
    /// 予測順位の表示文字列
    /// </summary>
    public string PredictedRankDisplay =>
        HasPrediction ? IsScratched ? "取消" : PredictedRank.ToString() : "";

    /// <summary>
    /// 予測順位のソートキー（取消馬は最後尾）
    /// </summary>
    public int? PredictedRankSortKey =>
        HasPrediction && IsScratched ? int.MaxValue : PredictedRank;

    /// <summary>
    /// 期待値
    /// </summary>
    public double? ExpectedValue
    {
        get
        {
            // Needs a prediction, a probability and odds above zero. Probability 0.25 with odds
            // 5.0 gives 1.25. Missing or zero odds give null, which displays as ---.
            if (HasPrediction && NormalizedProbability is { } p
                && Odds is > default(decimal) and var o)
            {
                return p * (double)o;
            }

            return null;
        }
    }

    /// <summary>
    /// 実際の着順
    /// </summary>
    public int KakuteiJyuni { get; }

    /// <summary>
    /// レース結果（着順）を保有しているかどうか
    /// </summary>
    public bool HasFinishOrder => KakuteiJyuni > 0;

    /// <summary>
    /// 着順の表示文字列（未確定時は空）
    /// </summary>
    public string FinishOrderDisplay => KakuteiJyuni <= 0
        ? ""
        : KakuteiJyuni.ToString();

    /// <summary>
    /// 正規化確率の表示文字列
    /// </summary>
    public string NormalizedProbabilityDisplay => NormalizedProbability != null
        ? $"{NormalizedProbability:P1}"
        : "---";

    /// <summary>
    /// オッズ表示値（OddsStatus があればそれを優先する）
    /// </summary>
    public string OddsDisplay
    {
        get
        {
            // A non-empty status string replaces the number entirely.
            if (!string.IsNullOrEmpty(OddsStatus)) return OddsStatus;
            // Otherwise odds of 12.34 display as 12.3, and missing odds display as ---.
            return Odds != null ? $"{Odds:F1}" : "---";
        }
    }

    /// <summary>
    /// 期待値表示値
    /// </summary>
    public string ExpectedValueDisplay => ExpectedValue != null
        ? $"{ExpectedValue:F2}"
        : "---";

    /// <summary>
    /// 枠番の背景色
    /// </summary>
    public string WakubanColor => GetWakubanColor(Wakuban);

    private static string GetWakubanColor(int wakuban)
    {
        // Frames 1 to 8 each map to a fixed color string. Any other value, including 0, gets the
        // same color as frame 1.
        return wakuban switch
        {
            1 => "#FFFFFF",
            2 => "#000000",
            3 => "#FF0000",
            4 => "#0000FF",
            5 => "#FFFF00",
            6 => "#00FF00",
            7 => "#FFA500",
            8 => "#FFC0CB",
            _ => "#FFFFFF"
        };
    }
}
