/*
 * Represents one horse in a vote plan editor as a checkbox row whose inclusion is decided by the
 * owning detail view model. The setter asks the owner through TrySetIncluded and keeps the new
 * value only if it is accepted. SyncIncluded lets the owner push a state without asking. Amount
 * and odds are formatted with invariant culture.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Voting
{
    /// <summary>
    /// 編集ペインで 1 馬に対する ✓ トグル行。<see cref="IsIncluded"/> は二値。
    /// </summary>
    public sealed class AutoVotePlanHorseRow : ObservableObject
    {
        private readonly AutoVotePlanDetailViewModel _owner;
        /// <summary>
        /// Every row starts included.
        /// </summary>
        private bool _isIncluded = true;

        internal AutoVotePlanHorseRow(
            AutoVotePlanDetailViewModel owner,
            int horseNum,
            string horseName,
            int amount,
            decimal? odds)
        {
            _owner = owner;
            HorseNum = horseNum;
            HorseName = horseName;
            Amount = amount;
            Odds = odds;
        }

        public int HorseNum { get; }

        public string HorseName { get; }

        public int Amount { get; }

        public decimal? Odds { get; }

        /// <summary>
        /// For example, 12000 becomes "12,000円".
        /// </summary>
        public string AmountDisplay => Amount.ToString("N0", CultureInfo.InvariantCulture) + "円";

        /// <summary>オッズ表示用文字列。取得できない場合は "-"。</summary>
        public string OddsDisplay
        {
            get
            {
                if (Odds is not decimal o)
                {
                    return "-";
                }

                // F1 rounds to one decimal, so 3.46 becomes "3.5倍".
                return o.ToString("F1", CultureInfo.InvariantCulture) + "倍";
            }
        }

        /// <summary>
        /// 投票に含めるかどうか。変更は <see cref="AutoVotePlanDetailViewModel.TrySetIncluded"/> が
        /// 受け入れた場合のみ反映される。
        /// </summary>
        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                if (_isIncluded == value)
                {
                    return;
                }

                if (_owner.TrySetIncluded(this, value))
                {
                    _isIncluded = value;
                }

                // Raised even when the owner rejects the change, so a bound checkbox re-reads the
                // old value and flips back.
                OnPropertyChanged();
            }
        }

        /// <summary>外部から <see cref="_isIncluded"/> を強制的にそろえる。</summary>
        internal void SyncIncluded(bool included)
        {
            if (_isIncluded == included)
            {
                return;
            }

            _isIncluded = included;
            // Does not call TrySetIncluded, so the owner can set rows without its own checks
            // running again.
            OnPropertyChanged(nameof(IsIncluded));
        }
    }
}
