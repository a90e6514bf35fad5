// Stand-in for the JV-Link wrapper library, written from GalreMex's callers (it is not the real library).
// Setup and resume of the stored data specs, spec by spec, over one sync session.
using JvLinkWrapper.Protocol.Messages;
using Microsoft.Extensions.Logging;

namespace JvLinkWrapper.Core.Services.Handlers;

/// <summary>JVOpen に渡す同期条件。</summary>
/// <param name="FromTime">FROMTIME (yyyyMMddHHmmss、または "開始-終了")。</param>
/// <param name="Option">JVOpen のオプション (1:通常 2:今週 3:セットアップ 4:ダイアログ無しセットアップ)。</param>
/// <param name="ToTime">終了時刻 (省略可)。</param>
/// <param name="IncludedRecordSpecs">取り込むレコード種別 (null は全種別)。</param>
public sealed record SyncOptions(
    string FromTime,
    int Option,
    string? ToTime = null,
    IReadOnlyList<string>? IncludedRecordSpecs = null);

/// <summary>セットアップ対象の1データ種別。Key は DataSpec 文字列。</summary>
public sealed record SetupSpec(JvDataSpec Spec, string Key, IReadOnlyList<string>? IncludedRecordSpecs = null);

/// <summary>セットアップの種類。</summary>
public enum SetupMode
{
    /// <summary>未完了の DataSpec だけをセットアップする。</summary>
    Initial,
    /// <summary>完了状態を消して全 DataSpec をやり直す（データは残す）。</summary>
    ForceReSetup,
    /// <summary>データを消して全 DataSpec を作り直す。</summary>
    Rebuild,
}

/// <summary>セットアップ要求。</summary>
public sealed record SetupRequest(IReadOnlyList<SetupSpec> Specs, string FromTime, SetupMode Mode, int Option);

/// <summary>セットアップ・再開の結果。</summary>
public sealed record SetupExecutionResult(bool IsSuccess, int TotalCount, int? ErrorCode, bool IsCancelled);

/// <summary>同期セッションを作る。</summary>
public interface ISyncSessionFactory
{
    SyncSession BeginSyncSession(IProgress<ProgressUpdate>? progress = null);
}

/// <summary>セットアップ状態の読み書き。</summary>
public interface ISetupStateStore
{
    Task<bool> IsSetupCompletedAsync(string dataSpec, CancellationToken ct = default);
    Task<string?> GetSetupFromTimeAsync(string dataSpec, CancellationToken ct = default);
    Task SaveSetupFromTimeAsync(string dataSpec, string fromTime, CancellationToken ct = default);
    Task ResetSetupCompletedAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default);
    Task RebuildAsync(IReadOnlyCollection<string> dataSpecs, string setupFromTime, CancellationToken ct = default);
}

/// <summary>
/// セットアップと再開を束ねる。DataSpec ごとに開始時刻を保存してから同期し、
/// 失敗した DataSpec で止める（次回は再開で続きから）。
/// </summary>
public sealed class SetupCoordinator
{
    private readonly ISyncSessionFactory _sessions;
    private readonly ISetupStateStore _state;
    private readonly ILogger<SetupCoordinator>? _logger;

