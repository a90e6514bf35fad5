// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// JV-Link record models, mapped by EF Core conventions (key = Id) to the one SQLite race DB.
using System.ComponentModel.DataAnnotations.Schema;
using JvLinkWrapper.Enums;

namespace JvLinkWrapper.Models;

/// <summary>主キーを文字列 Id で持つレコード。</summary>
public interface IHasId
{
    string Id { get; set; }
}

/// <summary>全レコード共通の項目（レコード種別・データ区分）。</summary>
public abstract class JvRecordBase : IHasId
{
    /// <summary>主キー。レース系はレースID（年月日+場+回+日+R の16桁）から始まる。</summary>
    public string Id { get; set; } = "";
    /// <summary>データ区分（JV-Link の DataKubun）。</summary>
    public string? DataKubun { get; set; }
    /// <summary>データ作成年月日 (yyyyMMdd)。</summary>
    public string? MakeDate { get; set; }
}

/// <summary>レース詳細 (RA)。</summary>
public class RA : JvRecordBase
{
    /// <summary>開催年月日 (yyyyMMdd の整数)。</summary>
    public int RaceDate { get; set; }
    public int Year { get; set; }
    /// <summary>月日 (月*100+日、例 3月5日 = 305)。</summary>
    public int MonthDay { get; set; }
    /// <summary>競馬場コード (01-10 が中央)。</summary>
    public string JyoCd { get; set; } = "";
    public int Kaiji { get; set; }
    public int Nichiji { get; set; }
    public int RaceNum { get; set; }
    public string? YoubiCd { get; set; }
    public string? Hondai { get; set; }
    public string? Ryakusho6 { get; set; }
    public string? GradeCd { get; set; }
    public string? SyubetuCd { get; set; }
    public string? KigoCD { get; set; }
    public string? JyuryoCd { get; set; }
    /// <summary>競走条件（年齢別の条件コードを連結した文字列）。</summary>
    public string? JokenSai { get; set; }
    public int Kyori { get; set; }
    public string? TrackCd { get; set; }
    /// <summary>本賞金1着 (百円単位)。</summary>
    public int Honsho1 { get; set; }
    /// <summary>発走時刻 (hhmm の整数)。</summary>
    public int HassoTime { get; set; }
    public int TorokuTosu { get; set; }
    public int SyussoTosu { get; set; }
    public string? TenkoCd { get; set; }
    public string? SibaBabaCd { get; set; }
    public string? DirtBabaCd { get; set; }
    /// <summary>前3ハロン (0.1秒単位)。</summary>
    public int Mae3F { get; set; }
    /// <summary>後3ハロン (0.1秒単位)。</summary>
    public int Ato3F { get; set; }

    [NotMapped]
    public RaceCourseCode RaceCourse => RaceCourseCodeExtensions.ParseFromJvData(JyoCd);

    /// <summary>表示名（場名+R+レース名）。</summary>
    [NotMapped]
    public string DisplayName
        => $"{RaceCourse.GetName()}{RaceNum}R {(string.IsNullOrWhiteSpace(Hondai) ? Ryakusho6 : Hondai)?.Trim()}".TrimEnd();
}

