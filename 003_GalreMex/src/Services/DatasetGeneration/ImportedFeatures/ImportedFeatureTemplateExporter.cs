/*
 * Writes CSV files for editing or inspecting imported features in two modes: a template with an
 * empty value column, keyed by horse, race or race-horse over a date range, and a dump of the
 * values already imported for one definition. Both modes open a DI scope to resolve
 * IAIKeibaReadOnlyData, query it with no tracking, and build rows as a lazy sequence with key
 * columns first, then reference columns, then the value column. Value exports look up reference
 * data in chunks of ReferenceChunkSize keys, while template exports query the whole date range at
 * once. Every export path ends in WriteCsvAsync, which writes to a sibling .tmp file and moves it
 * onto outputPath only after all rows are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using CsvHelper;
using CsvHelper.Configuration;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.DataExtraction;

using Serilog;

using JvLinkWrapper.Contracts.Utils;

namespace GalreMex.Services.DatasetGeneration.ImportedFeatures;

/// <summary>
/// 取込特徴量の編集用テンプレートの書き出しと、取込み済み値の CSV 書き出しを行う
/// `IImportedFeatureTemplateExporter` の既定実装。
///
/// 鍵列テンプレートは競争データのマスタ (馬名 / 競馬場・レース番号・レース名) を参考列として
/// 引いてから書き出し、値の CSV 書き出しも同じようにマスタを引いて参考列を書き出す。
/// 競争データは読み取りだけを行う。書き出しは非同期 API で行う。
/// </summary>
public class ImportedFeatureTemplateExporter : IImportedFeatureTemplateExporter
{
    // レースキー・馬キー一覧から競争データの参考情報を引くときの分割サイズ。
    private const int ReferenceChunkSize = 500;

    // 競争データの参考情報を引くための読み取り側のスコープ生成に使う
    // (契約 IAIKeibaReadOnlyData 解決のため)。
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Source of the imported values that ExportValuesAsync writes out; template exports never
    /// touch it.
    /// </summary>
    private readonly IImportedFeatureStore _store;

    /// <summary>
    /// `ImportedFeatureTemplateExporter` の新しいインスタンスを初期化する。
    /// </summary>
    /// <param name="serviceProvider">スコープ生成に使うサービスプロバイダ (契約 IAIKeibaReadOnlyData の解決に使う)。</param>
    /// <param name="store">取込レイヤーの読み取りに使う `IImportedFeatureStore`。</param>
    public ImportedFeatureTemplateExporter(IServiceProvider serviceProvider, IImportedFeatureStore store)
    {
        // Both dependencies are checked here, so the export methods can use them without null
        // checks.
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <inheritdoc/>
    public async Task<int> ExportAsync(
        ImportedFeatureJoinKind joinKind,
        int fromDate,
        int toDate,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        // The path is validated before any scope or query is created, so a bad path fails without
        // touching the database.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("outputPath を指定してください", nameof(outputPath));
        }

        // The scope, and the data context resolved from it, live until the awaited export below
        // finishes, because the using declaration disposes it only when the method returns.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        // Each branch awaits its export inside the switch expression, so the scope is still open
        // while the queries run.
        return joinKind switch
        {
            ImportedFeatureJoinKind.Horse => await ExportHorseAsync(data, fromDate, toDate, outputPath, cancellationToken).ConfigureAwait(false),
            ImportedFeatureJoinKind.Race => await ExportRaceAsync(data, fromDate, toDate, outputPath, cancellationToken).ConfigureAwait(false),
            ImportedFeatureJoinKind.RaceHorse => await ExportRaceHorseAsync(data, fromDate, toDate, outputPath, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(joinKind), joinKind, null),
        };
    }

    /// <inheritdoc/>
    public async Task<int> ExportValuesAsync(
        ImportedFeatureDefinition definition,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        if (definition == null)
        {
            throw new ArgumentNullException(nameof(definition));
        }

        if (string.IsNullOrWhiteSpace(definition.Id))
        {
            throw new ArgumentException("definition.Id を指定してください", nameof(definition));
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("outputPath を指定してください", nameof(outputPath));
        }

        // Reads the imported rows for this definition through the store, passing int.MaxValue as
        // the second argument.
        var page = await _store.GetValuesPageAsync(definition.Id, int.MaxValue).ConfigureAwait(false);
        var headers = HeadersFor(definition.JoinKind);

        // With no imported rows, a file containing only the header row is written and 0 is
        // returned, without opening a scope or running any reference query.
        if (page.Items.Count == 0)
        {
            return await WriteCsvAsync(outputPath, headers, [], cancellationToken).ConfigureAwait(false);
        }

        // The scope is opened only when there are rows that need reference columns looked up.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        return definition.JoinKind switch
        {
            ImportedFeatureJoinKind.Horse => await ExportHorseValuesAsync(data, headers, page.Items, outputPath, cancellationToken).ConfigureAwait(false),
            ImportedFeatureJoinKind.Race => await ExportRaceValuesAsync(data, headers, page.Items, outputPath, cancellationToken).ConfigureAwait(false),
            ImportedFeatureJoinKind.RaceHorse => await ExportRaceHorseValuesAsync(data, headers, page.Items, outputPath, cancellationToken).ConfigureAwait(false),
            _ => throw new ArgumentOutOfRangeException(nameof(definition), definition.JoinKind, null),
        };
    }

    // 種別ごとの CSV 列見出し。キー列の後に参考列、最後に「値」列を置く。
    private static string[] HeadersFor(ImportedFeatureJoinKind joinKind) => joinKind switch
    {
        ImportedFeatureJoinKind.Horse => ["KettoNum", "馬名(参考)", "値"],
        ImportedFeatureJoinKind.Race => ["RaceId", "レース日(参考)", "競馬場(参考)", "レース番号(参考)", "レース名(参考)", "値"],
        ImportedFeatureJoinKind.RaceHorse => ["RaceId", "KettoNum", "レース日(参考)", "レース名(参考)", "馬名(参考)", "値"],
        _ => throw new ArgumentOutOfRangeException(nameof(joinKind), joinKind, null),
    };

    // 取込み済み値 (数値 または テキスト) を CSV 書き出し用の文字列にする (欠損は空文字に揃える)。
    private static string FormatValue(ImportedFeatureValueRow item) =>
        item.ValueNum?.ToString(CultureInfo.InvariantCulture) ?? item.ValueText ?? string.Empty;

    /// <summary>
    /// Writes one row per imported item in the store's order. The horse-name column stays empty
    /// when a key has no RaceHorses row.
    /// </summary>
    private static async Task<int> ExportHorseValuesAsync(
        IAIKeibaReadOnlyData data,
        IReadOnlyList<string> headers,
        IReadOnlyList<ImportedFeatureValueRow> items,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // 馬キーから競争データの登録馬名を引く。
        var kettoNums = items.Select(i => i.KettoNum).Distinct().Where(k => !string.IsNullOrEmpty(k)).ToList();

        // Each distinct, non-empty KettoNum is queried once, however many items share it.
        var horseNames = await ResolveHorseNamesChunkedAsync(data, kettoNums, cancellationToken).ConfigureAwait(false);

        // Stays lazy: the selector runs while WriteCsvAsync enumerates, so lookups happen during
        // writing.
        var rows = items.Select(item => new[]
        {
            item.KettoNum,
            horseNames.TryGetValue(item.KettoNum, out var name) ? name : string.Empty,
            FormatValue(item)
        });

        return await WriteCsvAsync(outputPath, headers, rows, cancellationToken).ConfigureAwait(false);
    }

    // 馬キー一覧から馬ごとの登録馬名をチャンクごとに引く (馬ごとに最古出走の行の馬名)。
    private static async Task<Dictionary<string, string>> ResolveHorseNamesChunkedAsync(
        IAIKeibaReadOnlyData data,
        IReadOnlyList<string> kettoNums,
        CancellationToken cancellationToken)
    {
        // Ordinal comparison keeps keys exact, matching the ordinal grouping below.
        var names = new Dictionary<string, string>(StringComparer.Ordinal);

        // Splits the keys into batches of ReferenceChunkSize. For example, 1,200 keys give chunks
        // of 500, 500 and 200, so three queries run.
        foreach (var chunk in kettoNums.Chunk(ReferenceChunkSize))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // chunk.Contains becomes an SQL IN list of at most ReferenceChunkSize values. Only
            // three columns are projected because nothing else is used.
            var seList = await data.RaceHorses.AsNoTracking()
                .Where(se => chunk.Contains(se.KettoNum))
                .Select(se => new { se.KettoNum, se.Bamei, se.RaceDate })
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            foreach (var g in seList.GroupBy(r => r.KettoNum, StringComparer.Ordinal))
            {
                // Picks the name from the earliest RaceDate row. For a horse with rows (20200101,
                // "A") and (20210101, "B"), the result is "A". Keys are distinct across chunks, so
                // no entry is written twice.
                names[g.Key] = g.OrderBy(x => x.RaceDate).First().Bamei;
            }
        }

        return names;
    }

    /// <summary>
    /// Like ExportHorseValuesAsync, but fills date, course name, race number and title from Races.
    /// All four columns are empty when the RaceId is not found.
    /// </summary>
    private static async Task<int> ExportRaceValuesAsync(
        IAIKeibaReadOnlyData data,
        IReadOnlyList<string> headers,
        IReadOnlyList<ImportedFeatureValueRow> items,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // レース鍵 (RaceId) から競争データのレース情報 (レース日・競馬場・レース番号・レース名) を引く。
        var raceIds = items.Select(i => i.RaceId).Distinct().Where(id => !string.IsNullOrEmpty(id)).ToList();

        var races = await ResolveRacesChunkedAsync(data, raceIds, cancellationToken).ConfigureAwait(false);

        var rows = items.Select(item =>
        {
            // One lookup decides all four reference columns, so they are either all filled or all
            // empty.
            var hasRace = races.TryGetValue(item.RaceId, out var race);
            return new[]
            {
                item.RaceId,
                hasRace ? race.RaceDate.ToString(CultureInfo.InvariantCulture) : string.Empty,
                hasRace ? JvCodeConverter.GetJyoName(race.JyoCd) : string.Empty,
                hasRace ? race.RaceNum.ToString(CultureInfo.InvariantCulture) : string.Empty,
                hasRace ? race.Hondai : string.Empty,
                FormatValue(item)
            };
        });

        return await WriteCsvAsync(outputPath, headers, rows, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Combines both lookups: race date and title come from Races by RaceId, the horse name from
    /// RaceHorses by KettoNum, and each falls back to empty on its own.
    /// </summary>
    private static async Task<int> ExportRaceHorseValuesAsync(
        IAIKeibaReadOnlyData data,
        IReadOnlyList<string> headers,
        IReadOnlyList<ImportedFeatureValueRow> items,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // レース鍵から競争データのレース情報 (レース日・レース名) を、馬鍵から登録馬名を引く。
        var raceIds = items.Select(i => i.RaceId).Distinct().Where(id => !string.IsNullOrEmpty(id)).ToList();
        var kettoNums = items.Select(i => i.KettoNum).Distinct().Where(k => !string.IsNullOrEmpty(k)).ToList();

        // The two lookups run one after the other on the same data context.
        var races = await ResolveRacesChunkedAsync(data, raceIds, cancellationToken).ConfigureAwait(false);
        var horseNames = await ResolveHorseNamesChunkedAsync(data, kettoNums, cancellationToken).ConfigureAwait(false);

        var rows = items.Select(item =>
        {
            var hasRace = races.TryGetValue(item.RaceId, out var race);
            return new[]
            {
                item.RaceId,
                item.KettoNum,
                hasRace ? race.RaceDate.ToString(CultureInfo.InvariantCulture) : string.Empty,
                hasRace ? race.Hondai : string.Empty,
                horseNames.TryGetValue(item.KettoNum, out var name) ? name : string.Empty,
                FormatValue(item)
            };
        });

        return await WriteCsvAsync(outputPath, headers, rows, cancellationToken).ConfigureAwait(false);
    }

    // レース鍵一覧から競争データのレース情報(RaceDate・JyoCd・RaceNum・Hondai)をチャンクごとに引く。
    private static async Task<Dictionary<string, (int RaceDate, string JyoCd, int RaceNum, string Hondai)>> ResolveRacesChunkedAsync(
        IAIKeibaReadOnlyData data,
        IReadOnlyList<string> raceIds,
        CancellationToken cancellationToken)
    {
        // Maps a RaceId to the projected race fields. Ids are unique after Distinct, so each key
        // is assigned once.
        var map = new Dictionary<string, (int RaceDate, string JyoCd, int RaceNum, string Hondai)>(StringComparer.Ordinal);

        foreach (var chunk in raceIds.Chunk(ReferenceChunkSize))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Same chunked IN-query pattern as the horse-name lookup, projecting only the fields
            // used for the reference columns.
            var raceList = await data.Races.AsNoTracking()
                .Where(r => chunk.Contains(r.Id))
                .Select(r => new { r.Id, r.RaceDate, r.JyoCd, r.RaceNum, r.Hondai })
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            foreach (var r in raceList!)
            {
                map[r.Id] = (r.RaceDate, r.JyoCd, r.RaceNum, r.Hondai);
            }
        }

        return map;
    }

    /// <summary>
    /// Builds a horse template from RaceHorses rows within fromDate to toDate, both ends inclusive,
    /// limited to JyoCd values in ConfirmedRaceCriteria.CentralRaceCourseCodes.
    /// </summary>
    private static async Task<int> ExportHorseAsync(
        IAIKeibaReadOnlyData data,
        int fromDate,
        int toDate,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // 対象日範囲に中央競馬場で出走した馬を出走データ (SE) から洗い出す。SE 行をメモリに落としてから
        // LINQ to Objects でグループ化してユニーク馬を決め、馬名は直近出走の行から引く。
        var existingHorses = (await data.RaceHorses.AsNoTracking()
            .Where(se => se.RaceDate >= fromDate &&
                         se.RaceDate <= toDate &&
                         ConfirmedRaceCriteria.CentralRaceCourseCodes.Contains(se.JyoCd))
            .Select(se => new { se.KettoNum, se.Bamei, se.RaceDate })
            .ToListAsync(cancellationToken).ConfigureAwait(false))!;

        // Rows with a blank KettoNum are dropped. Each horse gets one row named from its latest
        // RaceDate: dates 20200101 "A" and 20210101 "B" give "B". Rows are sorted by KettoNum
        // ordinally, and the value column is left empty for editing.
        var rows = existingHorses
            .Where(r => !string.IsNullOrWhiteSpace(r.KettoNum))
            .GroupBy(r => r.KettoNum, StringComparer.Ordinal)
            .Select(g => new[]
            {
                g.Key,
                g.OrderByDescending(x => x.RaceDate).First().Bamei ?? string.Empty,
                string.Empty
            })
            .OrderBy(row => row[0], StringComparer.Ordinal);

        // The header literal matches the Horse entry of HeadersFor, so a filled template has the
        // same layout as a Horse values export.
        return await WriteCsvAsync(outputPath, new[] { "KettoNum", "馬名(参考)", "値" }, rows, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ExportRaceAsync(
        IAIKeibaReadOnlyData data,
        int fromDate,
        int toDate,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // 対象日範囲のレース (RA) を ID 順に洗い出す。
        var races = await data.Races.AsNoTracking()
            .Where(r => r.RaceDate >= fromDate && r.RaceDate <= toDate)
            .Select(r => new { r.Id, r.RaceDate, r.JyoCd, r.RaceNum, r.Hondai })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Every race in the date range becomes one row sorted by Id. Unlike the horse template,
        // this query has no course filter, and a null title becomes an empty string.
        var rows = races!
            .OrderBy(r => r.Id, StringComparer.Ordinal)
            .Select(r => new[]
            {
                r.Id,
                r.RaceDate.ToString(CultureInfo.InvariantCulture),
                JvCodeConverter.GetJyoName(r.JyoCd),
                r.RaceNum.ToString(CultureInfo.InvariantCulture),
                r.Hondai ?? string.Empty,
                string.Empty
            });

        // Same header layout as the Race entry of HeadersFor.
        return await WriteCsvAsync(outputPath, new[] { "RaceId", "レース日(参考)", "競馬場(参考)", "レース番号(参考)", "レース名(参考)", "値" }, rows, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ExportRaceHorseAsync(
        IAIKeibaReadOnlyData data,
        int fromDate,
        int toDate,
        string outputPath,
        CancellationToken cancellationToken)
    {
        // 対象日範囲の出走データ (SE) にレース (RA) を RaceId で左結合し、レース ID・馬番順の出走情報を鍵にする。
        var raceHorses = (await (
                from se in data.RaceHorses.AsNoTracking()
                join ra in data.Races.AsNoTracking() on se.RaceId equals ra.Id into raGroup
                from ra in raGroup.DefaultIfEmpty()
                where se.RaceDate >= fromDate && se.RaceDate <= toDate
                select new
                {
                    // The left join keeps RaceHorses rows with no matching race. For those rows
                    // Hondai is null and becomes an empty title column below.
                    se.RaceId,
                    se.Umaban,
                    se.KettoNum,
                    se.RaceDate,
                    se.Bamei,
                    Hondai = ra != null ? ra.Hondai : null,
                })
            .ToListAsync(cancellationToken).ConfigureAwait(false))!;

        // Blank KettoNum rows are dropped, then rows are ordered by RaceId ordinally and by Umaban
        // within a race, so the rows of one race stay together in horse-number order.
        var rows = raceHorses
            .Where(r => !string.IsNullOrWhiteSpace(r.KettoNum))
            .ToList()
            .OrderBy(r => r.RaceId, StringComparer.Ordinal)
            .ThenBy(r => r.Umaban)
            .Select(r => new[]
            {
                r.RaceId,
                r.KettoNum,
                r.RaceDate.ToString(CultureInfo.InvariantCulture),
                r.Hondai ?? string.Empty,
                r.Bamei ?? string.Empty,
                string.Empty
            });

        return await WriteCsvAsync(outputPath, new[] { "RaceId", "KettoNum", "レース日(参考)", "レース名(参考)", "馬名(参考)", "値" }, rows, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 一時ファイルへの書き込み・確定・失敗時の後始末を 1 つの関数にまとめて同じ規約にするための共通記述。
    /// 行は lazy に書き出し、途中で失敗しても部分的な成果物を残さない (一時ファイルを削除して失敗を伝える)。
    /// 取込特徴量の編集用テンプレート出力と取込特徴量の値の CSV 書き出しの
    /// 出力処理を 1 つだけ書くために共通化している。
    /// </summary>
    /// <param name="outputPath">成果物の出力先ファイルパス。</param>
    /// <param name="headers">列見出し (キー列の後に参考列・値列を置いた並び)。</param>
    /// <param name="rows">書き出す行 (先頭がキー列、続く列が参考列・値列)。lazy に列挙する。</param>
    /// <param name="cancellationToken">キャンセル通知を受け取るトークン。</param>
    /// <returns>書き出した行数 (ヘッダを除く)。</returns>
    private static async Task<int> WriteCsvAsync(string outputPath, IReadOnlyList<string> headers, IEnumerable<string[]> rows, CancellationToken cancellationToken)
    {
        // The temporary file sits next to the target, so the final move stays in the same
        // directory. A leftover .tmp from an earlier run is overwritten because append is false.
        var tempPath = outputPath + ".tmp";
        // Writes a UTF-8 byte-order mark at the start of the file.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        // Invariant culture and CRLF line endings keep the output the same on any machine locale.
        var csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture) { NewLine = "\r\n" };

        try
        {
            int count;

            // The using block closes the file before the move below; moving a file that is still
            // open could fail.
            using (var writer = new StreamWriter(tempPath, append: false, encoding))
            using (var csv = new CsvWriter(writer, csvConfiguration, leaveOpen: false))
            {
                foreach (var header in headers)
                {
                    csv.WriteField(header);
                }

                // Ends the header record; count starts after it, so the header is never counted.
                await csv.NextRecordAsync().ConfigureAwait(false);
                count = 0;

                // Enumerating rows runs the lazy LINQ pipelines, including the sorting and
                // dictionary lookups, so exceptions thrown there reach the catch below too.
                foreach (var row in rows)
                {
                    // Cancellation is checked once per row; a cancelled export throws, and the
                    // catch below removes the partial .tmp file.
                    cancellationToken.ThrowIfCancellationRequested();
                    foreach (var field in row)
                    {
                        csv.WriteField(field);
                    }

                    await csv.NextRecordAsync().ConfigureAwait(false);
                    count++;
                }

                // Flushes buffered text before disposal so write errors surface inside the try.
                await writer.FlushAsync().ConfigureAwait(false);
            }

            // Replaces any existing file at outputPath. Until this point the earlier output stays
            // untouched.
            File.Move(tempPath, outputPath, overwrite: true);
            return count;
        }
        catch
        {
            // Cleanup failures are only logged at debug level, so they never hide the original
            // exception.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception deleteEx)
            {
                Log.Debug(deleteEx, "[ImportedFeatureTemplateExporter] 一時ファイルの削除に失敗しました: {TempPath}", tempPath);
            }

            // Rethrows the original exception with its stack trace after the temporary file has
            // been dealt with.
            throw;
        }
    }
}
