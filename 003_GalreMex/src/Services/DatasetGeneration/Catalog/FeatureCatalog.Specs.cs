/*
 * Defines every raw feature as a spec that pairs a training extractor, which reads the recorded
 * race and horse rows, with a serving extractor, which prefers pre-race changes (jockey, course,
 * weather, scratched horses) and falls back to the separate weight record WH when SE has no
 * weight. The private helpers below serve both sides: they divide raw tenths into decimals, look
 * up the jockey change by horse number, and turn unusable raw values into null or 0. The list
 * built here is read by the static fields in the other part of the class, so its order and keys
 * drive lookup, key order and the version hash.
 */
using System;
using System.Collections.Generic;
using JvLinkWrapper.Enums;
using JvLinkWrapper.Models;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.Services.WeeklyPrediction.Models;

namespace GalreMex.Services.DatasetGeneration.Catalog;

public static partial class FeatureCatalog
{
   /// <summary>
   /// Raw place-odds values at or above this floor are rejected by GetPlaceOddsMin and
   /// GetPlaceOddsMax, as are zero and negatives; only values strictly between 0 and this floor are
   /// divided by 10.
   /// </summary>
   private const int InvalidPlaceOddsRawFloor = int.MaxValue - 4;

   /// <summary>
   /// Entry order here becomes the order of AllKeys and of the version hash, so reordering entries
   /// changes the catalog version. Both place-odds serve extractors return null. Barei goes through
   /// ParseInt, so a blank or non-numeric age becomes 0 rather than null. In the Kyori serve
   /// extractor, a non-empty course-change value that does not parse also becomes 0 instead of
   /// falling back to the race distance.
   /// </summary>
   private static IReadOnlyList<FeatureSpec> BuildSpecs() => new List<FeatureSpec>
   {
      // ===== 識別子 (Nominal) =====
      new("RaceId", ScaleType.Nominal,
         t => t.Horse.RaceId,
         s => s.Horse.RaceId,
         isIdentifier: true),

      new("KettoNum", ScaleType.Nominal,
         t => t.Horse.KettoNum,
         s => s.Horse.KettoNum,
         isIdentifier: true),

      new("Umaban", ScaleType.Ordinal,
         t => t.Horse.Umaban,
         s => s.Horse.Umaban,
         isIdentifier: true),

      new("Wakuban", ScaleType.Ordinal,
         t => t.Horse.Wakuban,
         s => s.Horse.Wakuban),

      new("Bamei", ScaleType.Nominal,
         t => t.Horse.Bamei?.Trim(),
         s => s.Horse.Bamei?.Trim()),

      // ===== 馬属性 (Nominal / Ordinal / Ratio) =====
      new("SexCd", ScaleType.Nominal,
         t => t.Horse.SexCd,
         s => s.Horse.SexCd),

      new("Barei", ScaleType.Ordinal,
         t => ParseInt(t.Horse.Barei),
         s => ParseInt(s.Horse.Barei)),

      new("KeiroCd", ScaleType.Nominal,
         t => t.Horse.KeiroCd,
         s => s.Horse.KeiroCd),

      new("BaTaijyu", ScaleType.Ratio,
         t => t.Horse.BaTaijyu,
         s => GetHorseWeightFromSeOrWh(s.Horse, s.HorseWeight),
         false, false, true, false),

      new("ZogenSa", ScaleType.Ratio,
         t => t.Horse.ZogenSa,
         s => GetWeightDiffFromSeOrWh(s.Horse, s.HorseWeight),
         false, false, true, false,
         IsNeverMissing),

      new("Futan", ScaleType.Ratio,
         t => t.Horse.Futan / 10.0,
         s =>
         {
            // The raw value is divided by 10, so 550 becomes 55.0; a jockey change overrides it
            // only when its own Futan is positive, otherwise the SE value is used.
            var jc = ResolveJockeyChange(s.Horse, s.Changes);
            return jc != null && jc.Futan > 0 ? jc.Futan / 10.0 : s.Horse.Futan / 10.0;
         }),

      new("KisyuCode", ScaleType.Nominal,
         t => t.Horse.KisyuCode,
         s =>
         {
            // A jockey change supplies the code only when it is non-empty and not the
            // KishuCdSentinel placeholder; otherwise the SE jockey code stays.
            var jc = ResolveJockeyChange(s.Horse, s.Changes);
            return jc != null && !string.IsNullOrEmpty(jc.KishuCd) && jc.KishuCd != KishuCdSentinel
               ? jc.KishuCd
               : s.Horse.KisyuCode;
         }),

      new("ChokyosiCode", ScaleType.Nominal,
         t => t.Horse.ChokyosiCode,
         s => s.Horse.ChokyosiCode),

      new("TozaiCd", ScaleType.Nominal,
         t => t.Horse.TozaiCd,
         s => s.Horse.TozaiCd),

      new("BanusiCode", ScaleType.Nominal,
         t => t.Horse.BanusiCode,
         s => s.Horse.BanusiCode),

      new("Ninki", ScaleType.Ordinal,
         t => t.Horse.Ninki, s => s.Horse.Ninki,
         false, true),

      new("Blinker", ScaleType.Nominal,
         t => t.Horse.Blinker,
         s => s.Horse.Blinker),

      new("MinaraiCd", ScaleType.Nominal,
         t => t.Horse.MinaraiCd,
         s => ResolveMinaraiCd(s.Horse, s.Changes)),

      // ===== オッズ/結果系 (Ratio / Ordinal) =====
      new("FinalOdds", ScaleType.Ratio,
         t => t.Horse.Odds / 10.0,
         s => s.Horse.Odds / 10.0,
         true, true, false, true,
         IsFinalOddsMissing),

      new("ActualRank", ScaleType.Ordinal,
         t => t.Horse.KakuteiJyuni,
         s => s.Horse.KakuteiJyuni,
         true, true),

      new("Time", ScaleType.Ratio,
         t => t.Horse.Time / 10.0, s => s.Horse.Time / 10.0,
         true, true),

      new("HaronTimeL3", ScaleType.Ratio,
         t => GetHaronTimeL3(t.Horse), s => GetHaronTimeL3(s.Horse),
         false, true),

      // ===== 複勝オッズ (Ratio) =====
      new("FinalPlaceOddsMin", ScaleType.Ratio,
         t => GetPlaceOddsMin(t.Odds, t.Horse.Umaban),
         _ => null,
         true, false, false, true),

      new("FinalPlaceOddsMax", ScaleType.Ratio,
         t => GetPlaceOddsMax(t.Odds, t.Horse.Umaban),
         _ => null,
         true, false, false, true),

      // ===== レース属性 (Context) =====
      new("JyoCd", ScaleType.Nominal,
         t => t.Race.JyoCd,
         s => s.Race.JyoCd),

      new("Kyori", ScaleType.Ratio,
         t => t.Race.Kyori,
         s => { var cc = s.Changes?.CourseChange; return cc != null && !string.IsNullOrEmpty(cc.Kyori) ? ParseInt(cc.Kyori) : s.Race.Kyori; }),

      new("TrackCd", ScaleType.Nominal,
         t => t.Race.TrackCd,
         s => { var cc = s.Changes?.CourseChange; return cc != null && !string.IsNullOrEmpty(cc.TrackCd) ? cc.TrackCd : s.Race.TrackCd; }),

      new("GradeCd", ScaleType.Nominal,
         t => ColumnKeys.NormalizeGradeCd(t.Race.GradeCd),
         s => ColumnKeys.NormalizeGradeCd(s.Race.GradeCd)),

      new("TenkoCd", ScaleType.Nominal,
         t => t.Race.TenkoCd,
         s => { var wx = s.Changes?.Weather; return wx != null && !string.IsNullOrEmpty(wx.TenkoCd) ? wx.TenkoCd : s.Race.TenkoCd; }),

      new("SibaBabaCd", ScaleType.Nominal,
         t => t.Race.SibaBabaCd,
         s => { var wx = s.Changes?.Weather; return wx != null && !string.IsNullOrEmpty(wx.SibaBabaCd) ? wx.SibaBabaCd : s.Race.SibaBabaCd; }),

      new("DirtBabaCd", ScaleType.Nominal,
         t => t.Race.DirtBabaCd,
         s => { var wx = s.Changes?.Weather; return wx != null && !string.IsNullOrEmpty(wx.DirtBabaCd) ? wx.DirtBabaCd : s.Race.DirtBabaCd; }),

      new("SyussoTosu", ScaleType.Ratio,
         t => t.Race.SyussoTosu,
         s => ResolveSyussoTosu(in s)),

      // ===== その他 (Ratio) =====
      new("MinaraiGenryo", ScaleType.Ratio,
         t => (double)GetMinaraiWeightReductionKg(t.Horse.MinaraiCd),
         s => (double)GetMinaraiWeightReductionKg(ResolveMinaraiCd(s.Horse, s.Changes))),

      new("IsFirstRun", ScaleType.Ratio,
         t => GetFirstRunFromSe(t.Horse),
         s => GetFirstRunFromSeOrWh(s.Horse, s.HorseWeight),
         false, false, true, false,
         IsNeverMissing)
   };

