/*
 * Holds one racecourse's column of up to twelve race slots and derives the header checkbox state
 * from the slots that are present and not grayed out. Setting IsAllSelected pushes the choice into
 * those slots, then calls the parent's OnSelectionChanged. When a single race changes, the parent
 * calls NotifySelectionChanged to refresh the derived header properties.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JvLinkWrapper.Enums;

namespace GalreMex.ViewModels.Prediction.Components
{
    /// <summary>
    /// 競馬場ごとのレース列を表わす ViewModel。
    /// ヘッダー（競馬場名・全選択チェックボックス）+ レース番号ごとの <see cref="RaceListItem"/> 配列を保持する。
    /// </summary>
    public partial class CourseRaceColumn : ObservableObject
    {
        public string JyoCd { get; }
        public string CourseName { get; }

        /// <summary>レース番号ごとの RaceListItem 配列（RaceNum-1 をインデックスとする。12要素固定）。</summary>
        public RaceListItem[] RaceSlots { get; } = new RaceListItem[12];

        /// <summary>子レースの選択状態が変わったときの通知（親ViewModelからセットされる）。</summary>
        public Action? OnSelectionChanged { get; set; }

        public CourseRaceColumn(string jyoCd)
        {
            JyoCd = jyoCd ?? string.Empty;
            // A null or empty code shows "(不明)" without calling the parser.
            CourseName = string.IsNullOrEmpty(jyoCd) ? "(不明)" : RaceCourseCodeExtensions.ParseFromJvData(jyoCd).GetName();
        }

        /// <summary>列見出しに表示する全選択状態（true/false/null＝一部または対象なし）。</summary>
        public bool? SelectionTriState
        {
            get
            {
                var selectable = RaceSlots.Where(r => r != null && !r.IsGrayedOut).ToList();
                // null covers both a mixed selection and a column with nothing selectable, so the
                // header cannot tell these apart.
                if (selectable.Count == 0) return null;
                if (selectable.All(r => r.IsSelected)) return true;
                if (selectable.All(r => !r.IsSelected)) return false;
                return null;
            }
        }

        /// <summary>非グレーの有効レース件数。</summary>
        public int SelectableCount => RaceSlots.Count(r => r != null && !r.IsGrayedOut);

        /// <summary>非グレーの有効レースが存在するか。</summary>
        public bool HasSelectableRaces => SelectableCount > 0;

        /// <summary>全選択状態（設定すると全有効レースに true/false を一斉適用）。</summary>
        public bool IsAllSelected
        {
            get
            {
                var selectable = RaceSlots.Where(r => r != null && !r.IsGrayedOut).ToList();
                return selectable.Count > 0 && selectable.All(r => r.IsSelected);
            }
            set
            {
                foreach (var r in RaceSlots)
                {
                    if (r != null && !r.IsGrayedOut)
                        r.IsSelected = value;
                }
                // Grayed-out slots keep their selection. With no selectable slots nothing changes,
                // but the notifications still fire.
                OnPropertyChanged(nameof(IsAllSelected));
                OnPropertyChanged(nameof(SelectionTriState));
                OnSelectionChanged?.Invoke();
            }
        }

        [RelayCommand]
        private void ToggleAllRaces() => IsAllSelected = SelectionTriState != true;

        /// <summary>子レースの選択状態が変わったとき外部から呼び表示状態を同期更新する。</summary>
        public void NotifySelectionChanged()
        {
            OnPropertyChanged(nameof(IsAllSelected));
            OnPropertyChanged(nameof(SelectionTriState));
            OnPropertyChanged(nameof(SelectableCount));
            OnPropertyChanged(nameof(HasSelectableRaces));
        }
    }
}
