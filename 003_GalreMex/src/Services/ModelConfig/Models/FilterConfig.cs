/*
 * Holds the race filter used when extracting data. Every boolean Include flag starts true, the
 * date bounds start null and IncludedCourses starts empty, which the property comments define as
 * no limit, and UseCustomDistance starts false. As a result, a fresh instance lets everything
 * through by the meaning those comments give. Dates are whole numbers in YYYYMMDD form, so year,
 * month and day fill descending digit positions and a larger number is always a later day.
 * CustomMinDistance and CustomMaxDistance default to 1000 and 3600, and by its comment
 * UseCustomDistance turns those bounds on. Clone gives a copy that can be edited without touching
 * the original.
 */
using System.Collections.Generic;
using JvLinkWrapper.Enums;

namespace GalreMex.Services.ModelConfig.Models;

/// <summary>
/// データフィルタリング設定
/// </summary>
public class FilterConfig
{
    /// <summary>開始日 (YYYYMMDD、nullの場合は無制限)</summary>
    public int? StartDate { get; set; }

    /// <summary>終了日 (YYYYMMDD、nullの場合は無制限)</summary>
    public int? EndDate { get; set; }

    /// <summary>芝を含めるか</summary>
    public bool IncludeTurf { get; set; } = true;

    /// <summary>ダートを含めるか</summary>
    public bool IncludeDirt { get; set; } = true;

    /// <summary>障害を含めるか</summary>
    public bool IncludeSteeplechase { get; set; } = true;

    /// <summary>2歳を含めるか</summary>
    public bool Include2yo { get; set; } = true;

    /// <summary>3歳を含めるか</summary>
    public bool Include3yo { get; set; } = true;

    /// <summary>3歳以上を含めるか</summary>
    public bool Include3yoAndUp { get; set; } = true;

    /// <summary>4歳以上を含めるか</summary>
    public bool Include4yoAndUp { get; set; } = true;

    // === グレード ===
    /// <summary>重賞を含めるか（GradeCode: A, B, C）</summary>
    public bool IncludeGraded { get; set; } = true;

    /// <summary>J・G1-G3を含めるか（障害重賞）</summary>
    public bool IncludeJumpGraded { get; set; } = true;

    /// <summary>非重賞のオープン特別を含めるか（GradeCode: E）</summary>
    public bool IncludeNonGradedStakes { get; set; } = true;

    /// <summary>リステッド競走を含めるか（GradeCode: F）</summary>
    public bool IncludeListed { get; set; } = true;

    /// <summary>重賞 オープン ハンデを含めるか（GradeCode: L）</summary>
    public bool IncludeOpenSpecial { get; set; } = true;

    /// <summary>その他のグレードを含めるか（GradeCode: D,G,H）</summary>
    public bool IncludeOtherGrade { get; set; } = true;

    /// <summary>3勝クラス（旧1600万）</summary>
    public bool Include3WinClass { get; set; } = true;

    /// <summary>2勝クラス（旧1000万）</summary>
    public bool Include2WinClass { get; set; } = true;

    /// <summary>1勝クラス（旧500万）</summary>
    public bool Include1WinClass { get; set; } = true;

    /// <summary>新馬</summary>
    public bool IncludeNewcomer { get; set; } = true;

    /// <summary>未勝利</summary>
    public bool IncludeMaiden { get; set; } = true;

    /// <summary>オープンクラス（リステッド・重賞・オープン特別）</summary>
    public bool IncludeOpen { get; set; } = true;

    // === 競馬場 ===
    /// <summary>含める競馬場（空の場合は全場）</summary>
    public List<RaceCourseCode> IncludedCourses { get; set; } = new();

    // === 距離カテゴリ ===
    /// <summary>短距離を含める(1000-1300m)</summary>
    public bool IncludeSprint { get; set; } = true;

    /// <summary>マイルを含める(1400-1799m)</summary>
    public bool IncludeMile { get; set; } = true;

    /// <summary>中距離を含める(1800-2199m)</summary>
    public bool IncludeMiddle { get; set; } = true;

    /// <summary>クラシックを含める(2200-2800m)</summary>
    public bool IncludeClassic { get; set; } = true;

    /// <summary>長距離を含める(2801-3600m)</summary>
    public bool IncludeLong { get; set; } = true;

    /// <summary>距離指定を有効にするか</summary>
    public bool UseCustomDistance { get; set; }

    /// <summary>距離指定の下限(m)</summary>
    public int CustomMinDistance { get; set; } = 1000;

    /// <summary>距離指定の上限(m)</summary>
    public int CustomMaxDistance { get; set; } = 3600;

    // === 性齢限定 ===

    /// <summary>性齢限定なし</summary>
    public bool IncludeNoRestriction { get; set; } = true;

    /// <summary>牝馬限定</summary>
    public bool IncludeFillyOnly { get; set; } = true;

    /// <summary>せん馬牡馬限定</summary>
    public bool IncludeColtGeldingOnly { get; set; } = true;

    /// <summary>牝馬牡馬限定</summary>
    public bool IncludeColtFillyOnly { get; set; } = true;

    /// <summary>その他の性齢限定（競争条件14,15,18,19,20,21,22を含めるか）</summary>
    public bool IncludeOtherSexRestriction { get; set; } = true;

    // === 重量種別 ===

    /// <summary>ハンデキャップ（JyuryoShubetsuCode == 1）</summary>
    public bool IncludeHandicap { get; set; } = true;

    /// <summary>別定（JyuryoShubetsuCode == 3）</summary>
    public bool IncludeSpecialWeight { get; set; } = true;

    /// <summary>馬齢（JyuryoShubetsuCode == 0）</summary>
    public bool IncludeWeightForAge { get; set; } = true;

    /// <summary>定量（JyuryoShubetsuCode == 2）</summary>
    public bool IncludeFixedWeight { get; set; } = true;

    /// <summary>その他の重量種別</summary>
    public bool IncludeOtherWeightType { get; set; } = true;

    /// <summary>
    /// 現在のフィルタ設定のコピーを作成する。ネストされたコレクションも独立したコピーとなる。
    /// </summary>
    public FilterConfig Clone()
    {
        // MemberwiseClone copies every field as it stands. Numbers, flags and nullable dates
        // become independent, but the copy still points at the same IncludedCourses list as the
        // original.
        var copy = (FilterConfig)MemberwiseClone();
        // A new list with the same elements, so adding or removing courses on the copy leaves the
        // original's list unchanged. Any list-typed property added to this class needs the same
        // step, or the two instances would share it.
        copy.IncludedCourses = new List<RaceCourseCode>(IncludedCourses);
        // The returned copy shares no collection with this instance.
        return copy;
    }
}
