/*
 * Builds a lookup holding only the race ids and ketto numbers a caller asks for, reading them from
 * the read-only data service in a fresh DI scope. Null inputs count as empty, and empty strings
 * and duplicates are dropped; if both lists end up empty, the shared Empty lookup is returned and
 * no scope is opened. Otherwise horse names and races are fetched one after the other from the
 * same scoped service, with only the needed columns projected and no tracking. The results become
 * ordinal-keyed dictionaries wrapped in a new lookup, and nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures
{
    /// <summary>
    /// <see cref="ImportedFeatureReferenceLookup"/> を解決するサービス。
    /// 生データには馬名・レース名を含めない設計のため、
    /// 画面表示直前にそのページで必要な分だけ取り込みデータベースから解決する。
    /// 解決したルックアップの保持は呼ぶ側の責任であり、本クラスはキャッシュを持たない。
    /// </summary>
    public class ImportedFeatureReferenceResolver : IImportedFeatureReferenceResolver
    {
        private readonly IServiceProvider _serviceProvider;

        public ImportedFeatureReferenceResolver(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// 指定したレースID・血統登録番号だけを対象に、馬名・レース名・開催日付を解決する。
        /// 内部で独立したDIスコープを開始し、完了後に破棄する。
        /// </summary>
        public async Task<ImportedFeatureReferenceLookup> ResolveAsync(
            IReadOnlyCollection<string> raceIds,
            IReadOnlyCollection<string> kettoNums)
        {
            raceIds ??= Array.Empty<string>();
            kettoNums ??= Array.Empty<string>();

            // Example: raceIds ["A", "", "A", null] becomes ["A"].
            var distinctRaceIds = raceIds.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            var distinctKettoNums = kettoNums.Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

            if (distinctRaceIds.Count == 0 && distinctKettoNums.Count == 0)
                return ImportedFeatureReferenceLookup.Empty;

            // The scope is disposed when the method returns, after both queries have finished and
            // their rows have been copied into dictionaries.
            using var scope = _serviceProvider.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

            // Each query is skipped when its key list is empty, so an empty dictionary is used
            // instead of a database call.
            var horseNames = distinctKettoNums.Count == 0
                ? new Dictionary<string, string>()
                : await ResolveHorseNamesAsync(data, distinctKettoNums).ConfigureAwait(false);

            var races = distinctRaceIds.Count == 0
                ? new Dictionary<string, (string RaceName, int RaceDate)>()
                : await ResolveRacesAsync(data, distinctRaceIds).ConfigureAwait(false);

            return new ImportedFeatureReferenceLookup(horseNames, races);
        }

        private static async Task<Dictionary<string, string>> ResolveHorseNamesAsync(
            IAIKeibaReadOnlyData data,
            IReadOnlyList<string> kettoNums)
        {
            // SE は1頭が複数レースに出走するため、マッチする SE（血統登録番号＋馬名＋開催日付のみ射影）を取得し
            // アプリ側で血統登録番号ごとに最も新しい開催日付の馬名を選ぶ。複数レースの全行DTOを具現化しないよう、
            // 必要なカラムだけをサーバー側で射影して取得する。
            var rows = await data.RaceHorses
                .AsNoTracking()
                .Where(se => kettoNums.Contains(se.KettoNum))
                .Select(se => new { se.KettoNum, se.Bamei, se.RaceDate })
                .ToListAsync()
                .ConfigureAwait(false);

            // Example: rows (X, "Old", 20200101) and (X, "New", 20230101) yield X → "New". A null
            // name becomes empty. When dates tie, the tied row the query returned first wins.
            return rows
                .GroupBy(r => r.KettoNum, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderByDescending(x => x.RaceDate).First().Bamei ?? string.Empty,
                    StringComparer.Ordinal);
        }

        private static async Task<Dictionary<string, (string RaceName, int RaceDate)>> ResolveRacesAsync(
            IAIKeibaReadOnlyData data,
            IReadOnlyList<string> raceIds)
        {
            // RA（レース情報）から、マッチするレースのレースID・レース名・開催日付のみ射影して取得する。
            var rows = await data.Races
                .AsNoTracking()
                .Where(r => raceIds.Contains(r.Id))
                .Select(r => new { r.Id, r.Hondai, r.RaceDate })
                .ToListAsync()
                .ConfigureAwait(false);

            // Race ids with no matching row are left out, so the lookup shows empty for them. Two
            // rows with the same Id would make ToDictionary throw.
            return rows.ToDictionary(
                r => r.Id,
                r => (r.Hondai ?? string.Empty, r.RaceDate),
                StringComparer.Ordinal);
        }
    }
}
