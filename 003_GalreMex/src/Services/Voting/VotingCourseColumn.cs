/*
 * Holds one racecourse's twelve race slots for the voting list and derives a tri-state inclusion
 * summary from them. The derived properties are recomputed on every read but not raised
 * automatically, so NotifyToggleStateChanged must be called after a cell changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Enums;

namespace GalreMex.Services.Voting
{
    /// <summary>
    /// 投票一覧の競馬場カラム。
    /// ヘッダー名は JyoCd から解決する（RaceCourseCodeExtensions.GetName）。
    /// RaceSlots は 12 枠固定で、未設定の枠は null。
    /// IsAllIncludedInVoting は切替可能なレーススロットの包含状態を合成した計算値。
    /// </summary>
    public sealed class VotingCourseColumn : ObservableObject
    {
        public string JyoCd { get; }

        public string CourseName { get; }    // JyoCd が空なら "(不明)"

        public ObservableCollection<VotingRaceCell?> RaceSlots { get; } = new(new VotingRaceCell?[12]); // 12 枠（未設定は null）

        public bool? IsAllIncludedInVoting
        {
            get
            {
                // A non-null cell whose Summary is null counts as toggleable and included.
                // Example: included, excluded, included gives null for mixed; all included gives
                // true; no toggleable cells gives null.
                var toggleableSlots = RaceSlots
                    .Where(cell => cell is not null && (cell.Summary?.IsExclusionToggleEnabled ?? true))
                    .ToList();

                if (toggleableSlots.Count == 0)
                    return null;

                if (toggleableSlots.All(cell => cell.Summary?.IsIncludedInVoting ?? true))
                    return true;

                if (toggleableSlots.All(cell => !(cell.Summary?.IsIncludedInVoting ?? true)))
                    return false;

                return null;
            }
        }

        /// <summary>包含状態を切り替え可能なレースが1件でもあるか。</summary>
        public bool HasToggleableRaces => RaceSlots.Any(cell => cell is not null && (cell.Summary?.IsExclusionToggleEnabled ?? true));

        public VotingCourseColumn(string jyoCd)
        {
            // A null code becomes empty, and CourseName is resolved only once, here.
            JyoCd = jyoCd ?? string.Empty;

            CourseName = string.IsNullOrEmpty(JyoCd)
                ? "(不明)"
                : RaceCourseCodeExtensions.ParseFromJvData(JyoCd).GetName();
        }

        /// <summary>セルの包含状態の変化を IsAllIncludedInVoting / HasToggleableRaces に反映する。</summary>
        public void NotifyToggleStateChanged()
        {
            OnPropertyChanged(nameof(IsAllIncludedInVoting));
            OnPropertyChanged(nameof(HasToggleableRaces));
        }
    }
}
