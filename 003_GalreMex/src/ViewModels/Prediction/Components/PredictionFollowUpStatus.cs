/*
 * Holds the visible follow-mode state as one text line. It moves between four texts: waiting for
 * an announcement, running, complete or incomplete, and waiting for execution. It shows while
 * following is on or a run is in progress. Every transition raises a change notification for
 * IsVisible.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalreMex.ViewModels.Prediction.Components;

/// <summary>全レース追従中の自動予測状態の表示。</summary>
public sealed class PredictionFollowUpStatus : ObservableObject
{
    private bool _following;
    private string _race = string.Empty;
    private bool _running;
    private string _text = "自動予測: 発表待ち";

    internal bool IsWaiting { get; private set; }
    public bool IsVisible => _following || _running;
    internal bool IsRunning => _running;

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public void SetFollowing(bool following)
    {
        // Setting the same value again does nothing.
        if (following == _following) return;
        _following = following;
        // If a run is in progress when following is switched on, the running text is kept.
        if (following && !_running)
        {
            IsWaiting = false;
            Text = "自動予測: 発表待ち";
        }
        OnPropertyChanged(nameof(IsVisible));
    }

    /// <summary>
    /// Start stores the race label that Complete and WaitForExecution reuse in their texts.
    /// </summary>
    public void Start(string race) { _race = race; _running = true; IsWaiting = false; Text = $"自動予測: {race} 実行中"; OnPropertyChanged(nameof(IsVisible)); }
    public void Complete(bool succeeded) { _running = false; IsWaiting = false; Text = succeeded ? $"自動予測: {_race} 完了" : $"自動予測: {_race} 未完了"; OnPropertyChanged(nameof(IsVisible)); }
    public void WaitForExecution() { _running = false; IsWaiting = true; Text = $"自動予測: {_race} 実行待ち"; OnPropertyChanged(nameof(IsVisible)); }
}
