/*
 * Stores the derived feature spec library as one JSON file and reads it back from disk on every
 * call, with no cache. Reads go through LoadLibrary, which returns an empty library for a missing
 * file and normalizes parsed data through MigrateLibrary. SaveSpecAsync and DeleteSpecAsync hold
 * _saveLock across load, change and SaveLibraryAsync. They load in strict mode, so a file that
 * can't be read, or a corrupt one that can't be moved aside, raises IOException instead of being
 * overwritten by a near-empty library. SaveLibraryAsync writes a temporary file and moves it over
 * the target.
 */
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using GalreMex.ViewModels.FeatureList;
using Serilog;

namespace GalreMex.Services.DatasetGeneration.DerivedFeatures;

/// <summary>
/// 派生特徴量スペックライブラリの永続化。
/// 保存先: %USERPROFILE%\Documents\GalreMex\configs\feature-specs\library.json
/// </summary>
public class FeatureSpecConfigService : IFeatureSpecConfigService
{
    /// <summary>現在のスキーマバージョン。</summary>
    public const string CurrentVersion = "1.0";

    private const string LibraryFileName = "library.json";
    /// <summary>
    /// An instance field, so it serializes saves and deletes made through the same service object;
    /// plain reads never take it.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>
    /// Property names and enum values are written in camel case, and relaxed escaping keeps
    /// non-ASCII text such as Japanese names unescaped in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// Virtual, so a subclass can change the folder; GetLibraryFilePath, and with it every load and
    /// save, follows the override.
    /// </summary>
    public virtual string GetConfigDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "GalreMex", "configs", "feature-specs");
    }

    public string GetLibraryFilePath()
    {
        return Path.Combine(GetConfigDirectory(), LibraryFileName);
    }

    public IReadOnlyList<DerivedFeatureSpec> GetAllSpecs()
    {
        return LoadLibrary().Specs.AsReadOnly();
    }

    public DerivedFeatureSpec? GetSpec(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return LoadLibrary().Specs.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// スペックを追加または更新する。同Idが存在する場合は置き換える。
    ///
    /// 並列呼び出しによるlost updateを防ぐため、_saveLockで直列化する。
    /// </summary>
    public async Task SaveSpecAsync(DerivedFeatureSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (string.IsNullOrWhiteSpace(spec.Id))
        {
            throw new ArgumentException("spec.Id を指定してください", nameof(spec));
        }

        await _saveLock.WaitAsync();
        try
        {
            // Strict load: a read failure or a failed quarantine throws here before anything is
            // written, and finally still releases the lock.
            var library = LoadLibrary(false);
            // Replaces the first spec with the same Id in place, keeping list order; a new Id is
            // appended. No validation happens here.
            var index = library.Specs.FindIndex(s => s.Id == spec.Id);
            if (index >= 0)
            {
                library.Specs[index] = spec;
            }
            else
            {
                library.Specs.Add(spec);
            }

            await SaveLibraryAsync(library);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>スペックを物理削除する。戻り値は実際に削除したかどうか。</summary>
    public async Task<bool> DeleteSpecAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        await _saveLock.WaitAsync();
        try
        {
            var library = LoadLibrary(false);
            // Removes every spec with that Id, duplicates included; when nothing matched no write
            // happens, so UpdatedAt stays as it was.
            var removed = library.Specs.RemoveAll(s => s.Id == id) > 0;
            if (removed)
            {
                await SaveLibraryAsync(library);
            }

            return removed;
        }
        finally
        {
            _saveLock.Release();
        }
    }

    public bool SpecExists(string id)
    {
        return GetSpec(id) != null;
    }

    /// <summary>
    /// The flag decides how failures end. True, used by GetAllSpecs, GetSpec and SpecExists, turns
    /// them into an empty library. False, used by SaveSpecAsync and DeleteSpecAsync, throws
    /// IOException instead.
    /// </summary>
    private FeatureSpecSet LoadLibrary(bool allowUnsafeEmptyOnFailure = true)
    {
        var filePath = GetLibraryFilePath();
        if (!File.Exists(filePath))
        {
            return new FeatureSpecSet { Version = CurrentVersion };
        }

        string json;
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (Exception ex)
        {
            // I/O 失敗（権限・ロック等）は本体を破損扱いにしない。退避もしない。
            Log.Warning(ex, "[FeatureSpecConfigService] ライブラリファイル読み込み失敗: {FilePath}", filePath);
            if (!allowUnsafeEmptyOnFailure)
            {
                throw new IOException($"library.json の読み込みに失敗したため保存を中止します: {filePath}", ex);
            }

            return new FeatureSpecSet { Version = CurrentVersion };
        }

        FeatureSpecSet library;
        try
        {
            library = JsonSerializer.Deserialize<FeatureSpecSet>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            // 構造的破損は退避して空ライブラリで再開する。
            // 退避に失敗した場合、保存経路では空ライブラリでの上書きを避けるため中止する。
            if (!QuarantineCorruptLibrary(filePath, ex) && !allowUnsafeEmptyOnFailure)
            {
                throw new IOException($"破損した library.json の退避に失敗したため保存を中止します: {filePath}", ex);
            }

            // A corrupt file that was moved aside yields an empty library in either mode, so a
            // following save writes a fresh file holding only the new spec while the old content
            // stays in the quarantine file.
            return new FeatureSpecSet { Version = CurrentVersion };
        }

        // Deserialize returns null for the JSON literal null; MigrateLibrary turns that into an
        // empty library.
        return MigrateLibrary(library);
    }

    /// <summary>
    /// 破損した library.json を一意(日時、重複時はGuidを付加) の退避ファイルへmoveする。
    /// 退避先は元ファイルと同一ディレクトリ。
    /// </summary>
    private static bool QuarantineCorruptLibrary(string filePath, Exception cause)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
            // Local time down to milliseconds; if that file name already exists, a GUID in N
            // format (32 hex digits) is appended.
            var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            var quarantinePath = Path.Combine(directory, $"library.corrupt.{stamp}.json");
            if (File.Exists(quarantinePath))
            {
                quarantinePath = Path.Combine(directory, $"library.corrupt.{stamp}.{Guid.NewGuid():N}.json");
            }

            // Any failure here, including the move itself, is logged and reported as false,
            // leaving the caller to decide between continuing and throwing.
            File.Move(filePath, quarantinePath);
            Log.Warning(cause, "[FeatureSpecConfigService] library.json が破損していたため退避しました。既存の派生特徴量を空状態で上書きしないよう、空ライブラリで再開します。退避先: {QuarantinePath}", quarantinePath);
            return true;
        }
        catch (Exception moveEx)
        {
            Log.Warning(moveEx, "[FeatureSpecConfigService] 破損した library.json の退避に失敗しました: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// ライブラリを一時ファイル経由で保存する。
    /// </summary>
    private async Task SaveLibraryAsync(FeatureSpecSet library)
    {
        var filePath = GetLibraryFilePath();

        // ディレクトリ存在確認・作成
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // CreatedAt が null の場合は新規作成時刻を設定
        if (!library.CreatedAt.HasValue)
        {
            // Set once from local time on the first save; later saves keep the value read from the
            // file.
            library.CreatedAt = DateTime.Now;
        }

        // UpdatedAt は常に現在時刻に更新
        library.UpdatedAt = DateTime.Now;

        // 全文シリアライズして一時ファイルへ書き込み、本体を上書き移動で置き換える。
        var json = JsonSerializer.Serialize(library, JsonOptions);
        // The full JSON goes to library.json.tmp first, and the target is only replaced after that
        // write has completed.
        var tempPath = filePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, filePath, overwrite: true);
    }

    /// <summary>
    /// ライブラリのマイグレーションを実行
    /// </summary>
    private static FeatureSpecSet MigrateLibrary(FeatureSpecSet library)
    {
        // A new FeatureSpecSet already has Version 1.0 and an empty Specs list.
        if (library == null)
        {
            library = new FeatureSpecSet();
        }

        // Version が未設定の場合は現在のバージョンに設定
        if (string.IsNullOrEmpty(library.Version))
        {
            library.Version = CurrentVersion;
        }

        // Specs が null の場合は空のリストに設定
        library.Specs ??= [];

        return library;
    }
}
