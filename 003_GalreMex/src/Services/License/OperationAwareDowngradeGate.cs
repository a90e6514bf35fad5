/*
 * Decides whether a license downgrade should wait by calling two caller-supplied probes,
 * auto-voting first and then prediction, on every read of DeferReason. ShouldDefer just tests that
 * reason for null, so each read re-runs the probes.
 */
using System;
using Serilog;

namespace GalreMex.Services.License;

/// <summary>
/// License v2 の降格遅延判定（<see cref="IEntitlementDowngradeGate"/>）の実装。
///
/// <para>自動投票が待機中/実行中、または予測が実行中の間だけ降格を見送る。
/// 見送る理由は <see cref="DeferReason"/> で返し、見送らない場合は null。</para>
/// </summary>
public sealed class OperationAwareDowngradeGate : IEntitlementDowngradeGate
{
    private readonly Func<bool> _isAutoVotingActive;
    private readonly Func<bool> _isPredictionRunning;

    public OperationAwareDowngradeGate(Func<bool> isAutoVotingActive, Func<bool> isPredictionRunning)
    {
        _isAutoVotingActive = isAutoVotingActive ?? throw new ArgumentNullException(nameof(isAutoVotingActive));
        _isPredictionRunning = isPredictionRunning ?? throw new ArgumentNullException(nameof(isPredictionRunning));
    }

    public bool ShouldDefer => DeferReason is not null;

    public string? DeferReason
    {
        get
        {
            // The order matters: when both operations are active, the auto-voting reason is the
            // one returned.
            if (IsActive(_isAutoVotingActive, "自動投票")) return "自動投票が待機中または実行中";
            if (IsActive(_isPredictionRunning, "予測実行")) return "予測が実行中";
            return null;
        }
    }

    /// <summary>
    /// 操作側の状態の取得が失敗したら <b>保留しない</b>（例外はログに記録して false を返す）。
    /// </summary>
    private static bool IsActive(Func<bool> probe, string probeName)
    {
        try
        {
            // Any probe exception counts as "not active", so a failing probe lets the downgrade
            // proceed instead of blocking it.
            return probe();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "License v2: 降格保留判定 ({Probe}) に失敗しました。保留せずに適用します。", probeName);
            return false;
        }
    }
}
