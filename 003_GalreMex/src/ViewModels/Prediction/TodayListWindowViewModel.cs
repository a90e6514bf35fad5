/*
 * Backs the runner list window: it keeps the full list from the last snapshot and fills the bound
 * Items collection with the subset that passes two filter toggles. A snapshot arrives through
 * LoadItems, or through RefreshAsync, which calls the registered callback with a progress sink
 * that writes straight to the status text. Each toggle change rebuilds Items and the count
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Infrastructure;
using GalreMex.ViewModels.Prediction.Components;

namespace GalreMex.ViewModels.Prediction
{
    /// <summary>
    /// 出走馬一覧ウィンドウの ViewModel。
    /// </summary>
    public partial class TodayListWindowViewModel : ObservableObject
    {
        public const string ScreenName = "出走馬一覧";

        /// <summary>
        /// Unfiltered source for ApplyFilter, replaced wholesale by each LoadItems call.
        /// </summary>
        private IReadOnlyList<TodayListItem> _allItems = Array.Empty<TodayListItem>();

        /// <summary>表示用の一覧リスト（View の一覧<c>ItemsSource</c> にバインド）。</summary>
        public ObservableCollection<TodayListItem> Items { get; } = new();

        /// <summary>更新ボタン押下時に呼ばれるコールバック。</summary>
        private Func<IProgress<string>, Task<TodayListSnapshot>>? _refreshCallback;

        /// <summary>確定済みのレースを含めるかどうか。</summary>
        [ObservableProperty] private bool _includeConfirmedRaces = true;

        /// <summary>予測済みの馬に限定するかどうか。</summary>
        [ObservableProperty] private bool _predictedOnly;

        /// <summary>ウィンドウタイトル（開催日があれば付加）。</summary>
        [ObservableProperty] private string _windowTitle = ScreenName;

        /// <summary>頭数表示。</summary>
        [ObservableProperty] private string _summaryText = "";

        /// <summary>再読込中かどうか。</summary>
        [ObservableProperty] private bool _isRefreshing;

        /// <summary>再読込中の進捗文言。Window のステータス欄にバインドする。非再読込中は空。</summary>
        [ObservableProperty] private string _refreshStatusMessage = "";

        /// <summary>全件数（フィルタ前の総数）。</summary>
        public int TotalCount => _allItems.Count;

        /// <summary>表示件数（現在の Items.Count と一致する）。</summary>
        public int DisplayCount => Items.Count;

        /// <summary>再読込コールバックが設定されているかどうか。</summary>
        public bool HasRefreshCallback => _refreshCallback != null;

        public void SetRefreshCallback(Func<IProgress<string>, Task<TodayListSnapshot>> callback)
        {
            _refreshCallback = callback;
            OnPropertyChanged(nameof(HasRefreshCallback));
        }

        [RelayCommand]
        public async Task RefreshAsync()
        {
            // Without a callback nothing happens and IsRefreshing is never set.
            if (_refreshCallback == null) return;
            IsRefreshing = true;
            RefreshStatusMessage = "";
            try
            {
                // 進捗文言は報告された時点で同期的に反映する。
                var uiProgress = new SynchronousProgress<string>(message => RefreshStatusMessage = message);
                // If the callback throws, the exception leaves this method after the finally
                // block. LoadItems is skipped, so the previous list stays shown.
                var snapshot = await _refreshCallback(uiProgress);
                LoadItems(snapshot);
            }
            finally
            {
                // Runs on success and failure alike, so the status line is emptied and the
                // refreshing flag dropped either way.
                IsRefreshing = false;
                RefreshStatusMessage = "";
            }
        }

        public void LoadItems(TodayListSnapshot list)
        {
            _allItems = list.Items;
            WindowTitle = list.RaceDate is { } d
                ? $"{ScreenName} - {JapaneseDateFormatter.Format(d)}"
                : ScreenName;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Bound views see a reset, then one add per kept item.
            Items.Clear();
            IEnumerable<TodayListItem> filtered = _allItems;

            // Both filters combine, so with both active only unconfirmed, predicted entries
            // remain.
            if (!IncludeConfirmedRaces)
                filtered = System.Linq.Enumerable.Where(filtered, i => !i.IsConfirmed);

            if (PredictedOnly)
                filtered = System.Linq.Enumerable.Where(filtered, i => i.HasPrediction);

            foreach (var item in filtered)
                Items.Add(item);

            // TotalCount and DisplayCount are computed properties, so their changes must be raised
            // by hand.
            OnPropertyChanged(nameof(TotalCount));
            OnPropertyChanged(nameof(DisplayCount));
            UpdateSummaryText();
        }

        private void UpdateSummaryText()
        {
            if (_allItems.Count == 0)
            {
                SummaryText = "";
                return;
            }
            // Example: 18 entries with 12 shown gives "12/18頭", all 18 shown gives "全18頭", and no
            // entries gives empty text.
            SummaryText = Items.Count == _allItems.Count
                ? $"全{_allItems.Count}頭"
                : $"{Items.Count}/{_allItems.Count}頭";
        }

        /// <summary>
        /// These generated hooks run when a toggle's value actually changes, refiltering the
        /// current list without a refresh.
        /// </summary>
        partial void OnIncludeConfirmedRacesChanged(bool value) => ApplyFilter();
        partial void OnPredictedOnlyChanged(bool value) => ApplyFilter();

        /// <summary>報告された値をその場でハンドラーに渡す <see cref="IProgress{T}"/>。</summary>
        private class SynchronousProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;

            public SynchronousProgress(Action<T> handler)
            {
                _handler = handler;
            }

            /// <summary>
            /// Unlike Progress&lt;T&gt;, which posts to a captured context, this runs the handler
            /// at once on the reporting thread, so RefreshStatusMessage is set from whatever thread
            /// reports.
            /// </summary>
            public void Report(T value) => _handler(value);
        }
    }
}
