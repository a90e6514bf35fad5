/*
 * Builds an 18-slot text fingerprint of the horse weight, weight change and first-run value used
 * as prediction input, and later checks an announced weight record against it. Create reads each
 * horse's values from its SE record first and falls back to the WH record, while
 * MatchesAnnouncement rebuilds the values from the announced WH alone and compares them as text.
 * Slots are joined by ';' and fields by ','. An unknown value is written as '-', a field whose
 * input column was not used as '*', and a horse number with no horse as 'x'. Both sides format
 * numbers with the same invariant-culture Format, so equal numbers give equal text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JvLinkWrapper.Models;

namespace GalreMex.Services.Prediction;

/// <summary>
/// 予測入力に使った馬体重・増減を比較するための推測を含まないfingerprintです。
/// 数値が確定していない場合は値を合成せず、`-`として比較します。
/// 該当馬のいない馬番は`x`、予測入力に使われていない成分は`*`として比較対象に含めません。
/// </summary>
public static class HorseWeightInputFingerprint
{
    /// <summary>
    /// Fixed slot count: Create always writes 18 slots, and MatchesAnnouncement rejects a
    /// fingerprint with any other count.
    /// </summary>
    private const int MaxHorseNumber = 18;
    private const char HorseSeparator = ';';
    private const char FieldSeparator = ',';
    private const string MissingValue = "-";
    private const string IgnoredValue = "*";
    private const string NotPredictionTarget = "x";

    /// <summary>
    /// Each slot holds four fields: weight, difference, first run and IjyoCd. For example, weight
    /// 480, difference -4, a resolved first run of 0 and a null IjyoCd give "480,-4,0,".
    /// </summary>
    public static string Create(
        IReadOnlyList<SE> horses,
        WH horseWeights,
        IReadOnlyCollection<string>? inputColumnNames = null)
    {
        if (horses is null) throw new ArgumentNullException(nameof(horses));

        // A null column list counts every column as used; otherwise any column name that starts
        // with the key (ordinal match) counts.
        var uses馬体重列 = UsesInputColumn(inputColumnNames, "BaTaijyu");
        var uses増減列 = UsesInputColumn(inputColumnNames, "ZogenSa");
        var usesIsFirstRun = UsesInputColumn(inputColumnNames, "IsFirstRun");
        // Null horses and numbers outside 1..18 are dropped; for a duplicated Umaban only the
        // first horse in list order is kept.
        var sesByHorseNumber = horses
            .Where(horse => horse is not null && horse.Umaban is >= 1 and <= MaxHorseNumber)
            .GroupBy(horse => horse.Umaban)
            .ToDictionary(group => group.Key, group => group.First());

        var parts = new string[MaxHorseNumber];
        for (var horseNumber = 1; horseNumber <= MaxHorseNumber; horseNumber++)
        {
            sesByHorseNumber.TryGetValue(horseNumber, out var horse);
            // TryGetValue leaves horse null for an absent number, which marks the slot 'x'.
            if (horse is null)
            {
                parts[horseNumber - 1] = NotPredictionTarget;
                continue;
            }

            // The difference comes from the same record as the weight; once SE has a weight, SE's
            // ZogenSa is used even when it is null.
            var seSuppliedWeight = horse.BaTaijyu.HasValue;
            var weight = horse.BaTaijyu ?? ParseWeight(horseWeights, horseNumber);
            var difference = seSuppliedWeight
                ? horse.ZogenSa
                : ParseDifference(horseWeights, horseNumber);
            var firstRun = ResolveFirstRunFromSeOrWh(horse, horseWeights);
            // Unused columns become '*' and are skipped when matching; IjyoCd is always written,
            // as an empty string when null.
            parts[horseNumber - 1] = string.Join(
                FieldSeparator,
                Format(weight, uses馬体重列),
                Format(difference, uses増減列),
                Format(firstRun, usesIsFirstRun),
                horse.IjyoCd ?? string.Empty);
        }

        return string.Join(HorseSeparator, parts);
    }

    /// <summary>
    /// 通知された馬体重がfingerprintと一致するかを返す。
    /// 予測済みの行に保持したfingerprintだけを比較するため、現在のレース情報には依存しません。
    /// </summary>
    public static bool MatchesAnnouncement(
        string? predictedFingerprint,
        WH announcedHorseWeights)
    {
        // A blank fingerprint or a null announcement never matches.
        if (string.IsNullOrWhiteSpace(predictedFingerprint) || announcedHorseWeights is null) return false;
        var fields = predictedFingerprint.Split(HorseSeparator);
        if (fields.Length != MaxHorseNumber) return false;

        var comparedAnyDeterminedValue = false;
        for (var horseNumber = 1; horseNumber <= MaxHorseNumber; horseNumber++)
        {
            var expected = fields[horseNumber - 1];
            // Slots that had no horse are not compared with the announcement.
            if (string.Equals(expected, NotPredictionTarget, StringComparison.Ordinal)) continue;

            var parts = expected.Split(FieldSeparator);
            // Any slot that does not split into exactly four fields makes the whole match fail.
            if (parts.Length != 4) return false;

            var announcedWeight = ParseWeight(announcedHorseWeights, horseNumber);
            var announcedDifference = ParseDifference(announcedHorseWeights, horseNumber);
            // First run is rebuilt from the announced weight and difference kind together with the
            // IjyoCd stored in the fingerprint.
            var firstRun = ResolveFirstRun(
                announcedWeight,
                ClassifyDifference(announcedHorseWeights, horseNumber),
                parts[3]);
            if (!MatchesField(parts[0], announcedWeight, ref comparedAnyDeterminedValue) ||
                !MatchesField(parts[1], announcedDifference, ref comparedAnyDeterminedValue) ||
                !MatchesField(parts[2], firstRun, ref comparedAnyDeterminedValue))
            {
                return false;
            }
        }

        // True only if at least one field was compared. A fingerprint of only 'x' and '*' never
        // matches. A stored '-' counts as compared and matches only an announced null.
        return comparedAnyDeterminedValue;
    }

    private static int? ParseWeight(WH horseWeights, int horseNumber)
    {
        return horseWeights is null
            ? null
            : HorseWeightFields.ParseWeight(horseWeights.GetWeightString(horseNumber));
    }

    private static int? ParseDifference(WH horseWeights, int horseNumber)
    {
        return horseWeights is null
            ? null
            : HorseWeightFields.ParseDiff(
                horseWeights.GetWeightDiffSignString(horseNumber),
                horseWeights.GetWeightDiffString(horseNumber));
    }

    private static WeightDiffKind ClassifyDifference(WH horseWeights, int horseNumber)
    {
        return HorseWeightFields.ClassifyDiff(
            horseWeights.GetWeightDiffSignString(horseNumber),
            horseWeights.GetWeightDiffString(horseNumber));
    }

    /// <summary>
    /// SE values are tried first; if SE has no weight or its kind is None or Unmeasurable, the WH
    /// values for the same horse number are used, and a null WH gives null.
    /// </summary>
    private static int? ResolveFirstRunFromSeOrWh(SE horse, WH horseWeights)
    {
        var seFirstRun = ResolveFirstRun(horse.BaTaijyu, horse.ZogenSaKind, horse.IjyoCd);
        if (seFirstRun is not null) return seFirstRun;
        return horseWeights is null
            ? null
            : ResolveFirstRun(
                ParseWeight(horseWeights, horse.Umaban),
                ClassifyDifference(horseWeights, horse.Umaban),
                horse.IjyoCd);
    }

    /// <summary>
    /// 初出走値を、馬体重・増減から復元する。
    /// 導出不能なら<c>null</c>を返し、推測値をfingerprintに入れない
    /// </summary>
    private static int? ResolveFirstRun(int? weight, WeightDiffKind kind, string? ijyoCd)
    {
        // With no weight, or with a difference kind of None or Unmeasurable, no 0/1 value is
        // guessed.
        if (weight is null || kind is WeightDiffKind.None or WeightDiffKind.Unmeasurable) return null;
        return HorseWeightFields.IsFirstRun(kind, ijyoCd) ? 1 : 0;
    }

    private static bool UsesInputColumn(IReadOnlyCollection<string>? inputColumnNames, string columnKey)
    {
        return inputColumnNames is null ||
               inputColumnNames.Any(column => column.StartsWith(columnKey, StringComparison.Ordinal));
    }

    private static bool MatchesField(string predictedValue, int? announcedValue, ref bool compared)
    {
        // An ignored field matches without setting the compared flag.
        if (string.Equals(predictedValue, IgnoredValue, StringComparison.Ordinal)) return true;
        compared = true;
        return string.Equals(predictedValue, Format(announcedValue), StringComparison.Ordinal);
    }

    private static string Format(int? value, bool included = true) => included ? Format(value) : IgnoredValue;

    private static string Format(int? value)
    {
        // Null becomes '-', and numbers use invariant culture so that stored and announced text
        // compare equal.
        return value?.ToString(CultureInfo.InvariantCulture) ?? MissingValue;
    }
}
