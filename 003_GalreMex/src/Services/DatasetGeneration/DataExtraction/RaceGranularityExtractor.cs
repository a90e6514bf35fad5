/*
 * Turns each confirmed race that passes the filter into one wide dataset row: races stream in
 * date-then-id order, each race's horse entries are loaded, and horse-level columns are spread
 * across 18 fixed slots keyed by horse number so every row has the same shape. Requested column
 * keys are sorted into a race-level set and a horse-level set, and keys in neither set are
 * skipped. CreateSchema walks the same sets and slot order to describe those columns. The target
 * is derived from the finishing positions and popularity of the same horse list. Each public call
 * resolves the read-only data service from its own DI scope.
 */
using JvLinkWrapper.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GalreMex.Data;
using GalreMex.Services.DatasetGeneration.Models;
using GalreMex.Services.ModelConfig;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.Services.DatasetGeneration.DataExtraction;

/// <summary>
/// 「出走記録（レース単位）」データ抽出器
/// RA_レース詳細をベースに、出走馬情報（SE_馬毎レース情報）を横持ちで結合
/// </summary>
public class RaceGranularityExtractor : BaseDataExtractor
{
    /// <summary>
    /// 基本カラムキー（確定順位情報を含まない、推論時利用可能なカラム）
    /// </summary>
    private static readonly HashSet<string> RaceColumnKeys =
    [
        "RaceId", "JyoCd", "Kyori", "TrackCd", "GradeCd", "TenkoCd",
        "SibaBabaCd", "DirtBabaCd", "SyussoTosu", "RaceDate", "RaceNum",
        "YoubiCd", "Kaiji", "Nichiji", "SyubetuCd", "JyuryoCd", "Honsho1",
        "Mae3F", "Ato3F"
    ];

    /// <summary>
    /// Horse-level keys, including result fields (ActualRank, Time, HaronTimeL3) and ExistsFlag,
    /// which has no value mapping of its own and is filled by the slot loop instead.
    /// </summary>
    private static readonly HashSet<string> HorseColumnKeys =
    [
        "KettoNum", "Umaban", "Wakuban", "Bamei", "SexCd", "Barei",
        "KeiroCd", "BaTaijyu", "ZogenSa", "Futan", "KisyuCode", "ChokyosiCode",
        "TozaiCd", "BanusiCode", "Ninki", "Blinker", "MinaraiCd",
        "FinalOdds", "ActualRank", "Time", "HaronTimeL3", "ExistsFlag"
    ];

    /// <summary>
    /// Slots run from 1 to 18, so a horse whose number is outside that range is never placed in any
    /// slot.
    /// </summary>
    private const int MaxHorseSlots = 18;

