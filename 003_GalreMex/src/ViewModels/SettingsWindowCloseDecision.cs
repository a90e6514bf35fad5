namespace GalreMex.ViewModels;

/// <summary>
/// 設定画面を閉じようとしたときの判断 (<see cref="SettingsWindowViewModel.ConfirmClose"/>)。
/// </summary>
public enum SettingsWindowCloseDecision
{
    /// <summary>閉じずに画面に留まる。</summary>
    Stay,

    /// <summary>そのまま閉じる。</summary>
    Close,

    /// <summary>再起動を受け入れたので、承認扱いで閉じる。</summary>
    CloseAsAccepted,
}
