/*
 * Shows a summary of a ModelConfig built in earlier wizard steps and collects its name and
 * description. The constructor fills in the name (a timestamped default when none is set) and the
 * description, then builds the summary strings and counts through Refresh. Refresh has to be
 * called again when an earlier step changes the config. NameError checks the name as a file name,
 * IsValid follows it, and ApplyToConfig writes the trimmed name, the description and an update
 * time back into the same config.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// Step 4: 確認画面の ViewModel。
/// これまでのステップで組み立てた設定の要約を表示し、設定名(データセットのファイル名になる)と説明を入力させる。
/// </summary>
public partial class Step4ConfirmationViewModel : ObservableObject
{
    /// <summary>
    /// The same config object the earlier steps edit; Refresh reads it and ApplyToConfig writes to
    /// it.
    /// </summary>
    private readonly ModelConfig _config;

    /// <summary>設定名(保存するデータセットのファイル名になる)。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NameError), nameof(IsValid))]
    private string _configName = string.Empty;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private string _granularityDisplay = string.Empty;

    [ObservableProperty]
    private string _periodDisplay = string.Empty;

    [ObservableProperty]
    private int _analysisColumnCount;

    [ObservableProperty]
    private int _identifierColumnCount;

    [ObservableProperty]
    private string _pastRaceDisplay = string.Empty;

    [ObservableProperty]
    private int _derivedFeatureCount;

    [ObservableProperty]
    private int _importedFeatureCount;

    public Step4ConfirmationViewModel(ModelConfig config)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // A new config has no name yet, so a timestamped default keeps the file name unique and
        // valid.
        ConfigName = string.IsNullOrWhiteSpace(config.Name)
            ? "dataset_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
            : config.Name;
        Description = config.Description;
        Refresh();
    }

    /// <summary>設定名の入力エラー(問題なければ null)。</summary>
    public string? NameError
    {
        get
        {
            // The name is trimmed first, the same way ApplyToConfig trims it, so surrounding
            // spaces neither fail the check nor reach the file name.
            var name = ConfigName?.Trim() ?? string.Empty;
            if (name.Length == 0)
                return "設定名を入力してください。";
            // The set of forbidden characters comes from the running platform's
            // Path.GetInvalidFileNameChars.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return "設定名にファイル名に使えない文字 (\\ / : * ? \" < > | など) は使えません。";
            // A name ending in a period is rejected even though the period is a valid file name
            // character.
            if (name.EndsWith('.'))
                return "設定名の末尾にピリオドは使えません。";
            return null;
        }
    }

    public bool IsValid => NameError is null;

    /// <summary>
    /// 設定の内容から要約を読み直す(前のステップから戻ってきたときに呼ぶ)。
    /// </summary>
    public void Refresh()
    {
        // An enum value not listed here is shown by its enum name.
        GranularityDisplay = _config.DataGranularity switch
        {
            DataGranularity.Horse => "馬単位（1行 = 1レースの1頭）",
            DataGranularity.Race => "レース単位（1行 = 1レース）",
            _ => _config.DataGranularity.ToString(),
        };
        // A missing filter or a missing date on either side shows 指定なし for that side only.
        PeriodDisplay = $"{FormatDate(_config.Filter?.StartDate)} ～ {FormatDate(_config.Filter?.EndDate)}";
        AnalysisColumnCount = _config.Columns?.AnalysisData?.Count ?? 0;
        IdentifierColumnCount = _config.Columns?.Identifiers?.Count ?? 0;
        // A missing or disabled past-race setting shows 使用しない; a missing column key list counts as
        // 0 items.
        PastRaceDisplay = _config.PastRace is { Enabled: true } pastRace
            ? $"直近{pastRace.PastRaceCount}走・{pastRace.SelectedColumnKeys?.Count ?? 0}項目"
            : "使用しない";
        DerivedFeatureCount = _config.DerivedFeatures?.Specs?.Count ?? 0;
        // Definitions marked InjectionOnly are not counted as imported features.
        ImportedFeatureCount = _config.ImportedFeatures?.Definitions?.Count(d => !d.InjectionOnly) ?? 0;
    }

    /// <summary>
    /// 入力した設定名・説明を設定へ書き込み、更新日時を今にする。
    /// </summary>
    public void ApplyToConfig()
    {
        _config.Name = ConfigName?.Trim() ?? string.Empty;
        // A blank or whitespace-only description is stored as null instead of an empty string.
        _config.Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim();
        // The update time is local time, not UTC.
        _config.UpdatedAt = DateTime.Now;
    }

    /// <summary>yyyyMMdd の整数を yyyy/MM/dd にする。未指定は「指定なし」。</summary>
    private static string FormatDate(int? date)
    {
        // Null, zero and negative values all count as not set.
        if (date is not { } value || value <= 0)
            return "指定なし";
        // A value whose digits form no real calendar date, such as one with month 13, is shown as
        // its plain digits and is not rejected.
        return DateTime.TryParseExact(
                value.ToString(CultureInfo.InvariantCulture), "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)
            : value.ToString(CultureInfo.InvariantCulture);
    }
}
