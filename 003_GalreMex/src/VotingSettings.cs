/*
 * Besides the voting mode and paths, caches the last ipat-go balance result and lets callers
 * reserve parts of it for votes in progress. One lock guards all the cache fields. A generation
 * counter moves forward on every change, so a caller that captured it before a slow balance query
 * can tell whether its result is stale. While any reservation is active, a usable new balance does
 * not replace the cache, which keeps the deductions for votes not yet settled.
 */
using GalreMex.Services.Voting;
using Nordatra.Ipat;

namespace GalreMex;

public class VotingSettings
{
    /// <summary>
    /// Guards every underscore field below; all of them are read and written only inside this lock.
    /// </summary>
    private readonly object _balanceLock = new();
    private bool _hasCachedBalance;
    private VoteResultStatus _cachedBalanceStatus;
    private string _cachedBalanceMessage = string.Empty;
    private decimal? _cachedLimitVoteAmount;
    /// <summary>
    /// Increases on each apply, clear, reserve and completion and is never reset; callers compare
    /// it only for equality.
    /// </summary>
    private long _balanceCacheGeneration;
    /// <summary>
    /// Maps each reservation id to the amount taken from _cachedLimitVoteAmount.
    /// </summary>
    private readonly Dictionary<Guid, int> _activeBalanceReservations = new();

    public string IpatGoPath { get; set; } = IpatGoPaths.DefaultExecutablePath("GalreMex");

    public VotingLimitSettings? Limits { get; set; }

    /// <summary>ipat-go残高照会結果を投票可能と確認できた場合だけキャッシュする。</summary>
    public void CacheBalance(IpatBalanceResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (_balanceLock)
        {
            // Only a usable result is dropped while reservations exist. A failed result still
            // replaces the cache and marks it unusable.
            bool canCache = result.Status == VoteResultStatus.Success && result.LimitVoteAmount.HasValue;
            // 投票予約がある間は、古い残高で既存予約を上書きしない。
            if (canCache && _activeBalanceReservations.Count > 0) return;
            ApplyBalanceResultUnsafe(result, canCache);
        }
    }

    internal long CaptureBalanceCacheGeneration()
    {
        // Capture this before starting a balance query, then pass it to TryCacheBalance
        // afterwards.
        lock (_balanceLock) return _balanceCacheGeneration;
    }

    /// <summary>照会開始時点の世代と現世代が一致し、投票予約が無い場合だけ置換する。</summary>
    internal bool TryCacheBalance(IpatBalanceResult result, long expectedGeneration)
    {
        ArgumentNullException.ThrowIfNull(result);
        lock (_balanceLock)
        {
            // Unlike CacheBalance, this rejects even a failed result when it is stale or blocked
            // by a reservation. For example, capturing 4, then a reserve that moves the counter to
            // 5, makes TryCacheBalance(result, 4) return false.
            if (_balanceCacheGeneration != expectedGeneration || _activeBalanceReservations.Count > 0) return false;
            bool canCache = result.Status == VoteResultStatus.Success && result.LimitVoteAmount.HasValue;
            ApplyBalanceResultUnsafe(result, canCache);
            return true;
        }
    }

    /// <summary>
    /// Must be called while holding _balanceLock. Status, amount and message are stored even when
    /// canCache is false, so TryGetCachedBalance can report a failure's details while returning
    /// false.
    /// </summary>
    private void ApplyBalanceResultUnsafe(IpatBalanceResult result, bool canCache)
    {
        _hasCachedBalance = canCache;
        _cachedBalanceStatus = result.Status;
        _cachedLimitVoteAmount = result.LimitVoteAmount;
        _cachedBalanceMessage = result.Message;
        _balanceCacheGeneration++;
    }