   /// <summary>出走頭数: 公表値 → 推論時の出走馬数 → 登録頭数から取消馬を除いた数 の順に採用する。</summary>
   private static object? ResolveSyussoTosu(in ServeFeatureContext context)
   {
      // The published starter count wins when positive; a zero there falls through to the runner
      // count known at serve time.
      if (context.Race.SyussoTosu > 0)
         return context.Race.SyussoTosu;

      if (context.RunnerCount is > 0)
         return context.RunnerCount.Value;

      var torokuTosu = context.Race.TorokuTosu;
      if (torokuTosu > 0)
      {
         // Example: 16 registered with 2 scratched gives 14; an absent change set counts as no
         // scratches, and 16 registered with 16 scratched gives 0, which falls through to null.
         var remaining = torokuTosu - (context.Changes?.ScratchedHorses?.Count ?? 0);
         if (remaining > 0)
            return remaining;
      }

      return null;
   }

   /// <summary>
   /// Treats every value, null included, as present, so a null from the ZogenSa or IsFirstRun
   /// extractors is not flagged as missing by this rule.
   /// </summary>
   private static bool IsNeverMissing(object? value) => false;

   /// <summary>
   /// Null and non-positive double or int odds count as missing; a value of any other type counts
   /// as present.
   /// </summary>
   private static bool IsFinalOddsMissing(object? value) => value switch
   {
      null => true,
      double d when d <= 0 => true,
      int i => i <= 0,
      _ => false,
   };

