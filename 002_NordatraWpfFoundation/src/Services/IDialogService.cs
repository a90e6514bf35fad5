namespace Nordatra.WpfFoundation.Services;

/// <summary>
/// ユーザーへの確認・通知ダイアログの契約。ViewModel から WPF を直接触らずに使う。
/// </summary>
public interface IDialogService
{
    /// <summary>はい／いいえで確認する。「はい」のときだけ true。</summary>
    bool Confirm(string message, string title);

    /// <summary>エラーを知らせる。</summary>
    void ShowError(string message, string title);

    /// <summary>警告を知らせる。</summary>
    void ShowWarning(string message, string title);

    /// <summary>情報を知らせる。</summary>
    void ShowInfo(string message, string title);
}