    /// <summary>投票状態が不明になった境界でキャッシュを破棄し、次回の投票開始前に再照会させる。</summary>
    public void ClearCachedBalance()
    {
        lock (_balanceLock)
        {
            // Status keeps its last value, and active reservations are left in place.
            _hasCachedBalance = false;
            _cachedLimitVoteAmount = null;
            _cachedBalanceMessage = string.Empty;
            _balanceCacheGeneration++;
        }
    }

    public bool TryGetCachedBalance(
        out VoteResultStatus status,
        out decimal? amount,
        out string message)
    {
        lock (_balanceLock)
        {
            status = _cachedBalanceStatus;
            amount = _cachedLimitVoteAmount;
            message = _cachedBalanceMessage;
            return _hasCachedBalance;
        }
    }

    /// <summary>キャッシュ済み残高から投票額を予約として差し引く。
    /// キャッシュが無いか残高が足りなければ false を返す。予約すると世代を進める。</summary>
    internal bool TryReservePotentialVote(int amount, out Guid reservationId, out decimal? availableBalance)
    {
        if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
        lock (_balanceLock)
        {
            reservationId = Guid.Empty;
            // availableBalance reports the amount before any deduction, or null when no usable
            // cache exists, including when the method returns false.
            availableBalance = _hasCachedBalance ? _cachedLimitVoteAmount : null;
            if (!_hasCachedBalance || !_cachedLimitVoteAmount.HasValue
                || _cachedLimitVoteAmount.Value < amount)
            {
                return false;
            }

            reservationId = Guid.NewGuid();
            // For example, a cache of 10000 with a 3000 reservation leaves 7000. A later reserve
            // of 8000 then fails with availableBalance 7000.
            _cachedLimitVoteAmount -= amount;
            _activeBalanceReservations.Add(reservationId, amount);
            _balanceCacheGeneration++;
            return true;
        }
    }

    /// <summary>投票予約が無いときだけ、残高のロック内でアクションを実行する。
    /// 予約があれば実行せず false を返す。</summary>
    internal bool TryRunWithoutVoteReservations(System.Action action)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        lock (_balanceLock)
        {
            // The action runs inside the lock, so no reservation can start until it returns.
            if (_activeBalanceReservations.Count != 0) return false;
            action();
            return true;
        }
    }

    internal void CompletePotentialVoteReservation(Guid reservationId, bool mayHaveExecuted)
    {
        lock (_balanceLock)
        {
            // Unknown or already completed ids are ignored, so completing the same reservation
            // twice changes nothing.
            if (!_activeBalanceReservations.Remove(reservationId, out int amount))
            {
                return;
            }

            // The amount is refunded only when the vote certainly did not run and a usable cache
            // still exists, so 7000 after a 3000 reservation goes back to 10000. If the cache was
            // cleared in the meantime, the amount is dropped.
            if (!mayHaveExecuted && _hasCachedBalance && _cachedLimitVoteAmount.HasValue)
            {
                _cachedLimitVoteAmount += amount;
            }

            // 実行された可能性がある場合は、予約額をキャッシュ残高へ戻さない。
            _balanceCacheGeneration++;
        }
    }

    public VotingMode Mode { get; set; }

    /// <summary>
    /// 手動投票時の配分モード。
    /// </summary>
    public BetSlipAllocationMode ManualAllocationMode { get; set; }

    /// <summary><see cref="Mode"/> が Off 以外なら true。
    /// true を設定すると、Off のときだけ SemiAuto にする。</summary>
    public bool Enabled
    {
        get => Mode != VotingMode.Off;
        set
        {
            if (!value)
            {
                Mode = VotingMode.Off;
            }
            else if (Mode == VotingMode.Off)
            {
                Mode = VotingMode.SemiAuto;
            }
        }
    }

    /// <summary>
    /// Json保存時に <see cref="Enabled"/> を無視する（<see cref="Mode"/> が真実の源）。
    /// </summary>
    public bool ShouldSerializeEnabled() => false;

    /// <summary>起動時に自動/半自動を無効化。</summary>
    public void ResetModeOnStartup()
    {
        Mode = VotingMode.Off;
    }
}