   private static object? GetHaronTimeL3(SE horse)
   {
      // Only a Valid kind is used, so HaronTimeL3.Value is read only after this check; raw 345
      // becomes 34.5.
      if (horse.HaronTimeL3Kind != HaronTimeKind.Valid)
         return null;
      return horse.HaronTimeL3.Value / 10.0;
   }

   /// <summary>
   /// Null, empty and non-numeric strings all give 0, so callers cannot tell a parsed zero from an
   /// absent value.
   /// </summary>
   private static int ParseInt(string? value)
      => !string.IsNullOrEmpty(value) && int.TryParse(value, out var result) ? result : 0;

   private static object? GetPlaceOddsMin(O1? o1, int umaban)
   {
      // Without an O1 odds record there are no place odds; the horse number selects the entry, and
      // raw 15 becomes 1.5.
      if (o1 == null)
         return null;
      var raw = o1.GetFukushoMinOddsRaw(umaban);
      if (raw.HasValue && raw.Value > 0 && raw.Value < InvalidPlaceOddsRawFloor)
         return raw.Value / 10.0;
      return null;
   }

   private static object? GetPlaceOddsMax(O1? o1, int umaban)
   {
      if (o1 == null)
         return null;
      // Same bounds and scaling as the minimum, applied to the upper place odds.
      var raw = o1.GetFukushoMaxOddsRaw(umaban);
      if (raw.HasValue && raw.Value > 0 && raw.Value < InvalidPlaceOddsRawFloor)
         return raw.Value / 10.0;
      return null;
   }

