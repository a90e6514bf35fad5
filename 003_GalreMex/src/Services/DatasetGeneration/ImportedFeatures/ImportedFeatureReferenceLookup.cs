/*
 * Holds two read-only maps, one from ketto number to horse name and one from race id to race name
 * and 8-digit date, and answers display lookups from them. Every getter returns an empty string
 * when the key is null or empty or has no entry, so callers never get null. Empty is one shared
 * instance with no entries.
 */
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures
{
    /// <summary>
    /// 共通特徴量の参考情報（馬名・レース名・レース開催年月日）の解決済みルックアップ。
    /// ファイル内に保存する生データには含めず、画面表示のときにのみ取得する。
    /// </summary>
    public sealed class ImportedFeatureReferenceLookup
    {
        public ImportedFeatureReferenceLookup(
            IReadOnlyDictionary<string, string> horseNamesByKettoNum,
            IReadOnlyDictionary<string, (string RaceName, int RaceDate)> racesByRaceId)
        {
            HorseNamesByKettoNum = horseNamesByKettoNum;
            RacesByRaceId = racesByRaceId;
        }

        public IReadOnlyDictionary<string, string> HorseNamesByKettoNum { get; }

        public IReadOnlyDictionary<string, (string RaceName, int RaceDate)> RacesByRaceId { get; }

        public string GetHorseName(string kettoNum)
        {
            if (string.IsNullOrEmpty(kettoNum)) return string.Empty;
            // Key matching follows the comparer of the dictionary passed in; the resolver builds
            // its dictionaries with ordinal comparison.
            return HorseNamesByKettoNum.TryGetValue(kettoNum, out var name) ? name : string.Empty;
        }

        public string GetRaceName(string raceId)
        {
            if (string.IsNullOrEmpty(raceId)) return string.Empty;
            return RacesByRaceId.TryGetValue(raceId, out var race) ? race.RaceName : string.Empty;
        }

        /// <summary>レースの開催日付（8桁整数）を "yyyyMMdd" 形式で返す。値が10000101未満なら空文字。</summary>
        public string GetRaceDateDisplay(string raceId)
        {
            if (string.IsNullOrEmpty(raceId)) return string.Empty;
            if (!RacesByRaceId.TryGetValue(raceId, out var race)) return string.Empty;
            // A stored date of 20240315 passes and prints "20240315"; 0 or any value below
            // 10000101 is treated as no date and shows empty.
            if (race.RaceDate < 10000101) return string.Empty;
            return race.RaceDate.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared instance with no entries; the resolver returns it when there is nothing to
        /// resolve.
        /// </summary>
        public static ImportedFeatureReferenceLookup Empty { get; } = new(
            new Dictionary<string, string>(),
            new Dictionary<string, (string, int)>());
    }
}
