/*
 * Converts one SE record, optionally paired with its RA record, into display-ready values for a
 * single past-race row. All work happens once in the constructor, and every property is get-only.
 * The one-argument constructor passes a null RA to the two-argument one. With no RA, the
 * race-level fields (name, course, grade, field size, weather, going, weight class) fall back to
 * placeholders. Per-horse fields always come from SE, mostly through shared converter and display
 * helpers. FormatTsuukaJyuni builds the corner-position string.
 */
using System;
using System.Collections.Generic;
using GalreMex.Services.ModelConfig;
using JvLinkWrapper.Models;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Contracts.Utils;
using Nordatra.WpfFoundation.Formatting;

namespace GalreMex.ViewModels
{
    /// <summary>
    /// 1レース分の馬の成績データ。
    /// </summary>
    public class HorseRaceResultItem
    {
        /// <summary>レース年月日（yyyy/MM/dd表示）</summary>
        public string RaceDateFormatted { get; }

        /// <summary>場名</summary>
        public string JyoName { get; }

        /// <summary>R（レース番号）</summary>
        public int RaceNum { get; }

        /// <summary>レース名（競走名本題。RA側から取得）</summary>
        public string RaceName { get; }

        /// <summary>コース（RA側から取得）</summary>
        public string CourseInfo { get; }

        /// <summary>グレード（RA側から取得）</summary>
        public string GradeText { get; }

        /// <summary>頭数（RA側から取得）</summary>
        public int SyussoTosu { get; }

        /// <summary>天候</summary>
        public string TenkoText { get; }

        /// <summary>馬場</summary>
        public string BabaText { get; }

        /// <summary>斤量区分（RA.JyuryoCdから取得）</summary>
        public string JyuryoText { get; }

        /// <summary>枠番</summary>
        public int Wakuban { get; }

        /// <summary>馬番</summary>
        public int Umaban { get; }

        /// <summary>着順</summary>
        public int KakuteiJyuni { get; }

        /// <summary>異常区分（空文字=正常、表示用テキスト）</summary>
        public string IjyoText { get; }

        /// <summary>入線順位</summary>
        public int NyusenJyuni { get; }

        /// <summary>着差表示</summary>
        public string ChakusaText { get; }

        /// <summary>着差表示（P）</summary>
        public string ChakusaPText { get; }

        /// <summary>走破タイム</summary>
        public string TimeFormatted { get; }

        /// <summary>タイム差</summary>
        public string TimeDiffFormatted { get; }

        /// <summary>走破タイム記録（レコード更新区分=2なら"R"、それ以外は空文字）</summary>
        public string RecordText { get; }

        /// <summary>上がり3ハロンタイム</summary>
        public string L3Formatted { get; }

        /// <summary>上がり4ハロンタイム</summary>
        public string L4Formatted { get; }

        /// <summary>脚質判定</summary>
        public string KyakusituText { get; }

        /// <summary>通過順位</summary>
        public string TsuukaJyuni { get; }

        /// <summary>負担重量</summary>
        public string FutanFormatted { get; }

        /// <summary>馬体重</summary>
        public int? BaTaijyu { get; }

        /// <summary>増減差</summary>
        public string ZogenSaFormatted { get; }

        /// <summary>確定単勝</summary>
        public string OddsFormatted { get; }

        /// <summary>人気</summary>
        public int Ninki { get; }

        /// <summary>騎手略称</summary>
        public string KisyuRyakusyo { get; }

        /// <summary>見習区分の表示用シンボル</summary>
        public string MinaraiText { get; }

        /// <summary>調教師略称</summary>
        public string ChokyosiName { get; }

        /// <summary>馬齢区分</summary>
        public string Barei { get; }

        /// <summary>ブリンカー装着表示</summary>
        public string BlinkerText { get; }

        /// <summary>馬主略称</summary>
        public string BanusiName { get; }

        /// <summary>本賞金</summary>
        public string HonsyokinFormatted { get; }

        /// <summary>付加賞金</summary>
        public string FukasyokinFormatted { get; }

        /// <summary>DM予想順位（0以下は空文字）</summary>
        public string DmJyuniText { get; }

