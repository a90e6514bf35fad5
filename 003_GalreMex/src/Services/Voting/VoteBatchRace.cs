namespace GalreMex.Services.Voting
{
    /// <summary>
    /// レース単位の投票データ。
    /// <para>
    /// 投票と履歴保存で共通して参照する。
    /// </para>
    /// </summary>
    public sealed class VoteBatchRace
    {
        /// <summary>
        /// <paramref name="raceLabel"/> が空白の場合は <paramref name="raceId"/> と同値になる
        /// （<c>string.IsNullOrWhiteSpace</c> 判定）。
        /// <paramref name="tickets"/> は参照のみ保持し、コピーは行わない。
        /// </summary>
        /// <param name="raceLabel">表示用レースラベル（空白は <paramref name="raceId"/> で代替される）。</param>
        /// <param name="tickets">投票チケット列（参照のみ保持する）。空であってはならない。</param>
        public VoteBatchRace(string raceId, string raceLabel, DateTime? raceStartTime, IReadOnlyList<Nordatra.Ipat.VoteTicket> tickets)
            : this(raceId, raceLabel, raceStartTime, tickets, isBatchEntry: true)
        {
        }

        /// <summary>
        /// 単一レース用のファクトリ。表示名は <paramref name="raceId"/> とする。
        /// <para>
        /// 通常のコンストラクタと異なり、空白の <paramref name="raceId"/> や
        /// 空の <paramref name="tickets"/> を拒否しない（null は拒否する）。
        /// </para>
        /// </summary>
        internal static VoteBatchRace ForSingleRace(string raceId, DateTime? raceStartTime, IReadOnlyList<Nordatra.Ipat.VoteTicket> tickets)
            => new(raceId, raceId, raceStartTime, tickets, isBatchEntry: false);

        /// <summary>
        /// Both public paths funnel here; isBatchEntry only decides whether a blank raceId or an
        /// empty ticket list is rejected, while null is rejected on every path.
        /// </summary>
        private VoteBatchRace(string raceId, string raceLabel, DateTime? raceStartTime, IReadOnlyList<Nordatra.Ipat.VoteTicket> tickets, bool isBatchEntry)
        {
            // NullReferenceException に委ねず ArgumentNullException で早期に失敗させる。
            if (raceId == null)
                throw new ArgumentNullException(nameof(raceId));
            // Whitespace-only IDs are refused for batch entries, so RaceLabel can never fall back
            // to a blank RaceId there.
            if (isBatchEntry && string.IsNullOrWhiteSpace(raceId))
                throw new ArgumentException("raceId を指定してください。", nameof(raceId));
            // 「1件も買い目無し」のようなあり得ないエントリは早期に検出する。
            if (tickets == null)
                throw new ArgumentNullException(nameof(tickets));
            // An empty list is allowed only through ForSingleRace; a batch entry with zero tickets
            // throws here.
            if (isBatchEntry && tickets.Count == 0)
                throw new ArgumentException("買い目を1件以上指定してください。", nameof(tickets));
            RaceId = raceId;
            // The fallback is to raceId, which may itself be blank for single-race entries, so
            // RaceLabel may be blank in that case.
            RaceLabel = string.IsNullOrWhiteSpace(raceLabel) ? raceId : raceLabel;
            RaceStartTime = raceStartTime;
            // The list is stored by reference, so later changes made by the caller are visible
            // through Tickets and ToHistoryItem.
            Tickets = tickets;
        }

        /// <summary>JRA-VAN レース ID。</summary>
        public string RaceId { get; }

        /// <summary>
        /// 表示用レースラベル（確認ダイアログ等に用いる。例:「中山11R」）。
        /// <para>
        /// 空白指定（<c>string.IsNullOrWhiteSpace</c> 真）はコンストラクタで <see cref="RaceId"/> にフォールバックする。
        /// </para>
        /// </summary>
        public string RaceLabel { get; }

        /// <summary>
        /// レースの発走日時。
        /// 未取得時は null。
        /// </summary>
        public DateTime? RaceStartTime { get; }

        /// <summary>
        /// チケット列（コンストラクタに渡されたリストをそのまま保持する）。
        /// </summary>
        public IReadOnlyList<Nordatra.Ipat.VoteTicket> Tickets { get; }

        /// <summary>
        /// The history item receives the same ticket list reference and drops RaceLabel and
        /// RaceStartTime.
        /// </summary>
        public Nordatra.Ipat.VoteHistoryBatchItem ToHistoryItem() => new Nordatra.Ipat.VoteHistoryBatchItem(RaceId, Tickets);
    }
}
