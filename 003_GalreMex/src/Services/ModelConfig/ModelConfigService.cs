/*
 * Persists model configurations as indented camelCase JSON files, and lists, loads, checks and
 * deletes them either by explicit path or by a name resolved to "<name>.json" in the configs
 * folder under My Documents. The name-based methods build their paths with GetConfigDirectory and
 * hand off to the path-based ones: SaveConfigAsync stamps the name and calls SaveAsync, and
 * DeleteConfigAsync calls DeleteConfigByPathAsync. Each load that returns a ModelConfig passes it
 * through MigrateConfig. All reads and writes share one static JsonOptions instance, so property
 * and enum naming match in both directions. Column and transformation queries are forwarded
 * unchanged to the injected registry and recommender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using GalreMex.Services.ModelConfig.Models;
using Serilog;

namespace GalreMex.Services.ModelConfig;

/// <summary>
/// モデル設定のシリアライズ・デシリアライズを行うサービス実装。
/// </summary>
public class ModelConfigService : IModelConfigService
{
    /// <summary>
    /// Configスキーマの現在のバージョン。
    /// </summary>
    public const string CurrentVersion = "1.0";

    /// <summary>
    /// Both collaborators are fixed at construction and only read afterwards; the parameterless
    /// constructor supplies fresh default instances.
    /// </summary>
    private readonly ColumnDefinitionRegistry _columnRegistry;
    private readonly TransformationRecommender _transformationRecommender;

    /// <summary>
    /// ModelConfigServiceを初期化する。
    /// デフォルトのレジストリと推奨エンジンを使用。
    /// </summary>
    public ModelConfigService() : this(new ColumnDefinitionRegistry(), new TransformationRecommender())
    {
    }

    /// <summary>
    /// ModelConfigServiceを初期化する。
    /// </summary>
    /// <param name="columnRegistry">列定義レジストリ</param>
    /// <param name="transformationRecommender">変換エンジン</param>
    public ModelConfigService(
        ColumnDefinitionRegistry columnRegistry,
        TransformationRecommender transformationRecommender)
    {
        // Null collaborators are rejected here, so the forwarding methods below can dereference
        // the fields without checks.
        _columnRegistry = columnRegistry ?? throw new ArgumentNullException(nameof(columnRegistry));
        _transformationRecommender = transformationRecommender ?? throw new ArgumentNullException(nameof(transformationRecommender));
    }

    /// <summary>
    /// 設定をJSON形式で保存する。
    /// </summary>
    /// <param name="config">保存する設定</param>
    /// <param name="filePath">保存先のファイルパス</param>
    public async Task SaveAsync(Models.ModelConfig config, string filePath)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        // The path is checked before UpdatedAt is set, so a call that fails validation leaves the
        // config object unchanged.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("ファイルパスを指定してください", nameof(filePath));
        }

        // UpdatedAtを現在時刻に更新
        config.UpdatedAt = DateTime.Now;

        // UpdatedAt is set on the caller's object before serializing, so the in-memory config and
        // the file carry the same local-time stamp.
        var jsonString = JsonSerializer.Serialize(config, JsonOptions);
        // WriteAllTextAsync overwrites any existing file at the path; the folder must already
        // exist, which SaveConfigAsync ensures for named configs.
        await File.WriteAllTextAsync(filePath, jsonString);
    }

    /// <summary>
    /// JSON形式の設定を読み込む。
    /// ファイルが存在しない場合はnull、不正な形式の場合は例外をスロー。
    /// </summary>
    /// <param name="filePath">読み込むファイルパス</param>
    /// <returns>読み込んだ設定、またはファイルが存在しない場合はnull</returns>
    public async Task<Models.ModelConfig?> LoadAsync(string filePath)
    {
        // A missing file, including a null path for which File.Exists returns false, yields null;
        // read or parse errors after this point are not caught and reach the caller.
        if (!File.Exists(filePath))
        {
            return null;
        }

        var jsonString = await File.ReadAllTextAsync(filePath);
        // JsonOptions accepts enum values either as camelCase names or as integers, so files
        // holding numeric enum values still deserialize.
        var config = JsonSerializer.Deserialize<Models.ModelConfig>(jsonString, JsonOptions);

        // A JSON literal null deserializes to null and is returned without migration.
        if (config != null)
        {
            config = MigrateConfig(config);
        }

        return config;
    }

    /// <summary>
    /// 指定したDataGranularityで利用可能な列定義の一覧を取得する。
    /// </summary>
    /// <param name="granularity">データ粒度</param>
    /// <returns>列定義の一覧</returns>
    public IReadOnlyList<ColumnInfo> GetAvailableColumns(DataGranularity granularity)
    {
        return _columnRegistry.GetColumns(granularity);
    }

    /// <summary>
    /// 指定した列に対する推奨変換タイプを取得する。
    /// </summary>
    /// <param name="columnName">列名</param>
    /// <param name="dataType">データ型（.NETの型名）</param>
    /// <returns>推奨変換タイプ</returns>
    public TransformationType GetRecommendedTransformation(string columnName, string dataType)
    {
        return _transformationRecommender.GetRecommendedTransformation(columnName, dataType);
    }

    /// <summary>
    /// 5頭分の展開対象列定義の一覧を取得する。
    /// </summary>
    /// <returns>展開対象列定義の一覧</returns>
    public IReadOnlyList<ExpandedHorseColumnDefinition> GetHorseColumnDefinitions()
    {
        return _columnRegistry.GetHorseColumnDefinitions();
    }

    /// <summary>
    /// 設定ファイルの保存先ディレクトリを返す。
    /// マイドキュメント配下の GalreMex/configs。
    /// </summary>
    public string GetConfigDirectory()
    {
        // The folder is recomputed on every call and is not created here; SaveConfigAsync creates
        // it before writing.
        var myDocuments = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(myDocuments, "GalreMex", "configs");
    }

    /// <summary>
    /// 保存済みの設定ファイル名（拡張子なし）を一覧取得する。
    /// </summary>
    public IReadOnlyList<string> GetAllConfigNames()
    {
        var dir = GetConfigDirectory();
        // Returns an empty list instead of throwing when nothing has been saved yet.
        if (!Directory.Exists(dir))
        {
            return Array.Empty<string>();
        }

        // Only top-level .json files match, and names come back in file-system order without
        // parsing, so a corrupt file still appears here even though GetAllSavedConfigs skips it.
        var files = Directory.GetFiles(dir, "*.json");
        var result = new List<string>();
        foreach (var file in files)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            result.Add(name);
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// 指定した名前の設定ファイルを読み込む。見つからない場合はnullを返す。
    /// </summary>
    public Models.ModelConfig? LoadConfig(string configName)
    {
        // Blank names, missing files and unreadable files all return null, so callers cannot tell
        // these cases apart.
        if (string.IsNullOrWhiteSpace(configName))
        {
            return null;
        }

        var filePath = Path.Combine(GetConfigDirectory(), configName + ".json");
        if (!File.Exists(filePath))
        {
            return null;
        }

        // Unlike LoadAsync, any read or parse failure is logged and turned into null.
        try
        {
            var json = File.ReadAllText(filePath);
            var config = JsonSerializer.Deserialize<Models.ModelConfig>(json, JsonOptions);
            if (config != null)
            {
                config = MigrateConfig(config);
            }
            return config;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ModelConfigService] 設定ファイル読み込み失敗: {ConfigName}", configName);
            return null;
        }
    }

    /// <summary>
    /// 指定した名前で設定ファイルを保存する。
    /// </summary>
    public async Task SaveConfigAsync(Models.ModelConfig config, string configName)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        if (string.IsNullOrWhiteSpace(configName))
        {
            throw new ArgumentException("設定名を指定してください", nameof(configName));
        }

        var dir = GetConfigDirectory();
        // CreateDirectory does nothing when the folder already exists; it must run before
        // SaveAsync, whose write fails on a missing folder.
        Directory.CreateDirectory(dir);

        var filePath = Path.Combine(dir, configName + ".json");
        // The stored Name is overwritten with the file name, so a config saved as "a" reports Name
        // "a" when loaded back, whatever it held before.
        config.Name = configName;
        await SaveAsync(config, filePath);
    }

    /// <summary>
    /// 指定した名前の設定ファイルを削除する。
    /// </summary>
    /// <returns>削除に成功した場合はtrue</returns>
    public Task<bool> DeleteConfigAsync(string configName)
    {
        // Blank names return false without touching the file system, the same result as a missing
        // file.
        if (string.IsNullOrWhiteSpace(configName))
        {
            return Task.FromResult(false);
        }

        var filePath = Path.Combine(GetConfigDirectory(), configName + ".json");
        // Named deletes go through the path-based routine, so both report false for a missing file
        // and for a failed delete.
        return DeleteConfigByPathAsync(filePath);
    }

    /// <summary>
    /// ファイルパス指定で設定ファイルを削除する。
    /// 保存済み設定一覧から削除する際に使用し、ディレクトリ外のファイルも扱えるようにする。
    /// </summary>
    public Task<bool> DeleteConfigByPathAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Task.FromResult(false);
        }

        // Deleting a file that does not exist reports false, not success.
        if (!File.Exists(filePath))
        {
            return Task.FromResult(false);
        }

        // All work here is synchronous and the Task wrappers only fit the asynchronous signature;
        // an exception from File.Delete, such as a locked file, is logged and reported as false.
        try
        {
            File.Delete(filePath);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ModelConfigService] 設定ファイル削除失敗: {FilePath}", filePath);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// 指定した名前の設定ファイルが存在するか確認する。
    /// </summary>
    public bool ConfigExists(string configName)
    {
        // Only the file's existence is checked; its content is not parsed, so a file that
        // LoadConfig cannot read still counts.
        if (string.IsNullOrWhiteSpace(configName))
        {
            return false;
        }

        var filePath = Path.Combine(GetConfigDirectory(), configName + ".json");
        return File.Exists(filePath);
    }

    /// <summary>
    /// 保存済みの設定ファイルを一覧取得する。更新日時の降順で返す。
    /// 壊れたJSONが含まれる場合はスキップする。
    /// </summary>
    public IReadOnlyList<SavedConfigInfo> GetAllSavedConfigs()
    {
        var dir = GetConfigDirectory();
        if (!Directory.Exists(dir))
        {
            return Array.Empty<SavedConfigInfo>();
        }

        var files = Directory.GetFiles(dir, "*.json");
        var configs = new List<SavedConfigInfo>();

        foreach (var file in files)
        {
            // Each file is parsed in its own try, so one unreadable or malformed file is logged
            // and skipped and the rest of the listing still builds.
            try
            {
                var json = File.ReadAllText(file);
                var config = JsonSerializer.Deserialize<Models.ModelConfig>(json, JsonOptions);
                if (config != null)
                {
                    // The entry name comes from the file name, not from config.Name, so it matches
                    // what LoadConfig and DeleteConfigAsync expect.
                    var name = Path.GetFileNameWithoutExtension(file);
                    configs.Add(new SavedConfigInfo(
                        name,
                        file,
                        config.CreatedAt,
                        config.UpdatedAt,
                        config.Description));
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[ModelConfigService] 設定ファイル読み込み失敗、スキップ: {FilePath}", file);
            }
        }

        // Sorted newest first by ModifiedAt, and ToList fixes that order before the list is
        // wrapped read-only; these entries are not passed through MigrateConfig because only
        // timestamps and the description are read.
        return configs.OrderByDescending(c => c.ModifiedAt).ToList().AsReadOnly();
    }

    /// <summary>
    /// Configのバージョン移行を行う。
    /// バージョン情報がない場合は現在のバージョンを設定する。
    /// </summary>
    private static Models.ModelConfig MigrateConfig(Models.ModelConfig config)
    {
        // 古いファイルにバージョン情報がない場合は現在のバージョンを設定
        if (string.IsNullOrEmpty(config.Version))
        {
            // Only a null or empty Version is filled in; any non-empty value, even one that
            // differs from CurrentVersion, is kept, and the same instance is returned.
            config.Version = CurrentVersion;
        }

        return config;
    }

    /// <summary>
    /// JSONシリアライザのオプション。
    /// 日本語文字を\uXXXXにエスケープせずそのまま書き出す。
    /// 列挙型をcamelCaseの文字列で表現する。
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters =
        {
            new JsonStringEnumConverter(
                namingPolicy: JsonNamingPolicy.CamelCase,
                allowIntegerValues: true)
        }
    };
}
