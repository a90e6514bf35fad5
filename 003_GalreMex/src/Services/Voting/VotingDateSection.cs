/*
 * Groups one date's course columns with its label and an optional note. HasRaces reads the column
 * count on each access, and the class raises no change notification for it.
 */
using System.Collections.ObjectModel;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票一覧の日付セクション。
    /// </summary>
    public sealed class VotingDateSection
    {
        public DateTime Date { get; }

        public string DateLabel { get; }

        /// <summary>競馬場カラムが 1 件以上あるか。</summary>
        public bool HasRaces => Columns.Count > 0;

        /// <summary>補足説明文（なければ null）。</summary>
        public string? NoteText { get; }

        public ObservableCollection<VotingCourseColumn> Columns { get; } = new();

        public VotingDateSection(DateTime date, string dateLabel, string? noteText = null)
        {
            Date = date;
            DateLabel = dateLabel;
            NoteText = noteText;
        }
    }
}
