// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// The core client: setup/differential sync sessions, realtime syncs and setup metadata, all reading
// records from the JV-Link stand-in (the JSON data folder) and storing them in the race DB.
using JvLinkWrapper.Contracts.Utils;
using JvLinkWrapper.Core.ComBridge;
using JvLinkWrapper.Core.Data;
using JvLinkWrapper.Models;
using JvLinkWrapper.Protocol.Messages;

namespace JvLinkWrapper.Core;

public class JvLinkCoreClient : IDisposable
{
    private readonly JvLinkCoreOptions _options;
    private RaceDbStore? _store;
    private string? _storePath;
    private readonly object _storeLock = new();

    public JvLinkCoreClient(JvLinkCoreOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        StandIn = new JvLinkStandIn(options);
    }

    internal JvLinkStandIn StandIn { get; }

    /// <summary>JV-Link を閉じる（スタンドインでは保持する資源が無い）。</summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 使用中の COM ブリッジ経路。<see cref="Initialize"/> が成功するまでは null。スタンドインでは
    /// <see cref="JvLinkCoreOptions.RoutePreference"/> の指す側（Auto はこのプロセスのビット数）を選ぶ。
    /// </summary>
    public ComBridgeRouteInfo? SelectedComBridgeRoute { get; private set; }