/// <summary>馬毎レース情報 (SE)。Id = レースID + 馬番(2桁)。</summary>
public class SE : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string JyoCd { get; set; } = "";
    public int RaceNum { get; set; }
    public int Wakuban { get; set; }
    public int Umaban { get; set; }
    public string KettoNum { get; set; } = "";
    public string? Bamei { get; set; }
    public string? SexCd { get; set; }
    public string? KeiroCd { get; set; }
    /// <summary>馬齢（JV-Link の2桁文字列）。</summary>
    public string? Barei { get; set; }
    public string? TozaiCd { get; set; }
    public string? ChokyosiCode { get; set; }
    public string? ChokyosiRyakusyo { get; set; }
    public string? BanusiCode { get; set; }
    public string? BanusiName { get; set; }
    /// <summary>負担重量 (0.1kg 単位)。</summary>
    public int Futan { get; set; }
    /// <summary>ブリンカー使用区分 ("0":未使用 "1":使用)。</summary>
    public string? Blinker { get; set; }
    public string? KisyuCode { get; set; }
    public string? KisyuRyakusyo { get; set; }
    public string? MinaraiCd { get; set; }
    /// <summary>馬体重 (kg)。未発表・計不能は null。</summary>
    public int? BaTaijyu { get; set; }
    /// <summary>増減差 (kg、符号付き)。初出走・計不能・未発表は null。</summary>
    public int? ZogenSa { get; set; }
    public WeightDiffKind ZogenSaKind { get; set; }
    public string? IjyoCd { get; set; }
    public int NyusenJyuni { get; set; }
    public int KakuteiJyuni { get; set; }
    public string? DochakuKubun { get; set; }
    /// <summary>走破タイム (0.1秒単位)。</summary>
    public int Time { get; set; }
    public string? ChakusaCd { get; set; }
    public string? ChakusaCdP { get; set; }
    public int Jyuni1C { get; set; }
    public int Jyuni2C { get; set; }
    public int Jyuni3C { get; set; }
    public int Jyuni4C { get; set; }
    /// <summary>単勝オッズ (10倍値)。</summary>
    public int Odds { get; set; }
    public int Ninki { get; set; }
    /// <summary>本賞金 (百円単位)。</summary>
    public int Honsyokin { get; set; }
    /// <summary>付加賞金 (百円単位)。</summary>
    public int Fukasyokin { get; set; }
    /// <summary>後4ハロン (0.1秒単位)。</summary>
    public int? HaronTimeL4 { get; set; }
    public HaronTimeKind HaronTimeL4Kind { get; set; }
    /// <summary>後3ハロン (0.1秒単位)。</summary>
    public int? HaronTimeL3 { get; set; }
    public HaronTimeKind HaronTimeL3Kind { get; set; }
    /// <summary>タイム差 (0.1秒単位, 符号付き)。</summary>
    public int? TimeDiff { get; set; }
    public TimeDiffKind TimeDiffKind { get; set; }
    public string? RecordUpKubun { get; set; }
    public int DmJyuni { get; set; }
    /// <summary>マイニング予想タイム (0.1秒単位)。</summary>
    public int DmTime { get; set; }
    /// <summary>今回レース脚質判定 (1:逃 2:先 3:差 4:追)。</summary>
    public string? KyakusituKubun { get; set; }

    /// <summary>初出走（前走が無く馬体重増減が無い）か。</summary>
    public bool IsFirstRun { get; set; }

    [NotMapped]
    public AbnormalCode Abnormal => AbnormalCodeExtensions.ParseFromJvData(IjyoCd);

    [NotMapped]
    public ApprenticeCode Apprentice => ApprenticeCodeExtensions.ParseFromJvData(MinaraiCd ?? "");

    /// <summary>ブリンカー使用の有無。区分が無ければ null。</summary>
    [NotMapped]
    public bool? BlinkerUsed => Blinker switch { "1" => true, "0" => false, _ => null };
}

/// <summary>払戻 (HR)。払戻文字列は JV-Link の固定長形式をそのまま連結したもの。</summary>
public class HR : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public int TorokuTosu { get; set; }
    public int SyussoTosu { get; set; }
    /// <summary>単勝払戻: 3組 × (馬番2 + 払戻金9 + 人気2)。</summary>
    public string? PayoutTansyo { get; set; }
    /// <summary>複勝払戻: 5組 × (馬番2 + 払戻金9 + 人気2)。</summary>
    public string? PayoutFukusyo { get; set; }
    /// <summary>枠連払戻: 3組 × (組番2 + 払戻金9 + 人気2)。</summary>
    public string? PayoutWakuren { get; set; }
    /// <summary>馬連払戻: 3組 × (組番4 + 払戻金9 + 人気3)。</summary>
    public string? PayoutUmaren { get; set; }
    /// <summary>ワイド払戻: 7組 × (組番4 + 払戻金9 + 人気3)。</summary>
    public string? PayoutWide { get; set; }
    /// <summary>馬単払戻: 6組 × (組番4 + 払戻金9 + 人気3)。</summary>
    public string? PayoutUmatan { get; set; }
    /// <summary>3連複払戻: 3組 × (組番6 + 払戻金9 + 人気3)。</summary>
    public string? PayoutSanrenp { get; set; }
    /// <summary>3連単払戻: 6組 × (組番6 + 払戻金9 + 人気4)。</summary>
    public string? PayoutSanrent { get; set; }
}

