// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Master records (UM, KS, CH, HN, BT, CK) and the JSON shapes kept inside UM.
using System.ComponentModel.DataAnnotations.Schema;
using JvLinkWrapper.Enums;

namespace JvLinkWrapper.Models;

/// <summary>競走馬マスタ (UM)。Id = 血統登録番号。</summary>
public class UM : JvRecordBase
{
    public string KettoNum { get; set; } = "";
    /// <summary>競走馬抹消区分 ("0":現役 "1":抹消)。</summary>
    public string? DelKubun { get; set; }
    /// <summary>生年月日 (yyyyMMdd)。</summary>
    public string? Birthday { get; set; }
    public string? BaName { get; set; }
    public string? BaNameEng { get; set; }
    /// <summary>馬記号コード。</summary>
    public string? UmaKigoCd { get; set; }
    public string? SexCd { get; set; }
    /// <summary>毛色コード。</summary>
    public string? KeisokuCd { get; set; }
    /// <summary>3代血統 (14頭) の JSON 配列。</summary>
    public string? Blood3daiJson { get; set; }
    public string? TozaiCd { get; set; }
    public string? ChokyoshiCode { get; set; }
    public string? ChokyoshiName { get; set; }
    public string? BreederCode { get; set; }
    public string? BreederName { get; set; }
    public string? SanchiName { get; set; }
    public string? OwnerCode { get; set; }
    public string? OwnerName { get; set; }
    /// <summary>平地本賞金累計 (百円単位)。</summary>
    public long HeichiHonsho { get; set; }
    /// <summary>障害本賞金累計 (百円単位)。</summary>
    public long SyogaiHonsho { get; set; }
    /// <summary>総合着回数 (ChakuKaisu) の JSON。</summary>
    public string? SogoChakuKaisuJson { get; set; }
    /// <summary>条件別着回数 (25件の ChakuKaisu) の JSON 配列。</summary>
    public string? KakushuChakuKaisuJson { get; set; }
    /// <summary>脚質傾向 (KyakushitsuKeikou) の JSON。</summary>
    public string? KyakushitsuKeikouJson { get; set; }

    [NotMapped]
    public HorseSymbolCode HorseSymbol => HorseSymbolCodeExtensions.ParseFromJvData(UmaKigoCd);
}

/// <summary>着回数 (1着〜5着・着外)。</summary>
public class ChakuKaisu
{
    public int Chaku1 { get; set; }
    public int Chaku2 { get; set; }
    public int Chaku3 { get; set; }
    public int Chaku4 { get; set; }
    public int Chaku5 { get; set; }
    public int ChakuGai { get; set; }
}

/// <summary>脚質傾向 (逃げ・先行・差し・追込の回数)。</summary>
public class KyakushitsuKeikou
{
    public int Nige { get; set; }
    public int Senko { get; set; }
    public int Sashi { get; set; }
    public int Oikomi { get; set; }
}

/// <summary>3代血統の1頭。</summary>
public class Blood3dai
{
    public string? HansyokuNum { get; set; }
    public string? BaName { get; set; }
}

/// <summary>騎手マスタ (KS)。Id = 騎手コード。</summary>
public class KS : JvRecordBase
{
    public string KishuCode { get; set; } = "";
    public string? DelKubun { get; set; }
    public string? KishuName { get; set; }
    public string? KishuNameRyaku { get; set; }
    public string? TozaiCd { get; set; }
    public string? MinaraiCd { get; set; }
}

/// <summary>調教師マスタ (CH)。Id = 調教師コード。</summary>
public class CH : JvRecordBase
{
    public string ChokyosiCode { get; set; } = "";
    public string? DelKubun { get; set; }
    public string? ChokyosiName { get; set; }
    public string? ChokyosiRyakusyo { get; set; }
    public string? TozaiCd { get; set; }
}

/// <summary>生産者マスタ (HN)。Id = 生産者コード。</summary>
public class HN : JvRecordBase
{
    public string BreederCode { get; set; } = "";
    public string? BreederName { get; set; }
    public string? Address { get; set; }
}

/// <summary>繁殖馬マスタ (BT)。Id = 繁殖登録番号。</summary>
public class BT : JvRecordBase
{
    public string HansyokuNum { get; set; } = "";
    public string? Bamei { get; set; }
    public string? KeitoName { get; set; }
}

/// <summary>出走別着度数 (CK)。Id = レースID + 血統登録番号。</summary>
public class CK : JvRecordBase
{
    public string RaceId { get; set; } = "";
    public int RaceDate { get; set; }
    public string KettoNum { get; set; } = "";
    /// <summary>登録レース数（この馬の既出走数）。</summary>
    public int TorokuRaceCount { get; set; }
}

/// <summary>データ種別ごとのセットアップ状態。</summary>
public class DataSpecMetadataDto
{
    public string DataSpec { get; set; } = "";
    public bool IsSetupCompleted { get; set; }
    /// <summary>最後に読み込んだファイルのタイムスタンプ (yyyyMMddHHmmss)。</summary>
    public string? LastFileTimestamp { get; set; }
    /// <summary>セットアップ開始時刻 (yyyyMMddHHmmss)。</summary>
    public string? SetupFromTime { get; set; }
    public DateTime? LastSyncedAt { get; set; }
}