    public SetupCoordinator(ISyncSessionFactory sessions, ISetupStateStore state, ILogger<SetupCoordinator>? logger = null)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _logger = logger;
    }

    /// <summary>セットアップを実行する。</summary>
    public async Task<SetupExecutionResult> ExecuteSetupAsync(SetupRequest request, IProgress<ProgressUpdate>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var keys = request.Specs.Select(s => s.Key).ToList();
        try
        {
            switch (request.Mode)
            {
                case SetupMode.Rebuild:
                    await _state.RebuildAsync(keys, request.FromTime, ct).ConfigureAwait(false);
                    break;
                case SetupMode.ForceReSetup:
                    await _state.ResetSetupCompletedAsync(keys, request.FromTime, ct).ConfigureAwait(false);
                    break;
            }

            var targets = new List<(SetupSpec Spec, string FromTime)>();
            foreach (var spec in request.Specs)
            {
                if (request.Mode == SetupMode.Initial && await _state.IsSetupCompletedAsync(spec.Key, ct).ConfigureAwait(false))
                {
                    _logger?.LogInformation("{DataSpec} はセットアップ済みのためスキップ", spec.Key);
                    continue;
                }
                await _state.SaveSetupFromTimeAsync(spec.Key, request.FromTime, ct).ConfigureAwait(false);
                targets.Add((spec, request.FromTime));
            }
            return await RunAsync(targets, request.Option, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new SetupExecutionResult(false, 0, null, true);
        }
    }

    /// <summary>未完了の DataSpec を、保存済みの開始時刻から再開する。</summary>
    public async Task<SetupExecutionResult> ExecuteResumeAsync(IReadOnlyList<SetupSpec> specs, IProgress<ProgressUpdate>? progress, CancellationToken ct)
    {
        try
        {
            var targets = new List<(SetupSpec Spec, string FromTime)>();
            foreach (var spec in specs)
            {
                if (await _state.IsSetupCompletedAsync(spec.Key, ct).ConfigureAwait(false)) continue;
                var from = await _state.GetSetupFromTimeAsync(spec.Key, ct).ConfigureAwait(false);
                if (string.IsNullOrEmpty(from))
                {
                    _logger?.LogWarning("{DataSpec} の SetupFromTime が無いため再開できません", spec.Key);
                    continue;
                }
                targets.Add((spec, from));
            }
            return await RunAsync(targets, 4, progress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new SetupExecutionResult(false, 0, null, true);
        }
    }

    private async Task<SetupExecutionResult> RunAsync(
        IReadOnlyList<(SetupSpec Spec, string FromTime)> targets, int option, IProgress<ProgressUpdate>? progress, CancellationToken ct)
    {
        var reporter = new SpecProgressReporter(progress, targets.Select(t => t.Spec.Key).ToArray());
        var total = 0;
        await using var session = _sessions.BeginSyncSession(reporter);
        for (var i = 0; i < targets.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            reporter.BeginSpec(i);
            var (spec, from) = targets[i];
            var result = await session.SyncAsync(spec.Spec, new SyncOptions(from, option, null, spec.IncludedRecordSpecs), ct).ConfigureAwait(false);
            if (!result.Success)
            {
                _logger?.LogWarning("{DataSpec} のセットアップに失敗: ErrorCode={ErrorCode}", spec.Key, result.ErrorCode);
                return new SetupExecutionResult(false, total, result.ErrorCode, false);
            }
            total += result.SyncedCount;
            _logger?.LogInformation("{DataSpec} のセットアップ完了: {Count}件", spec.Key, result.SyncedCount);
        }
        session.Complete();
        return new SetupExecutionResult(true, total, null, false);
    }
}

/// <summary>
/// DataSpec ごとの進捗 (0-100) を、DataSpec 列全体の進捗へ換算して中継する。
/// </summary>
public sealed class SpecProgressReporter : IProgress<ProgressUpdate>
{
    private readonly IProgress<ProgressUpdate>? _inner;
    private readonly IReadOnlyList<string> _specs;
    private int _index;

    public SpecProgressReporter(IProgress<ProgressUpdate>? inner, IReadOnlyList<string> specs)
    {
        _inner = inner;
        _specs = specs ?? Array.Empty<string>();
    }

    /// <summary>以降の進捗を index 番目の DataSpec のものとして扱う。</summary>
    public void BeginSpec(int index)
    {
        Volatile.Write(ref _index, index);
        var count = Math.Max(1, _specs.Count);
        _inner?.Report(new ProgressUpdate
        {
            DataSpec = index < _specs.Count ? _specs[index] : null,
            Message = index < _specs.Count ? $"{_specs[index]} を処理中 ({index + 1}/{_specs.Count})" : "",
            Percentage = 100.0 * index / count,
            ProcessedCount = index,
            TotalCount = _specs.Count,
        });
    }

    public void Report(ProgressUpdate value)
    {
        var index = Volatile.Read(ref _index);
        var count = Math.Max(1, _specs.Count);
        _inner?.Report(new ProgressUpdate
        {
            DataSpec = value.DataSpec,
            RecordSpec = value.RecordSpec,
            Message = value.Message,
            Percentage = Math.Clamp((index + value.Percentage / 100.0) / count * 100.0, 0, 100),
            ProcessedCount = index,
            TotalCount = _specs.Count,
        });
    }
}
