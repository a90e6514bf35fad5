/*
 * Holds the user's settings as a set of section objects, and writes a fixed subset of them to
 * user-settings.json; Feedback, License and GpuPlugin are not in that subset. One anonymous object
 * drives saving and also defines which section names count as user sections, so saving and
 * migration always agree. Migration moves those sections out of a legacy settings file. It writes
 * the new file through a temp file and deletes the legacy file only after success or when nothing
 * is worth keeping. IO failures leave the legacy file in place and return false, so a later run
 * can retry. The Normalize methods repair null or startup-only values after loading.
 */
using System.IO;
using Nordatra.WpfFoundation.Services;
using GalreMex.Services.Announcements;
using GalreMex.Services.GpuPlugin.Models;
using Nordatra.Ipat;
using GalreMex.Services.Voting;
using CommunityToolkit.Mvvm.Messaging;
using Nordatra.Diagnostics;
using GalreMex.Infrastructure.GpuPlugin;
using GalreMex.Services.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace GalreMex;

/// <summary>
/// ユーザー設定。JSON保存される。
/// </summary>
public class AppSettings
{
    public event EventHandler? AnnouncementSettingsChanged;

    internal void NotifyAnnouncementSettingsChanged()
    {
        AnnouncementSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// <c>user-settings.json</c> で管理する設定セクションの名前。
    /// <see cref="BuildUserSectionsJson"/> と移行処理で共用する。
    /// </summary>
    internal static string[] UserSectionNames =>
        new AppSettings().BuildUserSectionsJson().Properties().Select(p => p.Name).ToArray();

    /// <summary>
    /// The anonymous property names become the JSON keys. AutoVotingStaking goes through
    /// EnsureAutoVotingStaking, so a null value is replaced by a copy of Prediction's staking
    /// values before writing; saving therefore also changes this instance.
    /// </summary>
    private JObject BuildUserSectionsJson() => JObject.FromObject(new
    {
        Dataset,
        Telemetry,
        Device,
        Prediction,
        Voting,
        AutoVotingStaking = EnsureAutoVotingStaking(),
        Ui,
        ModelSelection,
        JvLink,
        Announcements
    });

    /// <summary>
    /// 個人ユーザー設定（<c>user-settings.json</c>）を一時ファイル経由で置き換えて書き出す。
    /// </summary>
    public void SaveUserSettingsToFile(string filePath)
    {
        string json = BuildUserSectionsJson().ToString(Formatting.Indented);
        WriteUserSettingsAtomically(filePath, json);
    }

    /// <summary>
    /// 旧 <c>settings.json</c> に残る個人ユーザー設定（<see cref="UserSectionNames"/>）を
    /// <c>user-settings.json</c> へ移行する。有効な新ファイルが既にある場合は上書きせず Legacy を削除する。
    /// 成功すれば Legacy を削除して true、IO が失敗すれば Legacy を残して false を返す。
    /// Legacy JSON が破損している場合は Legacy を削除して既定値から開始する。
    /// </summary>
    public static bool MigrateLegacyUserSettings(string legacyFilePath, string userSettingsFilePath)
    {
        // When there is no legacy file there is nothing to migrate, and that counts as success.
        try
        {
            if (!MigrationFileExists(legacyFilePath))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            LogMigrationFailure(ex, "LegacyRead", legacyFilePath, userSettingsFilePath);
            return false;
        }

        try
        {
            // A parseable user-settings.json that already exists wins, and only the legacy file is
            // deleted. A corrupt one falls through, and the legacy sections overwrite it. Read
            // errors other than JSON parse errors come out of IsValidUserSettingsFile and reach
            // the DestinationRead handler.
            if (MigrationFileExists(userSettingsFilePath) &&
                IsValidUserSettingsFile(legacyFilePath, userSettingsFilePath))
            {
                TryDeleteLegacy(legacyFilePath);
                return true;
            }
        }
        catch (Exception ex)
        {
            LogMigrationFailure(ex, "DestinationRead", legacyFilePath, userSettingsFilePath);
            return false;
        }

        JObject legacyObject;
        try
        {
            legacyObject = JObject.Parse(File.ReadAllText(legacyFilePath));
        }
        catch (JsonReaderException ex)
        {
            // 破損した Legacy は削除して既定値から開始する。読み取り IO の失敗とは区別する。
            LogMigrationInvalidJson(ex, "LegacyParse", legacyFilePath, userSettingsFilePath);
            TryDeleteLegacy(legacyFilePath);
            return true;
        }
        catch (Exception ex)
        {
            LogMigrationFailure(ex, "LegacyRead", legacyFilePath, userSettingsFilePath);
            return false;
        }

        // Only user sections present in the legacy object are copied. For example, a legacy file
        // with Voting and License yields only Voting.
        var destination = new JObject();
        foreach (string sectionName in UserSectionNames)
        {
            JToken? section = legacyObject[sectionName];
            if (section is not null)
            {
                destination[sectionName] = section.DeepClone();
            }
        }

        // A legacy file with no user sections is deleted without creating the destination file.
        if (!destination.HasValues)
        {
            TryDeleteLegacy(legacyFilePath);
            return true;
        }

        // 一時ファイル→File.Move で置き換える。失敗時は Legacy を削除しない。
        try
        {
            WriteUserSettingsAtomically(userSettingsFilePath, destination.ToString(Formatting.Indented));
        }
        catch (Exception ex)
        {
            LogMigrationFailure(ex, "DestinationWrite", legacyFilePath, userSettingsFilePath);
            return false;
        }

        // TryDeleteLegacy swallows delete failures, so this still returns true. The next run then
        // finds a valid destination and only retries the delete.
        TryDeleteLegacy(legacyFilePath);
        return true;
    }

    /// <summary>
    /// ファイルの存在確認。<see cref="File.Exists(string)"/> と違い、
    /// ファイルやフォルダが無い場合以外の IO 失敗は例外として呼び出し側へ伝える。
    /// </summary>
    private static bool MigrationFileExists(string path)
    {
        try
        {
            // A directory at the path counts as no file. A missing file or folder gives false,
            // while other IO errors, such as access denied, propagate.
            return (File.GetAttributes(path) & FileAttributes.Directory) == 0;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to delete the legacy file and ignores any failure, so the file stays for the next
    /// migration run.
    /// </summary>
    private static void TryDeleteLegacy(string legacyFilePath)
    {
        try { File.Delete(legacyFilePath); } catch { /* 次回再試行に委ねる */ }
    }

    /// <summary>
    /// 既存の <c>user-settings.json</c> が JSON として読めるか確認する。
    /// 壊れていれば false を返し、移行処理は Legacy の内容で上書きする。
    /// </summary>
    private static bool IsValidUserSettingsFile(string legacyFilePath, string userSettingsFilePath)
    {
        // Only a JSON parse error makes the file invalid; any other exception escapes to the
        // caller.
        try
        {
            JObject.Parse(File.ReadAllText(userSettingsFilePath));
            return true;
        }
        catch (JsonReaderException ex)
        {
            LogMigrationInvalidJson(ex, "DestinationParse", legacyFilePath, userSettingsFilePath);
            return false;
        }
    }

    private static void LogMigrationFailure(Exception ex, string stage, string legacyFilePath, string userSettingsFilePath)
    {
        // Both paths are masked before logging, and the stage tag records which step failed.
        Log.Warning(
            ex,
            "ユーザー設定の移行を保留します: {MigrationStage}, Legacy={LegacyFilePath}, Destination={UserSettingsFilePath}",
            stage,
            SentryPiiMasker.MaskFilePath(legacyFilePath),
            SentryPiiMasker.MaskFilePath(userSettingsFilePath));
    }

    private static void LogMigrationInvalidJson(
        JsonReaderException ex,
        string stage,
        string legacyFilePath,
        string userSettingsFilePath)
    {
        // Only the line and position from the parse exception are logged, not the exception
        // itself.
        Log.Warning(
            "ユーザー設定のJSONを解析できません: {MigrationStage}, Legacy={LegacyFilePath}, Destination={UserSettingsFilePath}, Line={LineNumber}, Position={LinePosition}",
            stage,
            SentryPiiMasker.MaskFilePath(legacyFilePath),
            SentryPiiMasker.MaskFilePath(userSettingsFilePath),
            ex.LineNumber,
            ex.LinePosition);
    }

    private static void WriteUserSettingsAtomically(string path, string content)
    {
        // Writes the full content to path.tmp and then renames it over the target, so the target
        // holds either the old file or the complete new one. On failure the temp file is removed
        // on a best-effort basis and the original exception is rethrown.
        string tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, content);
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// 自動投票専用の資金管理設定。
    /// null なら <see cref="EnsureAutoVotingStaking"/> で予測設定から複製して生成する。
    /// </summary>
    public StakingSettings? AutoVotingStaking { get; set; }

    /// <summary>
    /// 自動投票用の資金管理設定を取得する。
    /// 未設定なら予測設定の値を複製した独立インスタンスを生成して格納する。
    /// </summary>
    public StakingSettings EnsureAutoVotingStaking()
    {
        // ??= stores the clone, so later calls return the same instance. A null Prediction falls
        // back to default values. Because the copy is independent, later edits to Prediction do
        // not reach it.
        return AutoVotingStaking ??= (Prediction ?? new PredictionSettings()).CloneStaking();
    }

    /// <summary>読み込み直後に呼び、自動投票用の資金管理設定を確定させる。</summary>
    public void NormalizeAutoVotingStakingAfterLoad() => EnsureAutoVotingStaking();
    public DatasetSettings Dataset { get; set; } = new();
    public FeedbackSettings Feedback { get; set; } = new();
    public TelemetrySettings Telemetry { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public DeviceSettings Device { get; set; } = new();
    public GpuPluginSettings GpuPlugin { get; set; } = new();
    public PredictionSettings Prediction { get; set; } = new();
    public VotingSettings Voting { get; set; } = new();
    /// <summary>
    /// Recreates a missing Voting section and always sets Mode to Off, so automatic modes never
    /// carry over to the next start.
    /// </summary>
    public void NormalizeVotingAfterLoad()
    {
        Voting ??= new VotingSettings();
        Voting.ResetModeOnStartup();
    }
    public void NormalizeJvLinkAfterLoad()
    {
        JvLink ??= new JvLinkSettings();
    }
    /// <summary>
    /// States is created with ordinal key comparison only when it is missing; a loaded dictionary
    /// is left as it is.
    /// </summary>
    public void NormalizeAnnouncementsAfterLoad()
    {
        Announcements ??= new AnnouncementSettings();
        Announcements.States ??= new Dictionary<string, AnnouncementDisplayState>(
            StringComparer.Ordinal);
    }

    public UiSettings Ui { get; set; } = new();
    public AnnouncementSettings Announcements { get; set; } = new();
    public ModelSelectionSettings ModelSelection { get; set; } = new();
    public JvLinkSettings JvLink { get; set; } = new();
}
