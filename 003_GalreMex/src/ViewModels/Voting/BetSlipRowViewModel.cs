/*
 * Holds one bet-slip row's amount input, parses it into a validated yen amount and derives the
 * amount and expected-payout display strings. User typing goes through OnAmountTextChanged, which
 * reparses the text and reports the row to the owner's callback. SetAllocated writes an amount
 * from code under a flag, so the callback is suppressed and the row is marked as not manually
 * edited. Apply is the single place that recomputes Amount and IsAmountValid and raises change
 * notifications for every dependent property.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.Voting;

namespace GalreMex.ViewModels.Voting;

/// <summary>馬券行単位の金額入力・検証・表示を担う行ViewModel。</summary>
public sealed partial class BetSlipRowViewModel : ObservableObject
{
    private readonly Action<BetSlipRowViewModel> _onEditedByUser;
    /// <summary>
    /// True only while SetAllocated is writing AmountText, so the change handler can tell
    /// code-driven writes from user input.
    /// </summary>
    private bool _isApplyingAllocation;

    internal BetSlipRowViewModel(
        BetSlipEntry entry,
        Action<BetSlipRowViewModel> onEditedByUser)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        _onEditedByUser = onEditedByUser ?? throw new ArgumentNullException(nameof(onEditedByUser));
        // Validates the initial empty text so Amount and IsAmountValid are set before any edit;
        // for a scratched entry this yields Amount 0.
        Apply(AmountText);
    }

    /// <summary>行が表す投票候補。</summary>
    public BetSlipEntry Entry { get; }

    /// <summary>取消馬として扱うかどうかを示す値。</summary>
    public bool IsScratched => Entry.IsScratched;

    /// <summary>行が対象とする金額を編集できるかどうかを示す値。</summary>
    public bool IsAmountEditable => !IsScratched;

    /// <summary>現在の入力金額。</summary>
    [ObservableProperty]
    private string _amountText = string.Empty;

    /// <summary>入力中の生文字列から再計算された金額。</summary>
    public int? Amount { get; private set; }

    /// <summary>金額入力が提出可能な形式かどうかを示す値。</summary>
    public bool IsAmountValid { get; private set; }

    /// <summary>利用者がこの馬券行へ直接入力したかどうかを示す値。</summary>
    public bool IsManuallyEdited { get; internal set; }

    /// <summary>画面表示用の金額文字列。</summary>
    public string AmountDisplay =>
        IsScratched
            ? "0円 (取消)"
            : Amount is { } amount ? $"{amount:N0}円" : "—";

    /// <summary>オッズから計算した予想払戻額の表示文字列。</summary>
    public string ExpectedPayoutDisplay
    {
        get
        {
            // A dash is shown for scratched rows, for a null or zero amount, and for missing or
            // non-positive odds.
            if (IsScratched || Amount is not > 0 || Entry.Odds is not > 0m)
                return "—";
            var payout = Amount.Value * Entry.Odds.Value;
            // Example: amount 1000 with odds 2.5 gives "2,500円", and with OddsMax 3.0 it gives
            // "2,500〜3,000円".
            return Entry.OddsMax is > 0m && Entry.OddsMax.Value != Entry.Odds.Value
                ? $"{payout:N0}〜{Amount.Value * Entry.OddsMax.Value:N0}円"
                : $"{payout:N0}円";
        }
    }

    partial void OnAmountTextChanged(string value)
    {
        Apply(value);
        // Scratched rows never report edits, and neither do allocation writes.
        if (!_isApplyingAllocation && !IsScratched)
            _onEditedByUser(this);
    }

    internal void SetAllocated(int? amount)
    {
        _isApplyingAllocation = true;
        try
        {
            var value = amount?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Assigning an equal string raises no change and skips OnAmountTextChanged, so Apply
            // is called directly to refresh the derived values.
            if (string.Equals(AmountText, value, StringComparison.Ordinal))
                Apply(value);
            else
                AmountText = value;
            IsManuallyEdited = false;
        }
        finally
        {
            // Resetting in finally keeps later user edits reported even if a handler throws during
            // the write.
            _isApplyingAllocation = false;
        }
    }

    private void Apply(string text)
    {
        // A scratched row counts as zero and is never valid, whatever its text.
        if (IsScratched)
        {
            Amount = 0;
            IsAmountValid = false;
        }
        else
        {
            // NumberStyles.None rejects signs, separators and decimals, so "1500" passes while
            // "150", "1,000" and "-100" fail; the accepted range is 100 to 1,000,000 in steps of
            // 100.
            IsAmountValid = long.TryParse(
                    (text ?? string.Empty).Trim(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var value)
                && value is >= 100 and <= 1_000_000
                && value % 100 == 0;
            // The range check above guarantees the cast fits in an int.
            Amount = IsAmountValid ? checked((int)value) : null;
        }
        // Computed display properties have no setter of their own, so they are notified here.
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(IsAmountValid));
        OnPropertyChanged(nameof(AmountDisplay));
        OnPropertyChanged(nameof(ExpectedPayoutDisplay));
    }
}
