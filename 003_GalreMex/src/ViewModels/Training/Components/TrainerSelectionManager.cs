/*
 * Holds the list of available trainers, the selected trainer and a comma-separated list of custom
 * iteration counts. SetTrainers and Clear reset the selection before touching the list, so
 * subscribers first receive TrainerSelected with null. GetCustomIterationValues turns the text
 * into a sorted array of distinct positive integers, or null when the option is off or the text
 * cannot be parsed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.ViewModels.Training.Components.Interfaces;

namespace GalreMex.ViewModels.Training.Components
{
    /// <summary>
    /// 学習器選択コンポーネント
    /// </summary>
    /// <remarks>
    /// TrainerSelectionManagerは以下の責任を持ちます：
    /// - 学習器一覧の管理
    /// - カスタム反復回数設定
    /// - 選択状態管理
    /// </remarks>
    public partial class TrainerSelectionManager : ObservableObject, ITrainerSelectionManager
    {
        /// <summary>利用可能な学習器一覧</summary>
        public ObservableCollection<TrainerItem> AvailableTrainers { get; } = new();

        /// <summary>
        /// The generated SelectedTrainer setter raises HasSelectedTrainer and calls
        /// OnSelectedTrainerChanged whenever the value changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelectedTrainer))]
        private TrainerItem? _selectedTrainer;

        [ObservableProperty]
        private bool _useCustomIterations;

        /// <summary>
        /// Uses the same ", " separator that SetDefaultIterations writes, so the text round-trips
        /// through GetCustomIterationValues.
        /// </summary>
        [ObservableProperty]
        private string _customIterationsText = "50, 100, 200, 500";

        /// <summary>学習器が選択されているか</summary>
        public bool HasSelectedTrainer => SelectedTrainer != null;

        /// <summary>学習器が変更されたときに発火するイベント</summary>
        public event EventHandler<TrainerItem?>? TrainerSelected;

        /// <summary>
        /// 学習器一覧を設定
        /// </summary>
        /// <param name="trainers">学習器一覧</param>
        public void SetTrainers(System.Collections.Generic.IEnumerable<TrainerItem> trainers)
        {
            // Nothing from the new list is selected automatically; the selection stays null until
            // set from outside.
            SelectedTrainer = null;
            AvailableTrainers.Clear();
            foreach (var trainer in trainers)
            {
                AvailableTrainers.Add(trainer);
            }
        }

        /// <summary>
        /// 状態をクリア
        /// </summary>
        public void Clear()
        {
            SelectedTrainer = null;
            AvailableTrainers.Clear();
        }

        /// <summary>
        /// カスタム反復回数設定を取得
        /// </summary>
        /// <returns>カスタム反復回数（無効の場合はnull）</returns>
        public int[]? GetCustomIterationValues()
        {
            if (!UseCustomIterations || string.IsNullOrWhiteSpace(CustomIterationsText))
            {
                return null;
            }

            try
            {
                // ToArray forces evaluation inside the try, so parse errors are caught. For
                // example, "100, 50, 100, 0, -5" gives [50, 100], while "50,,100" or "50, abc"
                // makes int.Parse throw and the method returns null. If every entry is zero or
                // negative, the result is an empty array, not null.
                return CustomIterationsText
                    .Split(',')
                    .Select(s => int.Parse(s.Trim()))
                    .Where(v => v > 0)
                    .Distinct()
                    .OrderBy(v => v)
                    .ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// デフォルトの反復回数を設定（学習器選択時に使用）
        /// </summary>
        /// <param name="iterations">デフォルトの反復回数</param>
        public void SetDefaultIterations(int[]? iterations)
        {
            if (iterations != null)
            {
                // Only the text changes; UseCustomIterations keeps its value. A null argument
                // leaves the current text as it is.
                CustomIterationsText = string.Join(", ", iterations);
            }
        }

        /// <summary>
        /// 学習器選択時の処理（ObservablePropertyの自動生成部分メソッドの実装）
        /// </summary>
        partial void OnSelectedTrainerChanged(TrainerItem? value)
        {
            // The value is passed on as is, including null after SetTrainers or Clear.
            TrainerSelected?.Invoke(this, value);
        }
    }
}
