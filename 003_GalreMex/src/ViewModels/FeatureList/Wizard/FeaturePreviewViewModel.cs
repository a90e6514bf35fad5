/*
 * Builds a per-horse preview of one derived-feature block before it is saved. RunPreviewAsync
 * picks a target race, fetches that race's horses, runs the extractor with the current block spec
 * under a temporary ID, and turns each horse result into a FeaturePreviewRow. The target is the
 * manually chosen SelectedRace or, when that is null, the sample race selector's pick, which is
 * then mirrored into the year, month-day and race selectors. Those selectors form a cascade over a
 * confirmed-race cache loaded during the first preview: a year refills month-days, a month-day
 * refills races, and picking a race switches to manual mode and reruns. IsPreviewLoading with
 * _previewPending collapses requests made during a run into one follow-up run, and
 * _isReflectingAutoSampleRaceSelection keeps the internal mirroring from counting as a manual
 * pick.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Models;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.DatasetGeneration.DerivedFeatures;
using GalreMex.Services.DatasetGeneration.ImportedFeatures;
using GalreMex.Services.Inference;
using GalreMex.Services.Inference.Models;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.FeatureList.Wizard;

/// <summary>
/// プレビューペイン内の 1 馬分の表示行。
/// 値は抽出器の Features[previewId] から取り出した表示文字列。Missing の場合は
/// <c>IsMissing=true</c> でマーカーを出し、値表示は「—」にする。
/// </summary>
public sealed class FeaturePreviewRow
{
    /// <summary>
    /// Key used by RunPreviewAsync both to order the rows and to find the horse whose Bamei and
    /// KisyuName fill this row.
    /// </summary>
    public int Umaban { get; }
    public string Bamei { get; }
    public string KisyuName { get; }
    public string ValueDisplay { get; }
    /// <summary>
    /// True when the extractor result has no entry, or a null entry, for the preview ID;
    /// ValueDisplay is then the dash placeholder.
    /// </summary>
    public bool IsMissing { get; }

    public FeaturePreviewRow(int umaban, string bamei, string kisyuName, string valueDisplay, bool isMissing)
    {
        Umaban = umaban;
        Bamei = bamei;
        KisyuName = kisyuName;
        ValueDisplay = valueDisplay;
        IsMissing = isMissing;
    }
}

/// <summary>
/// ウィザードのプレビューペイン VM。
///
/// プレビュー仕様に対応:
/// - プレビュー対象日は「最新の確定済みレース」（サンプルレース自動解決 = <see cref="ISampleRaceSelector"/>）をデフォルトに使う。
/// - プレビューボタンで現在編集中のブロック仕様（<see cref="_getBlockSpec"/>）から一時的な <see cref="DerivedFeatureSpec"/> を組み立て、
///   <see cref="IInferenceFeatureExtractor.ExtractFeaturesForRaceAsync"/> に渡す。現在レースの値・過去走行の
///   Missing リスト・派生特徴量すべてを保存前に確認できるようにする。
/// - サンプルレース自動選択が 0 件のとき「実データが未同期のためプレビューできません（特徴量の保存は可能です）。」を
///   表示するハンドリングを持つ。
///
/// 本 VM は「サンプルレース解決結果からプレビューを作る」コーディネーションを持つ。手動レース選択は、
/// 同梱の年 → 月日 → レースのセレクター（<see cref="AvailableYearsForOverride"/> / <see cref="SelectedYearForOverride"/>
/// / <see cref="AvailableMonthDaysForOverride"/> / <see cref="SelectedMonthDayForOverride"/> / <see cref="AvailableRacesForOverride"/> /
/// <see cref="SelectedRaceOptionForOverride"/>）で行う。
/// セレクターは「確定済みレースすべてから選ぶ」ロジック（<see cref="SampleRaceSelector.IsConfirmedResultRace"/>）の上に、
/// 開催の単位（年 → 月日）で絞り込む UX を載せたもの。
/// トグルで「自動（サンプルレース解決）に戻す」が押された時点（<see cref="UseAutoSampleRaceCommand"/>）で
/// <see cref="SelectedRace"/> を <c>null</c> に戻してから自動オーバーライドする（セレクター反映用の内部代入では外さない）。
/// 内容変化（ブロックセクション / 過去走行定義の編集、<see cref="IsUsingAutoSampleRace"/> の切替）で
/// <see cref="RequestAutoPreview"/> を呼ぶと、いずれかで一度でもプレビューが実行されている場合に限り再計算する。
/// </summary>
public partial class FeaturePreviewViewModel : ObservableObject
{
    /// <summary>「実データが未同期」を示すユーザー向けメッセージ。単一ソースとして公開し、ItemListView の説明テキストからも参照する。</summary>
    public const string NotSyncedMessage = "実データが未同期のためプレビューできません(特徴量の保存は可能です)。";

    /// <summary>プレビュー用に一時的に付与する派生特徴量 ID / 名前。</summary>
    private const string PreviewViewId = "__preview__";

    private readonly IInferenceFeatureExtractor _featureExtractor;
    private readonly IRaceDataService _raceDataService;
    private readonly ISampleRaceSelector _sampleRaceSelector;
    /// <summary>
    /// Invoked once per preview run, so each run sees the block as it is edited at that moment; the
    /// returned spec's Id and Name are overwritten with PreviewViewId.
    /// </summary>
    private readonly Func<DerivedFeatureSpec> _getBlockSpec;
    /// <summary>
    /// Optional; when null every preview runs without imported features, because
    /// BuildReferencedImportedFeaturesAsync returns null straight away.
    /// </summary>
    private readonly IImportedFeatureStore? _importedFeatureStore;

    /// <summary>
    /// Doubles as the reentry guard: RunPreviewAsync only records a pending request while this is
    /// true.
    /// </summary>
    [ObservableProperty]
    private bool _isPreviewLoading;

    /// <summary>
    /// Set only when the sample race selector returns no race; cleared at the start of each run.
    /// </summary>
    [ObservableProperty]
    private string? _previewUnavailableMessage;

    /// <summary>
    /// Set when the horse list cannot be fetched or is empty, or when anything in the run throws;
    /// cleared at the start of each run.
    /// </summary>
    [ObservableProperty]
    private string? _previewErrorMessage;

    /// <summary>
    /// Null means "resolve the sample race". After an auto run it holds the resolved race, so later
    /// runs reuse that race until UseAutoSampleRaceAsync clears it again.
    /// </summary>
    [ObservableProperty]
    private RA? _selectedRace;

    /// <summary>
    /// RunPreviewAsync does not read this; it branches on SelectedRace. This flag is set false by a
    /// manual race pick and true by UseAutoSampleRaceAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isUsingAutoSampleRace = true;

    /// <summary>現在プレビュー対象となっているレース表記（見出し用）。<see cref="SelectedRace"/> が切り替わると更新する。</summary>
    public string SelectedRaceDisplay => SelectedRace is null ? string.Empty : new RaceOption(SelectedRace).Display;

    /// <summary>
    /// Cleared at the start of every run and refilled in ascending Umaban order.
    /// </summary>
    public ObservableCollection<FeaturePreviewRow> PreviewRows { get; } = new();

    /// <summary>
    /// 手動オーバーライド用の確定済みレース一覧キャッシュ。
    /// 初回のプレビュー時に <see cref="IRaceDataService.GetRacesByDateRangeAsync"/> の結果を
    /// <see cref="SampleRaceSelector.IsConfirmedResultRace"/> で絞って 1 度だけ取得し、
    /// 以降は 3 つの同梱セレクターの構築は全部これを読み替えるだけ（DB 再取得は発生しない）。
    /// </summary>
    private IReadOnlyList<RA>? _confirmedRaceCache;

    /// <summary>キャッシュ取得に成功したか。取得に失敗した場合は立てず、次回のプレビューで再試行する。</summary>
    private bool _confirmedRaceCacheLoaded;

    /// <summary>
    /// Each change runs LoadMonthDaysForOverride, which clears the month-day and race selections
    /// below it.
    /// </summary>
    [ObservableProperty]
    private string? _selectedYearForOverride;

    /// <summary>
    /// Each change rebuilds AvailableRacesForOverride from the cache.
    /// </summary>
    [ObservableProperty]
    private MonthDayItem? _selectedMonthDayForOverride;

    /// <summary>
    /// A non-null value set outside the auto mirroring makes that race the manual target and starts
    /// a preview.
    /// </summary>
    [ObservableProperty]
    private RaceOption? _selectedRaceOptionForOverride;

    /// <summary>自動オーバーライドの内部再計算中に <see cref="SelectedRaceOptionForOverride"/> の setter で手動扱いに倒れるのを避けるフラグ。</summary>
    private bool _isReflectingAutoSampleRaceSelection;

    /// <summary>
    /// 一度でもプレビュー（<see cref="RunPreviewAsync"/>）が実行された状態であることを示すフラグ。
    /// <c>false</c> の間は
    /// <see cref="RequestAutoPreview"/>（内容変化の自動再プレビュー）が何もしない。
    /// </summary>
    private bool _autoPreviewEnabled;

    /// <summary>
    /// プレビュー計算中にプレビュー要求を受けた場合に
    /// 「完了後にもう一度計算し直す」ためのフラグ（編集操作が連続したら直近の編集が反映されるよう 1 回だけ再計算する）。
    /// </summary>
    private bool _previewPending;

    /// <summary>
    /// プレビュー時に参照した持込特徴量定義リストの簡易キャッシュ。
    /// 初回プレビュー時に <see cref="IImportedFeatureStore.GetAllDefinitionsAsync"/> の結果をここに保持し、以降のプレビューは
    /// このリストからブロック定義の参照キーに該当する定義のみを抽出して使い回す（プレビュー打鍵のたびにライブラリ DB を
    /// 引き直さない）。プレビュー 1 セッション内では再読込しない扱い。
    /// </summary>
    private IReadOnlyList<ImportedFeatureDefinition>? _cachedImportedDefinitions;
    /// <summary>
    /// Becomes true only after a successful load and is never reset here, so definitions are read
    /// once per view-model instance; a failed load leaves it false so the next preview retries.
    /// </summary>
    private bool _importedDefinitionsLoaded;

    /// <summary>
    /// 年セレクターに現在同梱されている確定済みレースの年一覧（降順）。「自動（サンプルレース）」選択時も、
    /// <see cref="ReflectAutoSampleRaceInOverrideSelectors"/> で最新日を反映した常時データ源として保持する
    /// （年セレクターが一時的に空になることがない）。
    /// </summary>
    public ObservableCollection<string> AvailableYearsForOverride { get; } = new();

    /// <summary>月日セレクターに現在同梱されている月日一覧（<see cref="SelectedYearForOverride"/> で絞り込んだあとの、昇順）。</summary>
    public ObservableCollection<MonthDayItem> AvailableMonthDaysForOverride { get; } = new();

    /// <summary>
    /// 明示的な手動オーバーライドのセレクター（年 → 月日 → 当日のレース）。
    /// 表示は <see cref="RaceOption.Display"/>。明示的にオーバーライドされた場合だけプレビュー対象に
    /// なる（<see cref="SelectedRace"/>）。含める対象は結果確定済みのレース（<see cref="SampleRaceSelector.IsConfirmedResultRace"/>）。
    /// <see cref="SelectedRaceOptionForOverride"/> で選ぶと <see cref="SelectedRace"/> にそのレースが入る。
    /// </summary>
    public ObservableCollection<RaceOption> AvailableRacesForOverride { get; } = new();

    /// <summary>
    /// All dependencies except the imported-feature store are required and throw
    /// ArgumentNullException when null.
    /// </summary>
    public FeaturePreviewViewModel(
        IInferenceFeatureExtractor featureExtractor,
        IRaceDataService raceDataService,
        ISampleRaceSelector sampleRaceSelector,
        Func<DerivedFeatureSpec> getBlockSpec,
        IImportedFeatureStore? importedFeatureStore = null)
    {
        _featureExtractor = featureExtractor ?? throw new ArgumentNullException(nameof(featureExtractor));
        _raceDataService = raceDataService ?? throw new ArgumentNullException(nameof(raceDataService));
        _sampleRaceSelector = sampleRaceSelector ?? throw new ArgumentNullException(nameof(sampleRaceSelector));
        _getBlockSpec = getBlockSpec ?? throw new ArgumentNullException(nameof(getBlockSpec));
        _importedFeatureStore = importedFeatureStore;
    }

    partial void OnSelectedRaceChanged(RA? value)
    {
        // SelectedRaceDisplay is computed from SelectedRace and has no backing field, so its
        // change must be raised by hand here.
        OnPropertyChanged(nameof(SelectedRaceDisplay));
    }

    partial void OnSelectedYearForOverrideChanged(string? value)
    {
        // First step of the selector cascade: the new year drives the month-day list.
        LoadMonthDaysForOverride(value);
    }

    /// <summary>
    /// 選んだ月日でキャッシュを絞り、当日のレース（レース番号順）を <see cref="AvailableRacesForOverride"/> に展開する。
    /// </summary>
    partial void OnSelectedMonthDayForOverrideChanged(MonthDayItem? value)
    {
        AvailableRacesForOverride.Clear();
        // Nulling the race option cannot start a preview, because
        // OnSelectedRaceOptionForOverrideChanged ignores null.
        SelectedRaceOptionForOverride = null;

        // Before the cache is loaded, or with no year selected, the race selector stays empty.
        if (value is null || _confirmedRaceCache is null || string.IsNullOrEmpty(SelectedYearForOverride))
        {
            return;
        }

        // A year string that is not an integer leaves the race list empty instead of throwing.
        if (!int.TryParse(SelectedYearForOverride, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yearNum))
        {
            return;
        }

        // Races of the chosen day are ordered by race number, so a day holding races 1 to 12 lists
        // them in that order.
        var races = _confirmedRaceCache
            .Where(r => r.Year == yearNum && r.MonthDay == value.MonthDay)
            .OrderBy(r => r.RaceNum);

        foreach (var race in races)
        {
            AvailableRacesForOverride.Add(new RaceOption(race));
        }
    }

    /// <summary>
    /// 手動でレースが選ばれたら、そのレースをプレビュー対象にして再計算する
    /// （自動選択の反映中の内部代入では何もしない）。
    /// </summary>
    partial void OnSelectedRaceOptionForOverrideChanged(RaceOption? value)
    {
        // Ignoring both the mirroring flag and null means that clearing the selectors and
        // mirroring the auto race never switch the view into manual mode.
        if (_isReflectingAutoSampleRaceSelection || value?.Race is null)
        {
            return;
        }

        // SelectedRace must be set before the run starts so that RunPreviewAsync uses this race
        // instead of resolving the sample race.
        SelectedRace = value.Race;
        IsUsingAutoSampleRace = false;
        // Started without awaiting; if a run is already in progress this request turns into a
        // single pending rerun.
        _ = RunPreviewAsync();
    }

    /// <summary>
    /// 手動オーバーライド用のセレクター構築のために、結果確定済みレース一覧を DB から 1 度だけ取得してキャッシュする
    /// （3 つのセレクターを DB 往復なしで組めるようにする）。
    /// 取れなかった場合（未同期など）はキャッシュなしのままで、セレクターは空のままになる。
    /// </summary>
    private async Task EnsureConfirmedRaceCacheLoadedAsync()
    {
        if (_confirmedRaceCacheLoaded)
        {
            return;
        }

        // Called with both date bounds null; the result is narrowed to races with confirmed
        // results just below.
        var confirmed = await _raceDataService.GetRacesByDateRangeAsync(null, null);
        if (!confirmed.IsSuccess || confirmed.Value is null)
        {
            // 取得失敗時はキャッシュなし（セレクターは空）のまま — ただし失敗キャッシュ自体は保持しない
            // （次回操作で再試行できるよう _confirmedRaceCacheLoaded は立てない）。
            return;
        }

        // Materialized once with ToList so that every later selector query filters the same fixed
        // list.
        _confirmedRaceCache = confirmed.Value
            .Where(SampleRaceSelector.IsConfirmedResultRace)
            .ToList();
        _confirmedRaceCacheLoaded = true;
        // The rebuild selects the newest year, which cascades into the month-day and race lists;
        // no race option is chosen, so no extra preview starts.
        RebuildAvailableYearsForOverride();
    }

    /// <summary>
    /// <see cref="_confirmedRaceCache"/> から年一覧（降順＝新しい年が上）を再構築する。
    /// </summary>
    private void RebuildAvailableYearsForOverride()
    {
        // Cleared first so that a rebuild never duplicates years.
        AvailableYearsForOverride.Clear();

        if (_confirmedRaceCache is null)
        {
            return;
        }

        // For example, races in 2023, 2024 and 2024 yield the entries "2024" then "2023".
        var years = _confirmedRaceCache
            .Select(r => r.Year)
            .Distinct()
            .OrderByDescending(y => y);

        foreach (var year in years)
        {
            AvailableYearsForOverride.Add(year.ToString(CultureInfo.InvariantCulture));
        }

        // 最新年が先頭（もっとも新しい年）にあるので、それを SelectedYearForOverride にする。
        if (AvailableYearsForOverride.Count > 0)
        {
            // Assigning the year triggers LoadMonthDaysForOverride through the change hook.
            SelectedYearForOverride = AvailableYearsForOverride[0];
        }
    }

    /// <summary>
    /// 選んだ年でキャッシュを絞り、その年に開催のあった月日（昇順）を <see cref="AvailableMonthDaysForOverride"/> に展開する
    /// 選んだ年が空・数値でない・キャッシュがない場合は
    /// 月日セレクターを空のままにする。
    /// </summary>
    private void LoadMonthDaysForOverride(string? year)
    {
        AvailableMonthDaysForOverride.Clear();
        AvailableRacesForOverride.Clear();
        SelectedMonthDayForOverride = null;
        // Clearing the downstream selections first keeps a stale month-day or race from one year
        // attached to another year.
        SelectedRaceOptionForOverride = null;

        if (string.IsNullOrEmpty(year) || _confirmedRaceCache is null)
        {
            return;
        }

        // A year that does not parse as an integer leaves both lists empty.
        if (!int.TryParse(year, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yearNum))
        {
            return;
        }

        // Each distinct month-day of the year appears once, even when several races ran that day.
        var monthDays = _confirmedRaceCache
            .Where(r => r.Year == yearNum)
            .Select(r => r.MonthDay)
            .Distinct()
            .OrderBy(m => m);

        foreach (var md in monthDays)
        {
            AvailableMonthDaysForOverride.Add(new MonthDayItem(md));
        }

        // 一覧は昇順だが、手動オーバーライドは「もっとも新しい月日」を初期選択にする。
        if (AvailableMonthDaysForOverride.Count > 0)
        {
            // Index ^1 is the last and, in ascending order, the latest month-day; assigning it
            // fills the race list for that day.
            SelectedMonthDayForOverride = AvailableMonthDaysForOverride[^1];
        }
    }

    /// <summary>
    /// 自動オーバーライド（最新日のサンプルレース）確定後に、年 / 月日 / レースのセレクターを
    /// 自動で選ばれたレースと揃える。
    /// セレクター変更フラグで、この内部代入が手動扱いに倒れるのを防ぐ。
    /// </summary>
    private void ReflectAutoSampleRaceInOverrideSelectors(RA race)
    {
        // Raised before any assignment and lowered in finally, so an exception cannot leave manual
        // picks permanently ignored.
        _isReflectingAutoSampleRaceSelection = true;
        try
        {
            // This assignment cascades into the month-day list; if the year is unchanged the hook
            // does not fire and the existing lists stay as they are.
            SelectedYearForOverride = race.Year.ToString(CultureInfo.InvariantCulture);

            // SelectedYearForOverride = ... の時点で OnSelectedYearForOverrideChanged が LoadMonthDaysForOverride を呼び、
            // キャッシュから当年の月日一覧は揃っている。ここでは同じ月日を引き直して現在選択にする。
            var monthDay = AvailableMonthDaysForOverride.FirstOrDefault(m => m.MonthDay == race.MonthDay);
            // Null when the race's month-day is not in the cached list; the race list is then left
            // empty.
            SelectedMonthDayForOverride = monthDay;

            // Matched by Id, so a race missing from the day's list leaves the race selector with
            // no selection.
            var raceOption = AvailableRacesForOverride.FirstOrDefault(o => o.Race.Id == race.Id);
            SelectedRaceOptionForOverride = raceOption;
        }
        finally
        {
            _isReflectingAutoSampleRaceSelection = false;
        }
    }

    [RelayCommand]
    private async Task UseAutoSampleRaceAsync()
    {
        // 自動モードへ戻したときは手動選択を解除する（Auto トグル）。
        SelectedRace = null;
        IsUsingAutoSampleRace = true;
        // SelectedRace is null here, so this run resolves the sample race anew instead of reusing
        // the last one.
        await RunPreviewAsync();
    }

    [RelayCommand]
    public Task RefreshPreviewAsync() => RunPreviewAsync();

    /// <summary>
    /// ブロック内容の変化（ItemListViewModel から反映される）を受けた自動再プレビュー。
    /// <see cref="_autoPreviewEnabled"/> が立っていない（＝一度もプレビューが実行されて
    /// いない）間は何もしない。
    /// </summary>
    public void RequestAutoPreview()
    {
        if (!_autoPreviewEnabled)
        {
            return;
        }

        // Started without awaiting; overlapping requests are absorbed by the pending flag in
        // RunPreviewAsync.
        _ = RunPreviewAsync();
    }

    public async Task RunPreviewAsync()
    {
        if (IsPreviewLoading)
        {
            // プレビュー計算中の要求には計算完了後に追従する（最新編集だけが反映されていればよく、回数の積み上げは要らない）。
            _previewPending = true;
            return;
        }

        // Marking the run as loading before any await makes calls that arrive during the run defer
        // to _previewPending.
        IsPreviewLoading = true;
        // Enabled even if this run later fails, so further edits still trigger automatic previews.
        _autoPreviewEnabled = true;
        PreviewUnavailableMessage = null;
        PreviewErrorMessage = null;
        PreviewRows.Clear();

        try
        {
            // Loaded before the race is resolved so that the mirroring step can find the auto race
            // in the selectors; an exception here ends up in the catch below.
            await EnsureConfirmedRaceCacheLoadedAsync();

            var race = SelectedRace;
            if (race is null)
            {
                // 自動オーバーライド: サンプルレース解決の結果を使う。
                race = await SelectAutoSampleRaceAsync();
                if (race is null)
                {
                    // Leaves the rows empty with PreviewUnavailableMessage showing; the finally
                    // block still clears the loading flag.
                    return;
                }

                SelectedRace = race;
                // Mirrors the auto race into the selectors, under the mirroring flag so it is not
                // treated as a manual pick.
                ReflectAutoSampleRaceInOverrideSelectors(race);
            }

            var horsesResult = _raceDataService.GetHorsesByRaceId(race.Id);
            // An empty horse list is treated the same as a failed fetch.
            if (!horsesResult.IsSuccess || horsesResult.Value is null || horsesResult.Value.Count == 0)
            {
                PreviewErrorMessage = "レースの出走馬情報を取得できませんでした。";
                return;
            }

            var weightResult = _raceDataService.GetHorseWeightsByRaceId(race.Id);
            // Weights are optional: a failed fetch passes null to the extractor instead of
            // stopping the preview.
            var horseWeight = weightResult.IsSuccess ? weightResult.Value : null;

            // 編集中のブロック仕様に一時 ID を付けて、プレビュー専用の派生特徴量として抽出する。
            var previewSpec = _getBlockSpec();
            previewSpec.Id = PreviewViewId;
            previewSpec.Name = PreviewViewId;

            var importedFeatures = await BuildReferencedImportedFeaturesAsync(previewSpec);

            // Requests only the preview ID as an output column and passes the edited spec as the
            // only derived spec.
            var blockResults = await _featureExtractor.ExtractFeaturesForRaceAsync(
                race,
                horsesResult.Value,
                horseWeight,
                featureColumns: [PreviewViewId],
                raceChanges: null,
                derivedFeatures: new FeatureSpecSet { Specs = [previewSpec] },
                importedFeatures: importedFeatures,
                importedLookup: null);

            // Grouping before ToDictionary keeps the first horse per Umaban, so duplicate horse
            // numbers cannot make ToDictionary throw.
            var horseByUmaban = horsesResult.Value
                .GroupBy(h => h.Umaban)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var row in blockResults.HorseResults.OrderBy(h => h.Umaban))
            {
                // For example, a null or absent value gives "—" with IsMissing true, while a value
                // of 0.5 gives "0.5", formatted with the invariant culture.
                var hasValue = row.Features.TryGetValue(PreviewViewId, out var raw) && raw != null;
                var valueDisplay = hasValue
                    ? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "—"
                    : "—";

                string bamei = "—";
                string kisyu = "—";
                // A result row with no matching horse keeps the dash placeholders for name and
                // jockey.
                if (horseByUmaban.TryGetValue(row.Umaban, out var horse))
                {
                    bamei = string.IsNullOrEmpty(horse.Bamei) ? "—" : horse.Bamei;
                    kisyu = string.IsNullOrEmpty(horse.KisyuRyakusyo) ? "—" : horse.KisyuRyakusyo;
                }

                PreviewRows.Add(new FeaturePreviewRow(row.Umaban, bamei, kisyu, valueDisplay, !hasValue));
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[FeaturePreviewViewModel] プレビュー計算に失敗しました");
            // Logs the full exception and shows the user only a generic message.
            PreviewErrorMessage = "プレビューの計算中にエラーが発生しました。";
        }
        finally
        {
            // プレビュー計算中に届いた要求があれば、計算完了時点で 1 回だけ再計算する。
            // 内容が安定しているうちは計算が止まるので無限ループには入らない。
            IsPreviewLoading = false;
            if (_previewPending)
            {
                // Cleared before the rerun starts so that requests arriving during that rerun
                // schedule one more run; the rerun reads the block spec current at that moment.
                _previewPending = false;
                _ = RunPreviewAsync();
            }
        }
    }

    /// <summary>
    /// プレビュー対象のブロック仕様が参照する持込特徴量定義を、ライブラリ（<see cref="_importedFeatureStore"/>）から
    /// ブロックセクションの参照キー（<see cref="DerivedFeatureBlockSourceKeys.Collect"/>）で抽出して構築する。
    /// 定義リストはプレビュー 1 セッション内で<see cref="_cachedImportedDefinitions"/>にキャッシュして使い回す。
    /// ストア未配線（null）・参照がない・ストア読み込みに失敗した場合は
    /// <c>null</c>（＝空集合相当）を返す。
    /// </summary>
    private async Task<ImportedFeatureSet?> BuildReferencedImportedFeaturesAsync(DerivedFeatureSpec previewSpec)
    {
        if (_importedFeatureStore is null)
        {
            return null;
        }

        // A block that references no imported keys skips loading the library entirely.
        var referencedKeys = DerivedFeatureBlockSourceKeys.Collect(previewSpec);
        if (referencedKeys.Count == 0)
        {
            return null;
        }

        if (!_importedDefinitionsLoaded)
        {
            try
            {
                var all = await _importedFeatureStore.GetAllDefinitionsAsync();
                // A null result from the store counts as an empty library and still marks the
                // definitions as loaded.
                _cachedImportedDefinitions = all ?? Array.Empty<ImportedFeatureDefinition>();
                _importedDefinitionsLoaded = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[FeaturePreviewViewModel] 持込特徴量ライブラリの読み込みに失敗しました");
                // Returns null and leaves the loaded flag false, so the preview proceeds without
                // imported features and the next preview retries the load.
                return null;
            }
        }

        // For example, a block that references keys A and B against a library holding only A gets
        // a set with one definition.
        var referenced = (_cachedImportedDefinitions ?? Array.Empty<ImportedFeatureDefinition>())
            .Where(d => referencedKeys.Contains(d.Id))
            .ToList();
        // 参照された定義が 1 件もなければ null（＝参照なし）を返す。
        return referenced.Count == 0 ? null : new ImportedFeatureSet { Definitions = referenced };
    }

    private async Task<RA?> SelectAutoSampleRaceAsync()
    {
        var race = await _sampleRaceSelector.SelectAutoSampleRaceAsync();
        if (race is null)
        {
            // An empty selection is reported as unsynced data rather than as an error;
            // RunPreviewAsync then stops without rows.
            PreviewUnavailableMessage = NotSyncedMessage;
        }

        return race;
    }
}