/// <summary>馬体重 (WH)。Id = レースID。馬体重は 18頭 × (馬番2 + 馬名36 + 体重3 + 符号1 + 増減差3)。</summary>
public class WH : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    /// <summary>発表月日時分 (MMddhhmm)。</summary>
    public string? HappyoTime { get; set; }
    /// <summary>馬体重情報（固定長の連結）。</summary>
    public string? BataijyuInfo { get; set; }

    private const int EntryLength = 2 + 36 + 3 + 1 + 3;

    private string? Field(int umaban, int offset, int length)
    {
        var s = BataijyuInfo;
        if (string.IsNullOrEmpty(s)) return null;
        for (var pos = 0; pos + EntryLength <= s.Length; pos += EntryLength)
        {
            if (int.TryParse(s.AsSpan(pos, 2), out var u) && u == umaban)
                return s.Substring(pos + offset, length);
        }
        return null;
    }

    /// <summary>馬体重文字列 (3桁, 未発表は空白, 計不能は "999")。</summary>
    public string? GetWeightString(int umaban) => Field(umaban, 38, 3);
    /// <summary>増減符号 ("+", "-", 空白)。</summary>
    public string? GetWeightDiffSignString(int umaban) => Field(umaban, 41, 1);
    /// <summary>増減差文字列 (3桁, 初出走は空白, 計不能は "999")。</summary>
    public string? GetWeightDiffString(int umaban) => Field(umaban, 42, 3);
}

/// <summary>出走取消・競走除外 (AV)。Id = レースID + 馬番。</summary>
public class AV : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string? HappyoTime { get; set; }
    public int Umaban { get; set; }
    public string? BaName { get; set; }
    /// <summary>事由区分 (000:初期値 001:疾病 002:事故 003:その他)。</summary>
    public string? JiyuKubun { get; set; }
}

/// <summary>騎手変更 (JC)。Id = レースID + 馬番 + 発表時刻。</summary>
public class JC : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string? HappyoTime { get; set; }
    public int Umaban { get; set; }
    public string? BaName { get; set; }
    public string? KishuCd { get; set; }
    public string? KishuName { get; set; }
    public string? MinaraiCd { get; set; }
    /// <summary>変更後の負担重量 (0.1kg 単位)。</summary>
    public int Futan { get; set; }
    public string? KishuCdBefore { get; set; }
    public string? KishuNameBefore { get; set; }
    public string? MinaraiCdBefore { get; set; }
}

/// <summary>コース変更 (CC)。Id = レースID + 発表時刻。</summary>
public class CC : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string? HappyoTime { get; set; }
    /// <summary>変更後距離 (4桁文字列)。</summary>
    public string? Kyori { get; set; }
    public string? TrackCd { get; set; }
    public string? KyoriBefore { get; set; }
    public string? TrackCdBefore { get; set; }
    public string? JiyuCd { get; set; }
}

/// <summary>天候馬場状態 (WE)。Id = 開催ID(年月日+場+回+日) + 発表時刻。</summary>
public class WE : JvRecordBase
{
    /// <summary>開催ID (年月日+場+回+日)。</summary>
    public string MeetingId { get; set; } = "";
    public int RaceDate { get; set; }
    public string? HappyoTime { get; set; }
    public string? TenkoCd { get; set; }
    public string? SibaBabaCd { get; set; }
    public string? DirtBabaCd { get; set; }
}

/// <summary>発走時刻変更 (TC)。Id = レースID + 発表時刻。</summary>
public class TC : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string? HappyoTime { get; set; }
    /// <summary>変更後発走時刻 (hhmm)。</summary>
    public string? HassoTime { get; set; }
    public string? HassoTimeBefore { get; set; }
}

/// <summary>重勝式 (WIN5) (WF)。Id = 開催年月日 (yyyyMMdd)。</summary>
public class WF : JvRecordBase
{
    public int RaceDate { get; set; }
    /// <summary>対象5レースのレースID（カンマ区切り）。</summary>
    public string? RaceIds { get; set; }
    /// <summary>キャリーオーバー（初期）(円)。</summary>
    public long CarryoverAmountInitial { get; set; }
    public long CarryoverAmountRemaining { get; set; }
    public long HatsubaiHyo { get; set; }
    /// <summary>的中組番 (5レースの馬番をハイフン連結, 未確定は空)。</summary>
    public string? PayoutKumiban { get; set; }
    public long PayoutAmount { get; set; }
    public long TekichuHyo { get; set; }
}

/// <summary>WIN5 対象レース (WF から導く行)。</summary>
public class Win5Race
{
    /// <summary>1-5。</summary>
    public int RaceIndex { get; set; }
    public string RaceId { get; set; } = "";
}