    public RaceGranularityExtractor(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    /// <summary>
    /// Marks this extractor as the race-level one, so output is one row per race rather than one
    /// row per horse.
    /// </summary>
    public override DataGranularity Granularity => DataGranularity.Race;

    /// <summary>
    /// フィルタ条件に合致するレース数を取得
    /// </summary>
    public override async Task<int> GetRecordCountAsync(FilterConfig filter, CancellationToken cancellationToken = default)
    {
        // The scope is disposed when the method returns, so the resolved data service lives only
        // for this single count.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        // Uses the same query builder as ExtractAsync, so the count matches the number of rows the
        // extraction yields for the same filter.
        var query = BuildFilteredQuery(data, filter);
        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// データ抽出を実行（横持ち形式）
    /// </summary>
    public override async IAsyncEnumerable<DatasetRow> ExtractAsync(
        FilterConfig filter,
        ColumnConfig columns,
        TargetConfig? target,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Inside an async iterator the scope stays open until enumeration finishes or the
        // enumerator is disposed, so the service remains usable across all yielded rows.
        using var scope = _serviceProvider.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IAIKeibaReadOnlyData>();

        var query = BuildFilteredQuery(data, filter);

        // 全レースを順番にストリーミング（DBからアプリケーションにバルク取得しない）
        var orderedQuery = query.OrderBy(r => r.RaceDate).ThenBy(r => r.Id);

        // Races are read lazily, and each race issues its own horse query on the same data service
        // before its row is yielded.
        await foreach (var race in orderedQuery.AsAsyncEnumerable().WithCancellation(cancellationToken))
        {
            // 出走馬情報を取得（RaceHorsesはRaceIdフィールドを持つため直接アクセス可能）
            var horses = await data.RaceHorses
                .Where(se => se.RaceId == race.Id)
                .OrderBy(se => se.Umaban)
                .ToListAsync(cancellationToken);

            // RaceId and RaceDate are always set on the row, whatever columns were selected.
            var row = new DatasetRow
            {
                RaceId = race.Id,
                RaceDate = race.RaceDate
            };

            // 基本識別子
            foreach (var key in columns.Identifiers)
            {
                // Horse-level keys in Identifiers are handled later in the slot loop, so only
                // race-level keys are taken here.
                if (IsRaceColumn(key))
                {
                    // Mae3F and Ato3F are stored in tenths, so 345 becomes 34.5 seconds. GradeCd
                    // is normalized before it is stored.
                    row.Identifiers[key] = GetRaceColumnValue(race, key);
                }
            }

            // 基本特徴量
            foreach (var key in columns.AnalysisData)
            {
                if (IsRaceColumn(key))
                {
                    row.Features[key] = GetRaceColumnValue(race, key);
                }
            }

            // 馬番をキーにした辞書を作成（O(1)でルックアップ可能）
            var horsesByUmaban = horses.ToDictionary(h => h.Umaban, h => h);

            // 馬別カラムを横持ちに変換
            // 馬番順に配置: 1番→馬1_, 2番→馬2_, ..., 18番→馬18_
            for (int umaban = 1; umaban <= MaxHorseSlots; umaban++)
            {
                // A missing horse number yields null, so that slot gets default values. For
                // example, a 12-horse race fills slots 1–12, and slots 13–18 get "" or 0.
                var horse = horsesByUmaban.GetValueOrDefault(umaban);
                // Row keys combine the slot prefix with the raw key, for example 馬3_Futan.
                var prefix = $"馬{umaban}_";

                foreach (var key in columns.Identifiers.Where(IsHorseColumn))
                {
                    var columnName = prefix + key;
                    // For a present horse, Bamei is trimmed and Barei is parsed to an integer. For
                    // an absent horse, code and text keys get "" and every other key gets 0,
                    // including ActualRank and Time.
                    row.Identifiers[columnName] = horse != null 
                        ? GetHorseColumnValue(horse, key) 
                        : GetDefaultValue(key);
                }

                foreach (var key in columns.AnalysisData.Where(IsHorseColumn))
                {
                    var columnName = prefix + key;
                    // Futan, odds and time are stored in tenths, so Futan 550 becomes 55.0 kg.
                    // HaronTimeL3 is null unless its kind is 接頭コードクリア.
                    row.Features[columnName] = horse != null 
                        ? GetHorseColumnValue(horse, key) 
                        : GetDefaultValue(key);
                }
                
                // 存在フラグは特徴量として扱う
                var existsFlagName = prefix + "ExistsFlag";
                // ExistsFlag passes IsHorseColumn, so the loop above has already written a value
                // under this name. The assignment below overwrites it with 1 or 0, and that is why
                // it has to come after the loop.
                if (columns.AnalysisData.Contains("ExistsFlag"))
                {
                    row.Features[existsFlagName] = horse != null ? 1 : 0;
                }
            }

            // 予測対象
            if (target != null)
            {
                // The target uses the horse list already loaded for this race, so no extra query
                // is needed.
                row.Target = GetTargetValue(race, horses, target);
            }

            yield return row;
        }
    }

    /// <summary>
    /// データセットスキーマを作成（横持ち形式、馬番順）
    /// </summary>
    public override DatasetSchema CreateSchema(ColumnConfig columns, TargetConfig? target, Dictionary<string, TransformationConfig> transformations)
    {
        // Columns are added in the same order that ExtractAsync fills the row: race identifiers,
        // race features, then slots 1 to 18.
        var schema = new DatasetSchema
        {
            Granularity = DataGranularity.Race
        };

        // 識別子カラム
        foreach (var key in columns.Identifiers)
        {
            if (IsRaceColumn(key))
            {
                schema.IdentifierColumns.Add(CreateColumnDefinition(key, transformations));
            }
        }

        // 特徴量カラム（レース情報）
        foreach (var key in columns.AnalysisData)
        {
            if (IsRaceColumn(key))
            {
                schema.FeatureColumns.Add(CreateColumnDefinition(key, transformations));
            }
        }

        // 馬別カラム（馬番順）
        for (int i = 1; i <= MaxHorseSlots; i++)
        {
            var prefix = $"馬{i}_";
            foreach (var key in columns.Identifiers.Where(IsHorseColumn))
            {
                var col = CreateColumnDefinition(key, transformations);
                // Schema names use the key's display name, while ExtractAsync names row entries
                // with the raw key.
                col.Name = prefix + ColumnKeys.GetDisplayName(key);
                col.HorseSlot = i;
                col.BaseColumnName = ColumnKeys.GetDisplayName(key);
                schema.IdentifierColumns.Add(col);
            }

            // ExistsFlag is excluded here because it gets its own fixed definition below. Left in,
            // CreateColumnDefinition would give it the default numeric Ratio type.
            foreach (var key in columns.AnalysisData.Where(k => IsHorseColumn(k) && k != "ExistsFlag"))
            {
                var col = CreateColumnDefinition(key, transformations);
                col.Name = prefix + ColumnKeys.GetDisplayName(key);
                col.HorseSlot = i;
                col.BaseColumnName = ColumnKeys.GetDisplayName(key);
                schema.FeatureColumns.Add(col);
            }

            // 存在フラグは特徴量
            if (columns.AnalysisData.Contains("ExistsFlag"))
            {
                var displayName = ColumnKeys.GetDisplayName("ExistsFlag");
                // The flag is a 0/1 nominal feature with a default of 0, which matches what the
                // row holds for empty slots.
                var existsFlagCol = new ColumnDefinition
                {
                    Name = prefix + displayName,
                    DataType = "numeric",
                    Scale = ScaleType.Nominal,
                    HorseSlot = i,
                    BaseColumnName = displayName,
                    DefaultValue = 0
                };
                schema.FeatureColumns.Add(existsFlagCol);
            }
        }

        // 予測対象カラム
        if (target != null)
        {
            // The target column is added only when a target is configured, just as ExtractAsync
            // sets Target only in that case.
            schema.TargetColumn = CreateTargetColumnDefinition(target);
        }

        return schema;
    }

    /// <summary>
    /// カラムキーがRAレベルの基本カラムかどうかを判定
    /// </summary>
    internal static bool IsRaceColumnKey(string key) => RaceColumnKeys.Contains(key);

    /// <summary>
    /// Confirmed-race selection is applied first, then the user filter, so both the count and the
    /// extraction work over the same race set.
    /// </summary>
    private IQueryable<RA> BuildFilteredQuery(IAIKeibaReadOnlyData data, FilterConfig filter)
    {
        var query = ConfirmedRaceCriteria.Races(data);

        return RaceFilterCriteria.Apply(query, filter);
    }

    /// <summary>
    /// カラムがレースレベルかどうか判定
    /// </summary>
    private static bool IsRaceColumn(string key)
    {
        return RaceColumnKeys.Contains(key);
    }

    /// <summary>
    /// カラムが馬レベルかどうか判定
    /// </summary>
    private static bool IsHorseColumn(string key)
    {
        return HorseColumnKeys.Contains(key);
    }

    /// <summary>
    /// レースカラムの値を取得
    /// </summary>
    private object? GetRaceColumnValue(RA race, string key) => key switch
    {
        "RaceId" => race.Id,
        "JyoCd" => race.JyoCd,
        "Kyori" => race.Kyori,
        "TrackCd" => race.TrackCd,
        "GradeCd" => ColumnKeys.NormalizeGradeCd(race.GradeCd),
        "TenkoCd" => race.TenkoCd,
        "SibaBabaCd" => race.SibaBabaCd,
        "DirtBabaCd" => race.DirtBabaCd,
        "SyussoTosu" => race.SyussoTosu,
        "RaceDate" => race.RaceDate,
        "RaceNum" => race.RaceNum,
        "YoubiCd" => race.YoubiCd,
        "Kaiji" => race.Kaiji,
        "Nichiji" => race.Nichiji,
        "SyubetuCd" => race.SyubetuCd,
        "JyuryoCd" => race.JyuryoCd,
        "Honsho1" => race.Honsho1,
        "Mae3F" => race.Mae3F / 10.0,  // 10倍値→秒に変換
        "Ato3F" => race.Ato3F / 10.0,  // 10倍値→秒に変換
        _ => null
    };

    /// <summary>
    /// 馬カラムの値を取得
    /// </summary>
    private object? GetHorseColumnValue(SE horse, string key) => key switch
    {
        "KettoNum" => horse.KettoNum,
        "Umaban" => horse.Umaban,
        "Wakuban" => horse.Wakuban,
        "Bamei" => horse.Bamei?.Trim(),
        "SexCd" => horse.SexCd,
        "Barei" => ParseInt(horse.Barei),
        "KeiroCd" => horse.KeiroCd,
        "BaTaijyu" => horse.BaTaijyu,
        "ZogenSa" => horse.ZogenSa,
        "Futan" => horse.Futan / 10.0,  // 10倍値→kgに変換
        "KisyuCode" => horse.KisyuCode,
        "ChokyosiCode" => horse.ChokyosiCode,
        "TozaiCd" => horse.TozaiCd,
        "BanusiCode" => horse.BanusiCode,
        "Ninki" => horse.Ninki,
        "Blinker" => horse.Blinker,
        "MinaraiCd" => horse.MinaraiCd,
        "FinalOdds" => horse.Odds / 10.0,  // 10倍値→倍率に変換
        "ActualRank" => horse.KakuteiJyuni,
        "Time" => horse.Time / 10.0,  // 10倍値→秒に変換
        "HaronTimeL3" => horse.HaronTimeL3Kind == HaronTimeKind.接頭コードクリア
            ? horse.HaronTimeL3!.Value / 10.0
            : null,
        _ => null
    };

    /// <summary>
    /// 馬カラムのデフォルト値を取得（欠損値用）
    /// </summary>
    private static object? GetDefaultValue(string key) => key switch
    {
        "KettoNum" or "Bamei" or "SexCd" or "KeiroCd" or "TozaiCd" or "Blinker" 
            or "KisyuCode" or "MinaraiCd" or "ChokyosiCode" or "BanusiCode" => "",
        _ => 0  // 数値型はデフォルト0
    };

    /// <summary>
    /// 予測対象値を取得
    /// </summary>
    private object? GetTargetValue(RA race, List<SE> horses, TargetConfig target)
    {
        // WinningUmaban takes the first horse ranked 1 in horse-number order, so in a dead heat
        // the lowest number wins, and with no winner it returns the type's default.
        // TopFavoriteFinish gives 1 when every horse ranked 1–3 has Ninki of 3 or less. For
        // example, ranks 1, 2 and 3 with popularity 2, 1 and 5 give 0. If no horse is ranked 1–3,
        // All holds and the result is 1.
        return target.Type switch
        {
            TargetType.WinningUmaban => horses
                .Where(h => h.KakuteiJyuni == 1)
                .Select(h => h.Umaban)
                .FirstOrDefault(),
            TargetType.FavoriteWin => horses.Any(h => h.Ninki == 1 && h.KakuteiJyuni == 1) ? 1 : 0,
            TargetType.TopFavoriteFinish => horses.Where(h => h.KakuteiJyuni >= 1 && h.KakuteiJyuni <= 3).All(h => h.Ninki <= 3) ? 1 : 0,
            _ => null
        };
    }

    /// <summary>
    /// カラム定義を作成
    /// </summary>
    private ColumnDefinition CreateColumnDefinition(string key, Dictionary<string, TransformationConfig> transformations)
    {
        // The type and scale depend only on the raw key, so a horse column gets the same
        // definition in every slot.
        var name = ColumnKeys.GetDisplayName(key);
        var col = new ColumnDefinition
        {
            Name = name
        };

        // データ型とスケールを判定
        switch (key)
        {
            // Identifiers and names are free text with no order.
            case "RaceId" or "KettoNum" or "Bamei":
                col.DataType = "string";
                col.Scale = ScaleType.Nominal;
                break;
            // Code-valued columns are unordered categories.
            case "JyuryoCd" or "SexCd" or "JyoCd" or "KeiroCd" or "TozaiCd" or "Blinker"
                 or "TrackCd" or "GradeCd" or "TenkoCd" or "YoubiCd" or "KisyuCode" or "MinaraiCd"
                 or "SyubetuCd" or "ChokyosiCode" or "BanusiCode" or "SibaBabaCd" or "DirtBabaCd":
                col.DataType = "categorical";
                col.IsCategorical = true;
                col.Scale = ScaleType.Nominal;
                break;
            // Counts, positions and small integers whose order matters but whose gaps are not
            // uniform.
            case "Umaban" or "Barei" or "Ninki" or "Kaiji" or "Wakuban"
                 or "RaceNum" or "Nichiji" or "ActualRank":
                col.DataType = "numeric";
                col.Scale = ScaleType.Ordinal;
                break;
            // Everything else is a ratio-scale number, such as Kyori, Futan, FinalOdds, Time and
            // the three-furlong times, along with any key not listed above.
            default:
                col.DataType = "numeric";
                col.Scale = ScaleType.Ratio;
                break;
        }

        // 変換設定
        if (transformations.TryGetValue(key, out var transform))
        {
            // The transformation lookup uses the raw key, not the display name.
            col.Transformation = transform.Type;
        }

        return col;
    }

    /// <summary>
    /// 予測対象カラム定義を作成
    /// </summary>
    private ColumnDefinition CreateTargetColumnDefinition(TargetConfig target)
    {
        // Every known target is a numeric code with nominal scale, and any other type falls back
        // to a generic ratio column named "target".
        return target.Type switch
        {
            TargetType.WinningUmaban => new ColumnDefinition
            {
                Name = "勝ち馬番",
                DataType = "numeric",
                Scale = ScaleType.Nominal
            },
            TargetType.FavoriteWin => new ColumnDefinition
            {
                Name = "1番人気勝利",
                DataType = "numeric",
                Scale = ScaleType.Nominal
            },
            TargetType.TopFavoriteFinish => new ColumnDefinition
            {
                Name = "上位人気決着",
                DataType = "numeric",
                Scale = ScaleType.Nominal
            },
            _ => new ColumnDefinition { Name = "target", DataType = "numeric", Scale = ScaleType.Ratio }
        };
    }

}