   private static JC? ResolveJockeyChange(SE horse, RaceChanges? changes)
   {
      JC? jc = null;
      // The lookup is keyed by horse number and is skipped for a non-positive number or an absent
      // change set; with no entry the result stays null, and every jockey-based override then
      // falls back to SE.
      if (changes?.JockeyChanges != null && horse.Umaban > 0)
         changes.JockeyChanges.TryGetValue(horse.Umaban, out jc);
      return jc;
   }

   /// <summary>
   /// The raw apprentice code is parsed and mapped to a weight reduction in kilograms; the serve
   /// side passes the change-adjusted code, so it matches MinaraiCd.
   /// </summary>
   private static int GetMinaraiWeightReductionKg(string? minaraiCd)
      => ApprenticeCodeExtensions.GetWeightReductionKg(ApprenticeCodeExtensions.ParseFromJvData(minaraiCd));

   private static string? ResolveMinaraiCd(SE horse, RaceChanges? changes)
   {
      var jc = ResolveJockeyChange(horse, changes);
      // A changed jockey's apprentice code replaces the SE code only when it is non-empty.
      return jc != null && !string.IsNullOrEmpty(jc.MinaraiCd) ? jc.MinaraiCd : horse.MinaraiCd;
   }

   private static int? ToFirstRunFlag(int? weight, WeightDiffKind kind, string? ijyoCd)
   {
      // No weight, or a diff kind of None or Unmeasurable, gives null; otherwise
      // HorseWeightFields.IsFirstRun returns 1 or 0 from the diff kind and IjyoCd.
      if (!weight.HasValue || kind == WeightDiffKind.None || kind == WeightDiffKind.Unmeasurable)
         return null;
      return HorseWeightFields.IsFirstRun(kind, ijyoCd) ? 1 : 0;
   }

   private static int? GetFirstRunFromSe(SE horse)
      => ToFirstRunFlag(horse.BaTaijyu, horse.ZogenSaKind, horse.IjyoCd);

   private static int? GetFirstRunFromSeOrWh(SE horse, WH? horseWeight)
   {
      var fromSe = GetFirstRunFromSe(horse);
      // SE wins whenever it yields a flag; WH is consulted only when SE gives null and the horse
      // number is positive, because WH strings are read by horse number.
      if (fromSe.HasValue)
         return fromSe;
      if (horseWeight == null || horse.Umaban <= 0)
         return null;
      return ToFirstRunFlag(
         HorseWeightFields.ParseWeight(horseWeight.GetWeightString(horse.Umaban)),
         HorseWeightFields.ClassifyDiff(horseWeight.GetWeightDiffSignString(horse.Umaban), horseWeight.GetWeightDiffString(horse.Umaban)),
         horse.IjyoCd);
   }

   private static int? GetHorseWeightFromSeOrWh(SE horse, WH? horseWeight)
   {
      // The SE weight takes precedence; WH strings are parsed only as a fallback.
      if (horse.BaTaijyu.HasValue)
         return horse.BaTaijyu;
      if (horseWeight != null && horse.Umaban > 0)
         return HorseWeightFields.ParseWeight(horseWeight.GetWeightString(horse.Umaban));
      return null;
   }

   private static int? GetWeightDiffFromSeOrWh(SE horse, WH? horseWeight)
   {
      // The diff follows SE whenever SE has a weight, even if ZogenSa is null, so the serve-time
      // weight and diff always come from the same record.
      if (horse.BaTaijyu.HasValue)
         return horse.ZogenSa;
      if (horseWeight != null && horse.Umaban > 0)
         return HorseWeightFields.ParseDiff(horseWeight.GetWeightDiffSignString(horse.Umaban), horseWeight.GetWeightDiffString(horse.Umaban));
      return null;
   }
}