    internal RaceDbStore Store
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_options.DatabaseFilePath))
                throw new InvalidOperationException("JvLinkCoreOptions.DatabaseFilePath が設定されていません。");
            lock (_storeLock)
            {
                if (_store == null || _storePath != _options.DatabaseFilePath)
                {
                    _store = new RaceDbStore(_options.DatabaseFilePath);
                    _storePath = _options.DatabaseFilePath;
                }
                return _store;
            }
        }
    }

    /// <summary>同期セッションを開始する。</summary>
    public SyncSession BeginSyncSession(IProgress<ProgressUpdate>? progress = null) => new(this, progress);

    /// <summary>
    /// JV-Link を初期化する (JVInit)。戻り値は JV-Link の戻り値（0 が成功）。スタンドインではデータフォルダが
    /// あれば成功して経路を選び、無ければ JV-Link が入っていない機械と同じ「未インストール」を返す。
    /// </summary>
    public int Initialize()
    {
        if (!StandIn.IsAvailable) return ErrorCodes.NotInstalled;
        var x64 = _options.RoutePreference switch
        {
            ComBridgeRoutePreference.PreferX86 => false,
            ComBridgeRoutePreference.PreferX64 => true,
            _ => Environment.Is64BitProcess,
        };
        SelectedComBridgeRoute = x64 ? new("x64", "JV-Link 64bit (スタンドイン)") : new("x86", "JV-Link 32bit (スタンドイン)");
        return 0;
    }

    /// <summary>JV-Link の版 (JVLinkVersion)。JV-Link が無い環境なので取得できない。</summary>
    public Task<string> GetJvLinkVersionAsync(CancellationToken cancellationToken = default)
        => Task.FromException<string>(new InvalidOperationException("JV-Link がインストールされていないため版を取得できません。"));

    /// <summary>
    /// JV-Link の設定ダイアログ (JVSetUIProperties) を開く。JV-Link が無い環境なので開けず、
    /// 「未インストール」の戻り値を返す。
    /// </summary>
    public Task<int> OpenJvLinkSettingsAsync() => Task.FromResult(ErrorCodes.NotInstalled);

    // ===== セットアップ状態 =====

    public Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default)
        => Store.UpdateMetadataAsync(new[] { dataSpec }, m => m.SetupFromTime = fromTime, ct);

    public Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
        => Store.UpdateMetadataAsync(dataSpecs, m =>
        {
            m.IsSetupCompleted = false;
            m.SetupFromTime = setupFromTime;
            m.LastFileTimestamp = null;
        }, ct);

    /// <summary>指定 DataSpec のデータを消し、セットアップ未完了に戻す。</summary>
    public async Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default)
    {
        var types = dataSpecs
            .SelectMany(RecordSpecsOf)
            .Where(JvLinkStandIn.RecordTypes.ContainsKey)
            .Select(s => JvLinkStandIn.RecordTypes[s]);
        await Store.ClearTablesAsync(types, ct).ConfigureAwait(false);
        await ResetSetupCompletedAsync(dataSpecs, setupFromTime, ct).ConfigureAwait(false);
    }

    /// <summary>確定済みレースの一時レコード（WH・WE・AV・JC・TC・CC）を削除し、DB ファイルを縮小する。</summary>
    public async Task<CleanupTemporaryRecordsResponse> CleanupTemporaryRecordsAsync(CancellationToken ct = default)
    {
        try
        {
            return await Store.CleanupTemporaryRecordsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CleanupTemporaryRecordsResponse { Success = false, ErrorMessage = ex.Message };
        }
    }

    internal static IReadOnlyList<string> RecordSpecsOf(string dataSpec)
    {
        foreach (JvDataSpec spec in Enum.GetValues(typeof(JvDataSpec)))
        {
            var config = DefaultDataSpecConfigs.For(spec);
            if (string.Equals(config.DataSpec, dataSpec, StringComparison.Ordinal)) return config.RecordSpecs;
        }
        // DIFF / BLOD (旧名) も受け付ける
        return dataSpec switch
        {
            "DIFF" => DefaultDataSpecConfigs.For(JvDataSpec.Diff).RecordSpecs,
            "BLOD" => DefaultDataSpecConfigs.For(JvDataSpec.BlodDiff).RecordSpecs,
            _ => Array.Empty<string>(),
        };
    }

    // ===== 速報系 (JVRTOpen) =====

    /// <summary>速報出走表: 指定日の RA・SE を取り込む。</summary>
    public async Task<RealtimeRaceCardResponse> SyncRealtimeRaceCardAsync(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "RA", "SE" }, ct).ConfigureAwait(false);
        return new RealtimeRaceCardResponse { Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count };
    }

    /// <summary>速報開催情報: 指定日の天候馬場・取消・騎手変更・発走時刻変更・コース変更を取り込む。</summary>
    public async Task<RealtimeRaceMeetingResponse> SyncRealtimeRaceMeetingAsync(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "WE", "AV", "JC", "TC", "CC" }, ct).ConfigureAwait(false);
        return new RealtimeRaceMeetingResponse { Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count };
    }

    /// <summary>速報馬体重: 指定日の WH を取り込む。</summary>
    public async Task<RealtimeHorseWeightResponse> SyncRealtimeHorseWeightAsync(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "WH" }, ct).ConfigureAwait(false);
        return new RealtimeHorseWeightResponse { Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count };
    }

    /// <summary>速報オッズ: 指定日（8桁）またはレース（16桁）の O1-O6 を取り込む。</summary>
    public async Task<RealtimeOddsResponse> SyncRealtimeOddsAsync(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "O1", "O2", "O3", "O4", "O5", "O6" }, ct).ConfigureAwait(false);
        return new RealtimeOddsResponse { Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count };
    }

    /// <summary>速報成績: 指定日の RA・SE・HR を取り込む。</summary>
    public async Task<RealtimeRaceResultResponse> SyncRealtimeRaceResultAsync(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "RA", "SE", "HR" }, ct).ConfigureAwait(false);
        return new RealtimeRaceResultResponse { Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count };
    }

    /// <summary>速報 WIN5: 指定日の WF を取り込む。</summary>
    public async Task<RealtimeWin5Response> SyncRealtimeWin5Async(string key, CancellationToken ct = default)
    {
        var r = await SyncRealtimeAsync(key, new[] { "WF" }, ct).ConfigureAwait(false);
        var raceCount = r.Records.OfType<WF>().Sum(wf => Win5Races.Parse(wf).Count);
        return new RealtimeWin5Response
        {
            Success = r.Success, ErrorCode = r.ErrorCode, ErrorMessage = r.ErrorMessage, RecordCount = r.Count,
            WFCount = r.Records.Count, WFRaceCount = raceCount,
        };
    }

    private readonly record struct RealtimeResult(bool Success, int ErrorCode, string? ErrorMessage, int Count, IReadOnlyList<JvRecordBase> Records);

    private async Task<RealtimeResult> SyncRealtimeAsync(string key, IReadOnlyList<string> recordSpecs, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (StandIn.RefusalCode is int refusal)
        {
            JvLinkErrorGuidance.TryGetUserMessage(refusal, out var message);
            return new RealtimeResult(false, refusal, message, 0, Array.Empty<JvRecordBase>());
        }
        if (string.IsNullOrWhiteSpace(key) || !key.Trim().All(char.IsDigit) || key.Trim().Length < 8)
        {
            return new RealtimeResult(false, -114, $"不正なキーです: {key}", 0, Array.Empty<JvRecordBase>());
        }

        var records = recordSpecs.SelectMany(s => StandIn.ReadForKey(s, key)).ToList();
        if (records.Count == 0)
        {
            // 該当データなし（未配信）
            return new RealtimeResult(false, ErrorCodes.NoData, "該当データがありません", 0, records);
        }
        var count = await Store.UpsertAsync(records, ct).ConfigureAwait(false);
        return new RealtimeResult(true, 0, null, count, records);
    }
}