        /// <summary>DM走破タイム（0以下は空文字）</summary>
        public string DmTimeFormatted { get; }

        /// <summary>
        /// SE単体からアイテムを構築する（後方互換コンストラクタ）。
        /// RA情報が不要な呼び出し箇所向け。レース名・コース等はプレースホルダー表示になる。
        /// </summary>
        public HorseRaceResultItem(SE se)
            : this(se, null)
        {
        }

        /// <summary>
        /// SEとRAからアイテムを構築する。
        /// RAを渡すとレース名・コース・天候・馬場・斤量を解決する。
        /// </summary>
        public HorseRaceResultItem(SE se, RA? ra)
        {
            // SE のプロパティを表示用プロパティに変換する。
            var raceDateInt = se.RaceDate;
            // An 8-character value is split 4-2-2 into yyyy/MM/dd. Any other length, such as a
            // zero date that prints as "0", is shown unchanged.
            var raceDateStr = raceDateInt.ToString();
            RaceDateFormatted = raceDateStr.Length == 8
                ? $"{raceDateStr.Substring(0, 4)}/{raceDateStr.Substring(4, 2)}/{raceDateStr.Substring(6, 2)}"
                : raceDateStr;

            // Venue and race number come from SE, so they are filled even when RA is null.
            JyoName = RaceDataCodeConverter.GetJyoText(se.JyoCd);
            RaceNum = se.RaceNum;

            // RAから解決できる値（レース名・コース・天候・馬場・斤量）。
            if (ra != null)
            {
                // Hondai is preferred. A null or whitespace-only Hondai counts as missing and
                // falls back to DisplayName, then to "-".
                var honDisplay = ra.Hondai?.Trim() ?? "";
                if (!string.IsNullOrEmpty(honDisplay))
                {
                    RaceName = honDisplay;
                }
                else
                {
                    var displayName = ra.DisplayName?.Trim() ?? "";
                    RaceName = !string.IsNullOrEmpty(displayName) ? displayName : "-";
                }

                var trackText = RaceDataCodeConverter.GetTrackText(ra.TrackCd);
                // Distance is appended only when it is positive. For example, 1600 gives the track
                // text followed by "1600", while 0 leaves the track text alone.
                CourseInfo = ra.Kyori > 0 ? $"{trackText}{ra.Kyori}" : trackText;
                GradeText = RaceDataCodeConverter.GetGradeText(ra.GradeCd);
                SyussoTosu = ra.SyussoTosu;
                TenkoText = RaceDataCodeConverter.GetTenkoText(ra.TenkoCd);

                // 馬場状態: 芝の場合は芝馬場状態コード、それ以外(ダート・障害)はダート馬場状態コード
                var babaCd = JvCodeConverter.IsShiba(ra.TrackCd) ? ra.SibaBabaCd : ra.DirtBabaCd;
                BabaText = RaceDataCodeConverter.GetBabaText(babaCd);
                JyuryoText = RaceDataCodeConverter.GetJyuryoText(ra.JyuryoCd);
            }
            else
            {
                // Without RA, GradeText and SyussoTosu are empty and 0 rather than "-", so a blank
                // grade and a zero field size mean "no RA" here.
                RaceName = "-";
                CourseInfo = "-";
                GradeText = "";
                SyussoTosu = 0;
                TenkoText = "-";
                BabaText = "-";
                JyuryoText = "-";
            }

            Wakuban = se.Wakuban;
            Umaban = se.Umaban;
            KakuteiJyuni = se.KakuteiJyuni;

            // 異常区分コード（JV-Link生値 → AbnormalCode → enum .GetName() で名称取得）
            var ijyoCode = AbnormalCodeExtensions.ParseFromJvData(se.IjyoCd);
            // A None code gives an empty string, so a normal finish shows nothing in this column.
            IjyoText = ijyoCode != AbnormalCode.None ? ijyoCode.GetName() : "";
            NyusenJyuni = se.NyusenJyuni;
            // A null or blank code skips the converter and yields an empty string. The same rule
            // applies to the P variant on the next line.
            ChakusaText = !string.IsNullOrWhiteSpace(se.ChakusaCd) ? JvCodeConverter.GetChakusaDisplay(se.ChakusaCd) : "";
            ChakusaPText = !string.IsNullOrWhiteSpace(se.ChakusaCdP) ? JvCodeConverter.GetChakusaDisplay(se.ChakusaCdP) : "";
            TimeFormatted = RaceDataCodeConverter.FormatTime(se.Time);
            TimeDiffFormatted = TimeDiffDisplay.Format(se.TimeDiffKind, se.TimeDiff);
            // Only the exact code "2" produces "R". Every other value, including null, yields an
            // empty string.
            RecordText = se.RecordUpKubun == "2" ? "R" : "";
            L3Formatted = HaronTimeDisplay.Format(se.HaronTimeL3Kind, se.HaronTimeL3);
            L4Formatted = HaronTimeDisplay.Format(se.HaronTimeL4Kind, se.HaronTimeL4);

            // Codes 1 to 4 map to the four running-style symbols. Blank, null or unknown codes
            // show "-".
            KyakusituText = se.KyakusituKubun switch
            {
                "1" => "逃",
                "2" => "先",
                "3" => "差",
                "4" => "追",
                _ => "-"
            };

            // The four corner positions are collapsed into one string such as "3-3-2".
            TsuukaJyuni = FormatTsuukaJyuni(se.Jyuni1C, se.Jyuni2C, se.Jyuni3C, se.Jyuni4C);

            // 負担重量: 値は0.1kg単位 (例: 550 = 55.0kg)。整数部と小数部(1桁)に分けて表示用文字列を作る。
            FutanFormatted = se.Futan > 0 ? $"{se.Futan / 10}.{se.Futan % 10}" : "-";
            BaTaijyu = se.BaTaijyu;
            ZogenSaFormatted = HorseWeightDisplay.FormatDiff(se.ZogenSaKind, se.ZogenSa, se.IsFirstRun);
            // Odds are in tenths like Futan, using integer division and remainder: 35 gives "3.5"
            // and 1234 gives "123.4". Zero or negative odds show "-".
            OddsFormatted = se.Odds > 0 ? $"{se.Odds / 10}.{se.Odds % 10}" : "-";
            Ninki = se.Ninki;

            // Name fields are trimmed, and a null becomes an empty string instead of "-".
            KisyuRyakusyo = se.KisyuRyakusyo?.Trim() ?? "";
            MinaraiText = se.Apprentice.GetSymbol();
            ChokyosiName = se.ChokyosiRyakusyo?.Trim() ?? "";
            Barei = se.Barei?.Trim() ?? "";
            BlinkerText = BlinkerDisplay.Format(se.BlinkerUsed);
            BanusiName = se.BanusiName?.Trim() ?? "";

            // 本賞金/付加賞金: データ区分で提供有無を判定して整形する。
            HonsyokinFormatted = PrizeMoneyDisplay.Format(se.Honsyokin, se.DataKubun.IsHonsyokinProvided());
            FukasyokinFormatted = PrizeMoneyDisplay.Format(se.Fukasyokin, se.DataKubun.IsFukasyokinProvided());

            // DM予想
            DmJyuniText = se.DmJyuni > 0 ? se.DmJyuni.ToString() : "";
            DmTimeFormatted = se.DmTime > 0 ? RaceDataCodeConverter.FormatTime(se.DmTime) : "";
        }

        /// <summary>
        /// 通過順位の各コーナー(4角まで)の値を"-"区切りで連結する。0は欠損とみなしスキップする。
        /// </summary>
        private static string FormatTsuukaJyuni(int c1, int c2, int c3, int c4)
        {
            // Zero or negative corners are dropped rather than kept as gaps. For example, (5, 0,
            // 4, 2) gives "5-4-2", and all zeros give "-". The joined string therefore does not
            // show which corner a number belongs to.
            var parts = new List<string>();
            if (c1 > 0) parts.Add(c1.ToString());
            if (c2 > 0) parts.Add(c2.ToString());
            if (c3 > 0) parts.Add(c3.ToString());
            if (c4 > 0) parts.Add(c4.ToString());
            return parts.Count > 0 ? string.Join("-", parts) : "-";
        }
    }
}
