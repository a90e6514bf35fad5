using System.Globalization;
using GalreMex.Services.License.Models;

namespace GalreMex.Services.License;

/// <summary>プランとレース範囲の対応。</summary>
public static partial class RaceAccessPolicy
{
    /// <summary>Pro 相当のプランか（大文字小文字は区別しない）。</summary>
    public static bool IsProPlan(string? plan)
        => string.Equals(plan, "pro", StringComparison.OrdinalIgnoreCase);

    public static RaceAccessMode GetRaceAccessMode(string? plan)
        => IsProPlan(plan) ? RaceAccessMode.Unlimited : RaceAccessMode.FreeLimited;
}

/// <summary>Win5 は Pro 限定。</summary>
public static class Win5AccessPolicy
{
    public static bool CanWin5(string? plan) => RaceAccessPolicy.IsProPlan(plan);
}

/// <summary>資金配分の最適化は Pro 限定。</summary>
public static class StakingAccessPolicy
{
    public static bool CanStakingOptimization(string? plan) => RaceAccessPolicy.IsProPlan(plan);
}

/// <summary>半自動投票（ipatgo.exe に届くすべての呼び出し）は Pro 限定。</summary>
public static class VotingAccessPolicy
{
    public static bool CanSemiAutoVoting(string? plan) => RaceAccessPolicy.IsProPlan(plan);
}

/// <summary>
/// トライアル終了の予告。Pro のトライアル中で、終了まで <see cref="NoticeWindow"/> 以内になったら文言を出す。
/// 時刻はサーバー時刻（推定）で判定する。
/// </summary>
public static class TrialEndingNotification
{
    /// <summary>予告を出し始める残り時間。</summary>
    public static readonly TimeSpan NoticeWindow = TimeSpan.FromDays(3);

    /// <summary>サーバー時刻より後のトライアル終了を持つか。</summary>
    public static bool HasUpcomingTrialEnd(EntitlementResponse entitlement)
        => TryGetTrialEnd(entitlement, out var end) && end > entitlement.ServerTime;

    /// <summary>予告文言。予告期間外や Pro のトライアルでない場合は null。</summary>
    public static string? CreateMessage(EntitlementResponse entitlement, DateTimeOffset serverNow)
    {
        if (!TryGetRemaining(entitlement, serverNow, out var end, out var remaining) || remaining > NoticeWindow)
        {
            return null;
        }

        var days = (int)Math.Ceiling(remaining.TotalDays);
        var date = end.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        return entitlement.TrialCancelAtPeriodEnd == true
            ? $"無料トライアルはあと{days}日で終了します（{date} まで）。終了後は Pro 限定の機能を利用できなくなります。"
            : $"無料トライアルはあと{days}日で終了し、{date} に有料の Pro プランへ移行します。";
    }

    /// <summary>文言が次に変わるまでの時間。変化がもう無ければ null。</summary>
    public static TimeSpan? GetNextTransitionDelay(EntitlementResponse entitlement, DateTimeOffset serverNow)
    {
        if (!TryGetRemaining(entitlement, serverNow, out _, out var remaining))
        {
            return null;
        }
        if (remaining > NoticeWindow)
        {
            return remaining - NoticeWindow;
        }

        // 残り日数（切り上げ）が 1 減る時刻。最後は終了時刻そのもの。
        var days = Math.Ceiling(remaining.TotalDays);
        return remaining - TimeSpan.FromDays(days - 1);
    }

    private static bool TryGetRemaining(EntitlementResponse entitlement, DateTimeOffset serverNow, out DateTimeOffset end, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (!RaceAccessPolicy.IsProPlan(entitlement.Plan) || !TryGetTrialEnd(entitlement, out end))
        {
            end = default;
            return false;
        }
        remaining = end - serverNow;
        return remaining > TimeSpan.Zero;
    }

    private static bool TryGetTrialEnd(EntitlementResponse entitlement, out DateTimeOffset end)
        => DateTimeOffset.TryParse(entitlement.TrialEnd, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out end);
}

/// <summary>トライアル終了予告の切り替えを予約する。</summary>
public interface ITrialEndingNotificationScheduler : IDisposable
{
    void Schedule(TimeSpan delay, Action callback);
    void Cancel();
}

/// <summary>
/// 予約した時点の同期コンテキスト (UI スレッドのディスパッチャー) へ切り替えを戻す既定の実装。
/// </summary>
internal sealed class DispatcherTrialEndingNotificationScheduler : ITrialEndingNotificationScheduler
{
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(int.MaxValue);
    private Timer? _timer;

    public void Schedule(TimeSpan delay, Action callback)
    {
        Cancel();
        // 上限（int.MaxValue ミリ秒）を超える待ちは上限で打ち切り、発火時に再計算させる。
        var dueTime = delay > MaxDelay ? MaxDelay : delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
        var context = SynchronizationContext.Current;
        _timer = new Timer(_ =>
        {
            if (context is null)
                callback();
            else
                context.Post(_ => callback(), null);
        }, null, dueTime, Timeout.InfiniteTimeSpan);
    }

    public void Cancel()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Cancel();
}
