/*
 * Builds the display rows of a race schedule table. A RaceScheduleRaceSnapshot captures a
 * RaceListItem's per-race values, and the RaceScheduleRow factories combine it with per-row
 * values. WithBet serves a planned ticket, WithoutBet a race with no plan, and
 * ForActualVoteFallback a vote that has no planned row. Actual votes are applied afterwards and
 * kept apart from planned amounts. MarkAsRaceContinuation blanks the shared race columns on later
 * rows of the same race.
 */
using GalreMex.Services.Staking;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.ViewModels.Prediction
{
    /// <summary>
    /// <see cref="Components.RaceListItem"/> から <see cref="RaceScheduleRow"/> 群を組み立てる際に
    /// レース単位で共通な情報を運ぶ内部用のスナップショット。
    /// </summary>
    internal sealed class RaceScheduleRaceSnapshot
    {
        public string RaceId { get; }
        public int HassoTime { get; }
        public string JyoCd { get; }
        public int RaceNum { get; }
        public string StartTime { get; }
        public string CourseName { get; }
        public string RaceLabel { get; }
        /// <summary>中止フラグ。RaceListItem.IsCancelled をコピー。</summary>
        public bool IsCancelled { get; }
        /// <summary>自動購入の対象外としてロックされたか。</summary>
        public bool IsLockedByPlan { get; }
        /// <summary>ロックされた理由の表示文言。</summary>
        public string GrayoutReason { get; }

        /// <summary>
        /// Values are read once here, so later changes to the RaceListItem do not reach the
        /// snapshot or the rows built from it.
        /// </summary>
        public RaceScheduleRaceSnapshot(Components.RaceListItem item)
        {
            RaceId = item.RaceId;
            HassoTime = item.RaceData.HassoTime;
            JyoCd = item.RaceData.JyoCd;
            RaceNum = item.RaceNum;
            StartTime = item.StartTime;
            CourseName = item.CourseName;
            RaceLabel = item.RaceLabel;
            IsCancelled = item.IsCancelled;
            IsLockedByPlan = item.IsLockedByPlan;
            GrayoutReason = item.GrayoutReason;
        }
    }

    /// <summary>
    /// 開催スケジュール表の 1 行を表す表示用モデル。
    /// 生成は <see cref="WithBet"/> / <see cref="WithoutBet"/> / <see cref="ForActualVoteFallback"/> から行う。
    /// </summary>
    public sealed class RaceScheduleRow
    {
        public string RaceId { get; }
        public string StartTimeDisplay { get; private set; }
        /// <summary>発走時刻が変更された場合 true。</summary>
        public bool IsStartTimeChanged { get; private set; }
        public string CourseName { get; private set; }
        public int RaceNum { get; }
        public string RaceNumDisplay { get; private set; }
        public string RaceLabel { get; private set; }
        public bool IsCancelled { get; }
        public bool IsLockedByPlan { get; }
        public string GrayoutReason { get; private set; }
        public string StatusDisplay { get; private set; }
        public string ProgressDisplay { get; private set; }
        /// <summary>同一レース 2 行目以降の継続行かどうか。</summary>
        public bool IsRaceContinuation { get; private set; }
        /// <summary>
        /// 馬番。投票予定のない行では null。
        /// </summary>
        public int? HorseNum { get; private set; }
        /// <summary>
        /// 馬名。投票予定のない行では空文字。
        /// </summary>
        public string HorseName { get; private set; }
        /// <summary>
        /// Set once by the factory: one-decimal odds or "-" for a bet row, empty for every other
        /// row.
        /// </summary>
        public string OddsDisplay { get; }
        /// <summary>
        /// 予定賭け金。投票予定の <c>Ticket.Amount</c> を採用し、投票予定のない行では 0。
        /// </summary>
        public decimal Amount { get; }
        public string AmountDisplay { get; }
        /// <summary>
        /// 実際の投票金額（null = 未投票）。
        /// </summary>
        public decimal? ActualAmount { get; private set; }
        /// <summary>
        /// 実際の投票金額の表示文字列（例: "1,500円"）。
        /// </summary>
        public string ActualAmountDisplay { get; private set; } = string.Empty;
        /// <summary>
        /// 着順と配当の表示文字列。
        /// </summary>
        public string ResultDisplay { get; private set; } = string.Empty;
        /// <summary>
        /// 実際の投票情報だけから作られた行であることを示す。
        /// </summary>
        public bool IsActualVoteFallback { get; }

        /// <summary>
        /// The row's IsCancelled comes from the isCancelled argument, not the snapshot, so it can
        /// differ from the snapshot's flag. RaceNumDisplay is derived here, e.g. RaceNum 11 becomes
        /// "11R".
        /// </summary>
        private RaceScheduleRow(
            RaceScheduleRaceSnapshot race,
            string statusDisplay,
            string startTimeDisplay,
            bool isStartTimeChanged,
            bool isCancelled,
            string progressDisplay,
            int? horseNum,
            string horseName,
            string oddsDisplay,
            decimal amount,
            string amountDisplay,
            bool isActualVoteFallback)
        {
            RaceId = race.RaceId;
            StartTimeDisplay = startTimeDisplay;
            IsStartTimeChanged = isStartTimeChanged;
            CourseName = race.CourseName;
            RaceNum = race.RaceNum;
            RaceNumDisplay = $"{race.RaceNum}R";
            RaceLabel = race.RaceLabel;
            IsCancelled = isCancelled;
            IsLockedByPlan = race.IsLockedByPlan;
            GrayoutReason = race.GrayoutReason;
            StatusDisplay = statusDisplay;
            ProgressDisplay = progressDisplay;
            HorseNum = horseNum;
            HorseName = horseName;
            OddsDisplay = oddsDisplay;
            Amount = amount;
            AmountDisplay = amountDisplay;
            IsActualVoteFallback = isActualVoteFallback;
        }

        /// <summary>
        /// 継続行（同一レース2行目以降）としてレース共通の表示値を空にする。
        /// 実際の投票情報だけの行では状態表示を残す。
        /// </summary>
        internal void MarkAsRaceContinuation()
        {
            // RaceId, RaceNum, IsCancelled, IsLockedByPlan and the horse, odds and amount columns
            // stay intact. Only text shown once per race is cleared.
            IsRaceContinuation = true;
            StartTimeDisplay = string.Empty;
            IsStartTimeChanged = false;
            CourseName = string.Empty;
            RaceNumDisplay = string.Empty;
            RaceLabel = string.Empty;
            // A fallback row's status defaults to empty, so this keeps an empty string unless a
            // status was passed in.
            if (!IsActualVoteFallback)
                StatusDisplay = string.Empty;
            ProgressDisplay = string.Empty;
            GrayoutReason = string.Empty;
        }

        /// <summary>
        /// 投票予定がある行を作る。
        /// </summary>
        internal static RaceScheduleRow WithBet(
            RaceScheduleRaceSnapshot race,
            string statusDisplay,
            string startTimeDisplay,
            bool isStartTimeChanged,
            bool isCancelled,
            string progressDisplay,
            TanshoVotePlanItem planItem)
        {
            // Odds print with one decimal, e.g. 3.46 becomes "3.5", and null odds show "-". Both
            // numbers format with the current culture.
            var oddsValue = planItem.Odds;
            // N0 groups thousands without decimals, e.g. 1500 becomes "1,500円" under a
            // comma-grouping culture.
            var totalDisplay = $"{planItem.Ticket.Amount:N0}円";
            return new RaceScheduleRow(
                race,
                statusDisplay,
                startTimeDisplay,
                isStartTimeChanged,
                isCancelled,
                progressDisplay,
                horseNum: planItem.Ticket.HorseNum,
                horseName: planItem.HorseName,
                oddsDisplay: oddsValue.HasValue ? oddsValue.Value.ToString("F1") : "-",
                amount: (decimal)planItem.Ticket.Amount,
                amountDisplay: totalDisplay,
                isActualVoteFallback: false);
        }

        /// <summary>
        /// 投票予定がない行を作る。
        /// </summary>
        internal static RaceScheduleRow WithoutBet(
            RaceScheduleRaceSnapshot race,
            string statusDisplay,
            string startTimeDisplay,
            bool isStartTimeChanged,
            bool isCancelled,
            string progressDisplay)
        {
            // A null horse number and a 0 amount mark a row with no planned ticket. Its text
            // columns are empty rather than "-".
            return new RaceScheduleRow(
                race,
                statusDisplay,
                startTimeDisplay,
                isStartTimeChanged,
                isCancelled,
                progressDisplay,
                horseNum: null,
                horseName: string.Empty,
                oddsDisplay: string.Empty,
                amount: 0m,
                amountDisplay: string.Empty,
                isActualVoteFallback: false);
        }

        /// <summary>
        /// 実際の投票情報を行に適用する。投票予定の値とは独立して保持する。
        /// </summary>
        internal void ApplyActualVote(
            decimal amount,
            string resultDisplay)
        {
            // Only the actual amount and result values change. The planned Amount and
            // AmountDisplay stay as built, so one row can show both.
            ActualAmount = amount;
            ActualAmountDisplay = $"{amount:N0}円";
            ResultDisplay = resultDisplay;
        }

        /// <summary>
        /// 馬番・馬名とともに実際の投票情報を適用する。
        /// </summary>
        internal void ApplyActualVoteAsRaceRow(
            int horseNum,
            string horseName,
            decimal amount,
            string resultDisplay)
        {
            // Overwrites the horse columns, e.g. filling the empty ones of a WithoutBet row with
            // the horse actually voted on.
            HorseNum = horseNum;
            HorseName = horseName;
            ApplyActualVote(amount, resultDisplay);
        }

        /// <summary>
        /// 実際の投票情報だけを表示する行を作る。
        /// </summary>
        internal static RaceScheduleRow ForActualVoteFallback(
            RaceScheduleRaceSnapshot race,
            string startTimeDisplay,
            bool isStartTimeChanged,
            bool isCancelled,
            string progressDisplay,
            int horseNum,
            string horseName,
            decimal amount,
            string resultDisplay,
            string statusDisplay = "")
        {
            // The planned columns stay empty and Amount is 0, so the voted amount shows only
            // through ActualAmount.
            var row = new RaceScheduleRow(
                race,
                statusDisplay,
                startTimeDisplay,
                isStartTimeChanged,
                isCancelled,
                progressDisplay,
                horseNum: horseNum,
                horseName: horseName,
                oddsDisplay: string.Empty,
                amount: 0m,         // 予定の賭け金は持たない。
                amountDisplay: string.Empty,
                isActualVoteFallback: true);

            // ForActualVoteFallback gives every row it builds a non-null ActualAmount.
            row.ApplyActualVote(amount, resultDisplay);
            return row;
        }
    }
}
