/*
 * Drives the wizard step where the user picks a race date range, racecourses and several filter
 * groups, and shows how many races match. The constructor copies `_config.Filter` into the view
 * state while change handling is held back. After that, any change to a filter group, course or
 * date starts a 500 ms debounced preview. The preview writes the view state back into
 * `_config.Filter`, clones it, counts matching races on the thread pool and updates the count and
 * summary. `_previewGeneration` makes sure only the newest request's result is shown.
 * `InitializeAsync` is meant to run after construction to load the date bounds, and `Dispose`
 * detaches the handlers and cancels any pending debounce.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Core.Utils;
using JvLinkWrapper.Enums;
using GalreMex.Infrastructure;
using GalreMex.Services;
using GalreMex.Services.DatasetGeneration;
using GalreMex.Services.ModelConfig.Models;
using GalreMex.ViewModels.Wizard.FilterGroups;
using Serilog;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// Step 2: データ期間・レースフィルタ設定のViewModel
/// </summary>
public partial class Step2DataFilterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared with the caller and changed in place: `UpdateConfig` writes into `_config.Filter`,
    /// and every preview refresh calls it, so the caller's config follows the UI.
    /// </summary>
    private readonly Services.ModelConfig.Models.ModelConfig _config;
    /// <summary>
    /// When null, `InitializeAsync` returns at once, debounced refreshes do nothing and
    /// `RefreshPreviewAsync` forces a count of 0, so `CanProceed` stays false.
    /// </summary>
    private readonly IRaceDataService? _raceDataService;
    /// <summary>
    /// Used only by `InitializeAsync` to read the latest confirmed race date; when null,
    /// `DataFreshnessInfo` stays empty.
    /// </summary>
    private readonly IDatasetGenerationService? _datasetGenerationService;

    // DB 内で最新の確定済みレース日（yyyyMMdd）。
    // null は読み取り前又は読み取り失敗（UpdateDataFreshnessInfo は null のとき表示を消す）。
    private int? _latestConfirmedRaceDate;

    /// <summary>
    /// Ten courses, all selected by default; `LoadFromConfig` overrides this only when the config
    /// lists at least one course.
    /// </summary>
    public ObservableCollection<CourseSelection> Courses { get; }

    /// <summary>
    /// Not backed by a field, so change notification is raised by hand from the count, loading and
    /// filter-change handlers. For example, a count of 120 while loading is false and the distance
    /// is valid gives true; a count of 0, or a pending debounce, gives false.
    /// </summary>
    public bool CanProceed => MatchingRaceCount > 0 && !IsCountLoading && DistanceError is null;

    /// <summary>
    /// カスタム距離が正の最小距離・最大距離の組になっている場合はnull。
    /// カスタムOFFのときは入力値が保存・検証対象にならないのでnullを返す。
    /// </summary>
    public string? DistanceError
    {
        get
        {
            if (!Distance.UseCustomDistance)
            {
                return null;
            }

            // Examples: a custom range of 1200–1000 fails because max < min; 0–1600 fails because
            // min is not positive; 1600–1600 passes.
            return Distance.CustomMinDistance > 0 && Distance.CustomMaxDistance >= Distance.CustomMinDistance
                ? null
                : "カスタム距離は正の整数で入力し、最小距離を最大距離以下にしてください。";
        }
    }

    /// <summary>
    /// Null means no lower bound is set; it goes to the config through `ToDateIntOrNull`, and any
    /// change schedules a debounced preview.
    /// </summary>
    [ObservableProperty]
    private DateTime? _startDate;

    [ObservableProperty]
    private DateTime? _endDate;

    /// <summary>
    /// Placeholder until `InitializeAsync` reads the first setup date; the start-date commands also
    /// use it as their base when `StartDate` is null.
    /// </summary>
    [ObservableProperty]
    private DateTime _minAvailableDate = new DateTime(2000, 1, 1);

    /// <summary>
    /// Stays at today unless the race date range query returns a maximum; the end-date commands
    /// fall back to it.
    /// </summary>
    [ObservableProperty]
    private DateTime _maxAvailableDate = DateTime.Today;

    public SurfaceFilter Surface { get; } = new();

    public AgeFilter Age { get; } = new();

    public GradeFilter Grade { get; } = new();

    public RaceConditionFilter RaceCondition { get; } = new();

    public DistanceFilter Distance { get; } = new();

    public GenderFilter Gender { get; } = new();

    public WeightTypeFilter WeightType { get; } = new();

    [ObservableProperty]
    private int _matchingRaceCount;

    /// <summary>
    /// Set to true as soon as a debounce starts, so `CanProceed` is false during the 500 ms wait as
    /// well as during the query.
    /// </summary>
    [ObservableProperty]
    private bool _isCountLoading;

    [ObservableProperty]
    private string _filterSummary = "";

    [ObservableProperty]
    private string _dataFreshnessInfo = string.Empty;
    /// <summary>
    /// Blocks the course and date handlers from starting refreshes while the constructor loads
    /// values; filter groups are held back separately through `SuppressEvents`.
    /// </summary>
    private bool _isInitializing;
    private bool _disposed;
    /// <summary>
    /// One source per pending debounce; each new change cancels and replaces it, so only the last
    /// change in a burst reaches the query.
    /// </summary>
    private System.Threading.CancellationTokenSource? _debounceTokenSource;
    private const int DebounceDelayMs = 500;
    /// <summary>
    /// Raised by every debounce start and every refresh; a refresh applies its result only if the
    /// counter still matches the value it took.
    /// </summary>
    private int _previewGeneration;

    /// <summary>
    /// The initialising flag and group suppression are set before `LoadFromConfig` so that
    /// assigning loaded values starts no previews. Both are released at the end, so the first real
    /// preview comes from `InitializeAsync` or a later user change.
    /// </summary>
    public Step2DataFilterViewModel(Services.ModelConfig.Models.ModelConfig config, IRaceDataService? raceDataService = null, IDatasetGenerationService? datasetGenerationService = null)
    {
        _config = config;
        _raceDataService = raceDataService;
        _datasetGenerationService = datasetGenerationService;
        _isInitializing = true;
        SetFilterGroupSuppression(true);

        Courses =
        [
            new() { Code = RaceCourseCode.Sapporo, Name = "札幌", IsSelected = true },
            new() { Code = RaceCourseCode.Hakodate, Name = "函館", IsSelected = true },
            new() { Code = RaceCourseCode.Fukushima, Name = "福島", IsSelected = true },
            new() { Code = RaceCourseCode.Niigata, Name = "新潟", IsSelected = true },
            new() { Code = RaceCourseCode.Tokyo, Name = "東京", IsSelected = true },
            new() { Code = RaceCourseCode.Nakayama, Name = "中山", IsSelected = true },
            new() { Code = RaceCourseCode.Chukyo, Name = "中京", IsSelected = true },
            new() { Code = RaceCourseCode.Kyoto, Name = "京都", IsSelected = true },
            new() { Code = RaceCourseCode.Hanshin, Name = "阪神", IsSelected = true },
            new() { Code = RaceCourseCode.Kokura, Name = "小倉", IsSelected = true },
        ];

        // Handlers are attached before loading; during the load they do nothing because
        // `_isInitializing` is true.
        foreach (var course in Courses)
        {
            course.PropertyChanged += OnCourseSelectionChanged;
        }

        // フィルタグループの変更通知を購読
        Surface.FilterChanged += OnFilterChanged;
        Age.FilterChanged += OnFilterChanged;
        Grade.FilterChanged += OnFilterChanged;
        RaceCondition.FilterChanged += OnFilterChanged;
        Distance.FilterChanged += OnFilterChanged;
        Gender.FilterChanged += OnFilterChanged;
        WeightType.FilterChanged += OnFilterChanged;

        // Must run while suppression is on; otherwise each assignment would schedule its own
        // preview.
        LoadFromConfig();

        SetFilterGroupSuppression(false);
        _isInitializing = false;
    }

    /// <summary>
    /// Sets the same flag on all seven filter groups, so they switch together.
    /// </summary>
    private void SetFilterGroupSuppression(bool suppress)
    {
        Surface.SuppressEvents = suppress;
        Age.SuppressEvents = suppress;
        Grade.SuppressEvents = suppress;
        RaceCondition.SuppressEvents = suppress;
        Distance.SuppressEvents = suppress;
        Gender.SuppressEvents = suppress;
        WeightType.SuppressEvents = suppress;
    }

    /// <summary>
    /// `DistanceError` and `CanProceed` read values inside the filter groups, which raise no
    /// property change on this object, so both notifications are raised here before the debounced
    /// refresh.
    /// </summary>
    private void OnFilterChanged()
    {
        OnPropertyChanged(nameof(DistanceError));
        OnPropertyChanged(nameof(CanProceed));
        RefreshPreviewWithDebounceAsync().SafeFireAndForget("Step2DataFilterViewModel.OnFilterChanged");
    }

    /// <summary>
    /// Config dates are integers decoded by `ParseRaceDate`; a stored value that fails to decode
    /// sets the date to null instead of throwing.
    /// </summary>
    private void LoadFromConfig()
    {
        var filterConfig = _config.Filter;

        if (filterConfig.StartDate.HasValue)
        {
            StartDate = ParseRaceDate(filterConfig.StartDate.Value);
        }
        if (filterConfig.EndDate.HasValue)
        {
            EndDate = ParseRaceDate(filterConfig.EndDate.Value);
        }

        // Surface
        Surface.IncludeTurf = filterConfig.IncludeTurf;
        Surface.IncludeDirt = filterConfig.IncludeDirt;
        Surface.IncludeSteeplechase = filterConfig.IncludeSteeplechase;

        // Age
        Age.Include2yo = filterConfig.Include2yo;
        Age.Include3yo = filterConfig.Include3yo;
        Age.Include3yoAndUp = filterConfig.Include3yoAndUp;
        Age.Include4yoAndUp = filterConfig.Include4yoAndUp;

        // Grade
        Grade.IncludeGraded = filterConfig.IncludeGraded;
        Grade.IncludeJumpGraded = filterConfig.IncludeJumpGraded;
        Grade.IncludeNonGradedStakes = filterConfig.IncludeNonGradedStakes;
        Grade.IncludeListed = filterConfig.IncludeListed;
        Grade.IncludeOpenSpecial = filterConfig.IncludeOpenSpecial;
        Grade.IncludeOtherGrade = filterConfig.IncludeOtherGrade;

        // RaceCondition
        RaceCondition.Include3WinClass = filterConfig.Include3WinClass;
        RaceCondition.Include2WinClass = filterConfig.Include2WinClass;
        RaceCondition.Include1WinClass = filterConfig.Include1WinClass;
        RaceCondition.IncludeNewcomer = filterConfig.IncludeNewcomer;
        RaceCondition.IncludeMaiden = filterConfig.IncludeMaiden;
        RaceCondition.IncludeOpen = filterConfig.IncludeOpen;

        // コース選択
        if (filterConfig.IncludedCourses.Count > 0)
        {
            // Courses missing from a non-empty list are deselected; an empty list keeps all ten
            // selected.
            foreach (var course in Courses)
            {
                course.IsSelected = filterConfig.IncludedCourses.Contains(course.Code);
            }
        }

        // Distance
        Distance.IncludeSprint = filterConfig.IncludeSprint;
        Distance.IncludeMile = filterConfig.IncludeMile;
        Distance.IncludeMiddle = filterConfig.IncludeMiddle;
        Distance.IncludeClassic = filterConfig.IncludeClassic;
        Distance.IncludeLong = filterConfig.IncludeLong;

        // カスタム距離
        Distance.UseCustomDistance = filterConfig.UseCustomDistance;
        Distance.CustomMinDistance = filterConfig.CustomMinDistance;
        Distance.CustomMaxDistance = filterConfig.CustomMaxDistance;

        // Gender
        Gender.IncludeNoRestriction = filterConfig.IncludeNoRestriction;
        Gender.IncludeFillyOnly = filterConfig.IncludeFillyOnly;
        Gender.IncludeColtGeldingOnly = filterConfig.IncludeColtGeldingOnly;
        Gender.IncludeColtFillyOnly = filterConfig.IncludeColtFillyOnly;
        Gender.IncludeOtherSexRestriction = filterConfig.IncludeOtherSexRestriction;

        // WeightType
        WeightType.IncludeHandicap = filterConfig.IncludeHandicap;
        WeightType.IncludeSpecialWeight = filterConfig.IncludeSpecialWeight;
        WeightType.IncludeWeightForAge = filterConfig.IncludeWeightForAge;
        WeightType.IncludeFixedWeight = filterConfig.IncludeFixedWeight;
        WeightType.IncludeOtherWeightType = filterConfig.IncludeOtherWeightType;
    }

    /// <summary>
    /// Reverse of `LoadFromConfig`, field for field. Keep the two in step when a filter is added,
    /// or the new setting will not survive a reload.
    /// </summary>
    public void UpdateConfig()
    {
        var filterConfig = _config.Filter;
        filterConfig.StartDate = StartDate.ToDateIntOrNull();
        filterConfig.EndDate = EndDate.ToDateIntOrNull();

        // Surface
        filterConfig.IncludeTurf = Surface.IncludeTurf;
        filterConfig.IncludeDirt = Surface.IncludeDirt;
        filterConfig.IncludeSteeplechase = Surface.IncludeSteeplechase;

        // Age
        filterConfig.Include2yo = Age.Include2yo;
        filterConfig.Include3yo = Age.Include3yo;
        filterConfig.Include3yoAndUp = Age.Include3yoAndUp;
        filterConfig.Include4yoAndUp = Age.Include4yoAndUp;

        // Grade
        filterConfig.IncludeGraded = Grade.IncludeGraded;
        filterConfig.IncludeJumpGraded = Grade.IncludeJumpGraded;
        filterConfig.IncludeNonGradedStakes = Grade.IncludeNonGradedStakes;
        filterConfig.IncludeListed = Grade.IncludeListed;
        filterConfig.IncludeOpenSpecial = Grade.IncludeOpenSpecial;
        filterConfig.IncludeOtherGrade = Grade.IncludeOtherGrade;

        // RaceCondition
        filterConfig.Include3WinClass = RaceCondition.Include3WinClass;
        filterConfig.Include2WinClass = RaceCondition.Include2WinClass;
        filterConfig.Include1WinClass = RaceCondition.Include1WinClass;
        filterConfig.IncludeNewcomer = RaceCondition.IncludeNewcomer;
        filterConfig.IncludeMaiden = RaceCondition.IncludeMaiden;
        filterConfig.IncludeOpen = RaceCondition.IncludeOpen;

        // コース選択
        filterConfig.IncludedCourses.Clear();
        // The list follows the order of `Courses`, not the order in which they were selected.
        var selectedCourses = Courses.Where(c => c.IsSelected).Select(c => c.Code).ToList();
        filterConfig.IncludedCourses.AddRange(selectedCourses);

        // Distance
        filterConfig.IncludeSprint = Distance.IncludeSprint;
        filterConfig.IncludeMile = Distance.IncludeMile;
        filterConfig.IncludeMiddle = Distance.IncludeMiddle;
        filterConfig.IncludeClassic = Distance.IncludeClassic;
        filterConfig.IncludeLong = Distance.IncludeLong;

        // カスタム距離
        filterConfig.UseCustomDistance = Distance.UseCustomDistance;
        filterConfig.CustomMinDistance = Distance.CustomMinDistance;
        filterConfig.CustomMaxDistance = Distance.CustomMaxDistance;

        // Gender
        filterConfig.IncludeNoRestriction = Gender.IncludeNoRestriction;
        filterConfig.IncludeFillyOnly = Gender.IncludeFillyOnly;
        filterConfig.IncludeColtGeldingOnly = Gender.IncludeColtGeldingOnly;
        filterConfig.IncludeColtFillyOnly = Gender.IncludeColtFillyOnly;
        filterConfig.IncludeOtherSexRestriction = Gender.IncludeOtherSexRestriction;

        // WeightType
        filterConfig.IncludeHandicap = WeightType.IncludeHandicap;
        filterConfig.IncludeSpecialWeight = WeightType.IncludeSpecialWeight;
        filterConfig.IncludeWeightForAge = WeightType.IncludeWeightForAge;
        filterConfig.IncludeFixedWeight = WeightType.IncludeFixedWeight;
        filterConfig.IncludeOtherWeightType = WeightType.IncludeOtherWeightType;
    }

    /// <summary>
    /// Returns at once when there is no race data service. Setting `StartDate` or `EndDate` here
    /// also schedules debounced refreshes, because `_isInitializing` is already false.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_raceDataService is null)
        {
            return;
        }

        // 利用可能な日付範囲を取得（最小レース日はDBから直接取得）
        var minRaceDateResult = _raceDataService.GetSetupFromTime("RACE");
        if (minRaceDateResult.IsSuccess && !string.IsNullOrEmpty(minRaceDateResult.Value))
        {
            var minRaceDateStr = minRaceDateResult.Value;
            // Only the first eight characters are read as an integer. For example, a value
            // starting "20050105" gives 2005-01-05; shorter or non-numeric values leave
            // `MinAvailableDate` unchanged.
            if (minRaceDateStr.Length >= 8 && int.TryParse(minRaceDateStr[..8], out var minRaceInt))
            {
                var minDate = ParseRaceDate(minRaceInt);
                if (minDate.HasValue)
                {
                    MinAvailableDate = minDate.Value;
                }
            }
        }

        // Only the maximum of the range is used; the minimum comes from the setup time above.
        // Default dates are filled only when the query succeeds and the dates are still unset, so
        // dates loaded from the config are kept.
        var dateRangeResult = await Task.Run(() => _raceDataService.GetRaceDateRangeAsync());
        if (dateRangeResult.IsSuccess)
        {
            var (_, maxRaceDate) = dateRangeResult.Value;
            if (maxRaceDate.HasValue)
            {
                MaxAvailableDate = maxRaceDate.Value;
            }

            // デフォルト値の設定：開始=最小値、終了=最大値（実データの範囲）
            if (!StartDate.HasValue)
            {
                StartDate = MinAvailableDate;
            }
            if (!EndDate.HasValue)
            {
                EndDate = MaxAvailableDate;
            }
        }

        // 最新確定レース日を取得（UpdateDataFreshnessInfo が使う鮮度情報用）
        if (_datasetGenerationService is not null)
        {
            // Stored before `UpdateDataFreshnessInfo` runs, because that method reads the field
            // and clears the text while it is null.
            _latestConfirmedRaceDate = await Task.Run(() =>
                _datasetGenerationService.GetLatestConfirmedRaceDateAsync());
            UpdateDataFreshnessInfo();
        }

        // Called directly instead of through the debounce, so the first count appears without the
        // 500 ms delay.
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// 選択した終了日（未設定を含む）が DB 内の最新確定レース日に達している場合、
    /// 学習期間外のバックテストがまだできない旨を表示する。
    /// </summary>
    private void UpdateDataFreshnessInfo()
    {
        if (_latestConfirmedRaceDate is not { } latest)
        {
            DataFreshnessInfo = string.Empty;
            return;
        }

        // An unset `EndDate` counts as reaching the latest data, so the notice is shown. An end
        // date converted below `latest` clears it.
        var reachesLatestData = !EndDate.HasValue || EndDate.Value.ToDateInt() >= latest;
        DataFreshnessInfo = reachesLatestData
            ? "この期間はデータベース内の最新レースまでを含みます。このデータで構築したモデルは、学習期間以降のレースがまだ無いため、すぐには学習期間外 (out-of-sample) のバックテストができません。新しいレースが蓄積されれば、バックテストで実力を検証できるようになります。"
            : string.Empty;
    }

    /// <summary>
    /// Can be called directly or from the debounce. The generation value taken at the start decides
    /// whether this call may publish its count and clear the loading flag.
    /// </summary>
    public async Task RefreshPreviewAsync()
    {
        if (_raceDataService is null)
        {
            MatchingRaceCount = 0;
            FilterSummary = "";
            return;
        }

        var generation = ++_previewGeneration;
        try
        {
            IsCountLoading = true;

            // 不正な距離範囲はサービス呼び出し前にガードする。
            // 前回成功時のカウント／フィルタ要約を残さず、CanProceed（= カウント>0）を落としたままにする。
            if (DistanceError is string distanceError)
            {
                // The early return still goes through `finally`, which clears `IsCountLoading`
                // while this call's generation is current.
                MatchingRaceCount = 0;
                FilterSummary = distanceError;
                return;
            }

            // フィルター条件をコンフィグに反映
            UpdateConfig();

            // バックグラウンドでの件数取得が、その後のフィルタ変更の影響を受けないようにスナップショット化する
            var filterSnapshot = _config.Filter.Clone();

            // フィルタ条件に合致するレース数を取得
            var countResult = await Task.Run(() => _raceDataService.GetFilteredRaceCountAsync(filterSnapshot));
            // A newer debounce or refresh has raised the counter since this call started, so this
            // count is outdated and is dropped. For example, call 3 is running and the user
            // changes a filter, raising the counter to 4: call 3's result is ignored and the
            // loading flag stays on for call 4.
            if (generation != _previewGeneration)
            {
                return;
            }

            // A result with no value shows as 0 matching races, which also keeps `CanProceed`
            // false.
            MatchingRaceCount = countResult.GetValueOrDefault(0);

            // フィルタ設定サマリーを更新
            UpdateFilterSummary();
        }
        finally
        {
            // Only the current generation may clear the flag; an outdated call leaving it set
            // keeps the indicator on for the newer pending request.
            if (generation == _previewGeneration)
            {
                IsCountLoading = false;
            }
        }
    }

    /// <summary>
    /// 500ms Debounce付きでプレビューを再取得
    /// </summary>
    private async Task RefreshPreviewWithDebounceAsync()
    {
        // 初期化中やサービス未設定時は何もしない
        if (_disposed || _isInitializing || _raceDataService is null)
        {
            return;
        }

        // Raised before the delay so that any refresh already in flight becomes outdated right
        // away, even though the new query has not started yet.
        _previewGeneration++;
        IsCountLoading = true;

        // 古いCancellationTokenSourceを取得して新しいものを作成
        var oldTokenSource = _debounceTokenSource;
        // The new source is stored before the old one is cancelled, so this call owns
        // `_debounceTokenSource` from now on. The cancelled earlier call then exits through the
        // `TaskCanceledException` handler.
        _debounceTokenSource = new System.Threading.CancellationTokenSource();
        var token = _debounceTokenSource.Token;

        // 古いTokenSourceのキャンセルとDispose
        if (oldTokenSource is not null)
        {
            oldTokenSource.Cancel();
            oldTokenSource.Dispose();
        }

        try
        {
            // Throws `TaskCanceledException` if a newer change or `Dispose` cancels the token
            // during the wait.
            await Task.Delay(DebounceDelayMs, token);

            // await後にキャンセルをチェック
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The token is not passed on: once the query starts, a later change cannot stop it,
            // only make its result outdated through the generation counter.
            await RefreshPreviewAsync();
        }
        catch (TaskCanceledException)
        {
            // 新しい操作が来たのでキャンセルされた - 正常動作
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, so the fire-and-forget callers never see an
            // exception from here.
            Log.Error(ex, "RefreshPreviewWithDebounce で予期しないエラーが発生しました");
        }
    }

    /// <summary>
    /// Only the dates, the surfaces and the course count appear; other filter groups are left out.
    /// Example: turf and dirt on, seven courses, start 2020-01-01 and no end give "期間: 2020/01/01 ～
    /// --- / 馬場: 芝,ダ / 競馬場: 7場".
    /// </summary>
    private void UpdateFilterSummary()
    {
        var summaryParts = new List<string>();

        // 期間
        if (StartDate.HasValue || EndDate.HasValue)
        {
            var startStr = StartDate?.ToString("yyyy/MM/dd") ?? "---";
            var endStr = EndDate?.ToString("yyyy/MM/dd") ?? "---";
            summaryParts.Add($"期間: {startStr} ～ {endStr}");
        }

        // 馬場種別
        var surfaces = new List<string>();
        if (Surface.IncludeTurf)
        {
            surfaces.Add("芝");
        }
        if (Surface.IncludeDirt)
        {
            surfaces.Add("ダ");
        }
        if (Surface.IncludeSteeplechase)
        {
            surfaces.Add("障");
        }

        // Surfaces are listed only when one or two of the three are chosen; none or all three add
        // nothing.
        if (surfaces.Count < 3 && surfaces.Count > 0)
        {
            summaryParts.Add($"馬場: {string.Join(",", surfaces)}");
        }

        // 競馬場
        var selectedCourseCount = Courses.Count(c => c.IsSelected);
        if (selectedCourseCount < Courses.Count)
        {
            summaryParts.Add($"競馬場: {selectedCourseCount}場");
        }

        // When no part applies, "全データ" is shown.
        FilterSummary = summaryParts.Count > 0 ? string.Join(" / ", summaryParts) : "全データ";
    }

    /// <summary>
    /// Each assignment raises `IsSelected` and starts a debounce, but the ten calls fall within 500
    /// ms, so only the last one queries.
    /// </summary>
    [RelayCommand]
    private void SelectAllCourses()
    {
        foreach (var course in Courses)
        {
            course.IsSelected = true;
        }
    }

    [RelayCommand]
    private void DeselectAllCourses()
    {
        foreach (var course in Courses)
        {
            course.IsSelected = false;
        }
    }

    /// <summary>
    /// The parameter is a string, such as a button's command parameter; text that is not an integer
    /// is ignored. Example: `StartDate` is null, the minimum is 2000-01-01 and the parameter is
    /// "12", giving 2001-01-01. "-3" from 2024-05-31 gives 2024-02-29, because `AddMonths` moves
    /// the day back to the month's last valid day.
    /// </summary>
    [RelayCommand]
    private void AdjustStartDateMonths(string? months)
    {
        if (!int.TryParse(months, out var value))
        {
            return;
        }

        if (TryAddMonths(StartDate ?? MinAvailableDate, value) is { } adjusted)
        {
            StartDate = adjusted;
        }
    }

    /// <summary>
    /// Same as the start-date version, but the base falls back to `MaxAvailableDate` when `EndDate`
    /// is null.
    /// </summary>
    [RelayCommand]
    private void AdjustEndDateMonths(string? months)
    {
        if (!int.TryParse(months, out var value))
        {
            return;
        }

        if (TryAddMonths(EndDate ?? MaxAvailableDate, value) is { } adjusted)
        {
            EndDate = adjusted;
        }
    }

    /// <summary>
    /// Keeps the year of the current start date or its fallback; for example, 2021-07-15 becomes
    /// 2021-01-01.
    /// </summary>
    [RelayCommand]
    private void SetStartDateToYearStart()
    {
        var current = StartDate ?? MinAvailableDate;
        StartDate = new DateTime(current.Year, 1, 1);
    }

    [RelayCommand]
    private void SetStartDateToMonthStart()
    {
        var current = StartDate ?? MinAvailableDate;
        StartDate = new DateTime(current.Year, current.Month, 1);
    }

    [RelayCommand]
    private void SetEndDateToYearEnd()
    {
        var current = EndDate ?? MaxAvailableDate;
        EndDate = new DateTime(current.Year, 12, 31);
    }

    /// <summary>
    /// `DaysInMonth` gives the correct last day. For example, 2023-02-10 becomes 2023-02-28, and
    /// 2024-02-10 becomes 2024-02-29.
    /// </summary>
    [RelayCommand]
    private void SetEndDateToMonthEnd()
    {
        var current = EndDate ?? MaxAvailableDate;
        var lastDayOfMonth = DateTime.DaysInMonth(current.Year, current.Month);
        EndDate = new DateTime(current.Year, current.Month, lastDayOfMonth);
    }

    /// <summary>
    /// `AddMonths` throws when the result would fall outside the range `DateTime` supports.
    /// Returning null makes the calling command leave the date unchanged.
    /// </summary>
    private static DateTime? TryAddMonths(DateTime baseDate, int delta)
    {
        try
        {
            return baseDate.AddMonths(delta);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            Log.Debug(ex, "日付の月加減算が範囲外のためスキップしました (base={BaseDate}, delta={Delta})", baseDate, delta);
            return null;
        }
    }

    /// <summary>
    /// Decodes a yyyyMMdd integer: 20240310 gives year 20240310 / 10000 = 2024, month (20240310 %
    /// 10000) / 100 = 3 and day 10. Values below 10000101, including 0, give null; so does an
    /// impossible date such as 20240230, because the `DateTime` constructor throws.
    /// </summary>
    private static DateTime? ParseRaceDate(int raceDate)
    {
        if (raceDate < 10000101)
        {
            return null;
        }

        var year = raceDate / 10000;
        var month = (raceDate % 10000) / 100;
        var day = raceDate % 100;

        try
        {
            return new DateTime(year, month, day);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only changes to `IsSelected` start a refresh; other property changes on a course are
    /// ignored.
    /// </summary>
    private void OnCourseSelectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!_isInitializing && e.PropertyName == nameof(CourseSelection.IsSelected))
        {
            RefreshPreviewWithDebounceAsync().SafeFireAndForget("Step2DataFilterViewModel.OnCourseSelectionChanged");
        }
    }

    partial void OnStartDateChanged(DateTime? value)
    {
        if (!_isInitializing)
        {
            RefreshPreviewWithDebounceAsync().SafeFireAndForget("Step2DataFilterViewModel.OnStartDateChanged");
        }
    }

    partial void OnEndDateChanged(DateTime? value)
    {
        // Runs even during initialisation; before `InitializeAsync` has stored the latest date,
        // this simply clears the notice.
        UpdateDataFreshnessInfo();
        if (!_isInitializing)
        {
            RefreshPreviewWithDebounceAsync().SafeFireAndForget("Step2DataFilterViewModel.OnEndDateChanged");
        }
    }

    /// <summary>
    /// These generated change hooks exist only to raise `CanProceed`, because it depends on both
    /// properties.
    /// </summary>
    partial void OnMatchingRaceCountChanged(int value)
    {
        OnPropertyChanged(nameof(CanProceed));
    }

    partial void OnIsCountLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanProceed));
    }

    /// <summary>
    /// Repeat calls do nothing. Cancelling the pending token ends a waiting debounce through its
    /// cancellation handler, and `_disposed` makes any later debounce return before touching the
    /// service.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // イベントの購読解除
        foreach (var course in Courses)
        {
            course.PropertyChanged -= OnCourseSelectionChanged;
        }

        // フィルタグループの購読解除
        Surface.FilterChanged -= OnFilterChanged;
        Age.FilterChanged -= OnFilterChanged;
        Grade.FilterChanged -= OnFilterChanged;
        RaceCondition.FilterChanged -= OnFilterChanged;
        Distance.FilterChanged -= OnFilterChanged;
        Gender.FilterChanged -= OnFilterChanged;
        WeightType.FilterChanged -= OnFilterChanged;

        if (_debounceTokenSource is not null)
        {
            _debounceTokenSource.Cancel();
            _debounceTokenSource.Dispose();
            _debounceTokenSource = null;
        }
    }
}
