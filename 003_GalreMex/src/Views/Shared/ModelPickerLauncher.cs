/*
 * Opens a model picker dialog through the window factory, parents it to the window hosting the
 * caller, and turns its outcome into a chosen model or null. The first Pick overload only packs
 * its arguments into a ModelPickerRequest for the second one. After the dialog, ResolveApplicable
 * maps the chosen entry back to the current list by exact name and warns when none matches.
 * Failures are logged and reported through ShowWarning, which logs its own failure instead of
 * throwing.
 */
using System.Windows;
using System.Windows.Media;
using GalreMex.Services;
using GalreMex.Services.Training.Models;
using GalreMex.ViewModels.Shared;
using Nordatra.WpfFoundation.Services;
using Serilog;

namespace GalreMex.Views.Shared;

/// <summary>
/// モデル選択ウィンドウの起動補助。予想モデル選択と分析モデル選択の両方から
/// 使う共通ヘルパー。起動失敗（DI 解決・Show の失敗）はログに残し、利用者へ警告として
/// 案内する。案内の表示自体が失敗した場合もログに残す。
/// </summary>
public static class ModelPickerLauncher
{
    /// <summary>
    /// 個別の引数からリクエストを組み立ててモデル選択ウィンドウを開き、選んだモデルを返す。
    /// </summary>
    public static SavedModelInfo? Pick(
        DependencyObject? owner,
        IWindowFactory windowFactory,
        string title,
        string description,
        IReadOnlyList<SavedModelInfo> models,
        SavedModelInfo? currentSelection,
        Func<IReadOnlyList<SavedModelInfo>>? reloadModels = null,
        Action? refreshHost = null,
        Func<SavedModelInfo, string>? selectionBlockReason = null)
    {
        // refreshHost stays outside the request because the launcher runs it after the dialog
        // closes, not the dialog itself.
        return Pick(
            owner,
            windowFactory,
            new ModelPickerRequest
            {
                Title = title,
                Description = description,
                Models = models,
                CurrentSelection = currentSelection,
                ReloadModels = reloadModels,
                SelectionBlockReason = selectionBlockReason
            },
            refreshHost);
    }

    /// <summary>
    /// リクエストでモデル選択ウィンドウを開き、選んだモデルを返す。選んでいない・
    /// 起動できなかった場合は null。一覧のリロードがあった場合はホスト側の更新
    /// （<paramref name="refreshHost"/>）を呼ぶ（キャンセルでもリロードがあれば呼ぶ）。
    /// SelectionBlockReason はリクエストに任せる（モデルを差し替えるホストだけ設定する）。
    /// </summary>
    public static SavedModelInfo? Pick(
        DependencyObject? owner,
        IWindowFactory windowFactory,
        ModelPickerRequest request,
        Action? refreshHost = null)
    {
        if (windowFactory == null) return null; // 防御的。DI では必ず解決される。
        try
        {
            var window = windowFactory.CreateModelPickerWindow(request);
            // The owner is settled before the startup location is chosen, because CenterOwner
            // needs Owner set; when TrySetOwner leaves Owner null, the dialog falls back to screen
            // centre.
            OwnerWindowResolver.TrySetOwner(window, ResolveOwnerWindow(owner, window));
            // 親がいない場合は画面中央に開く。
            window.WindowStartupLocation = window.Owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen;
            // ShowDialog returns bool?; false and null both count as not confirmed, which yields
            // null below.
            var confirmed = window.ShowDialog() == true;
            if (window.ModelsRefreshed) refreshHost?.Invoke();
            return confirmed ? window.SelectedModel : null;
        }
        catch (Exception ex)
        {
            // Exceptions from creating, parenting or showing the window, or from refreshHost, all
            // end here, so callers see a null result instead of a throw.
            Log.Error(ex, "モデル選択ウィンドウの表示中にエラーが発生しました");
            ShowWarning(
                owner,
                "モデル選択ウィンドウを開けませんでした。時間をおいて再度お試しください。");
            return null;
        }
    }

    /// <summary>
    /// モデル選択ウィンドウが返した選択を、現行の一覧から同名（大文字小文字を区別）の
    /// モデルで解決する。同名が見つからなければ null を返し、差し替えを止めた旨を
    /// 利用者へ案内する（別操作でモデルが削除されて同名がなくなることがあるため）。
    /// </summary>
    public static SavedModelInfo? ResolveApplicable(
        DependencyObject? owner,
        IReadOnlyList<SavedModelInfo> models,
        SavedModelInfo? chosen)
    {
        var applicable = FindSameName(models, chosen);
        // A null choice (a cancelled picker) returns null without a message; only a non-null
        // choice with no same-named model triggers the warning.
        if (chosen != null && applicable == null)
        {
            ShowWarning(
                owner,
                "選択したモデルは一覧に見つかりませんでした。ほかの操作で削除された可能性があります。「変更...」から選び直してください。");
        }
        return applicable;
    }

    private static void ShowWarning(DependencyObject? owner, string message)
    {
        try
        {
            // 呼出元の DependencyObject から Window を辿り、親にして表示する。
            var ownerWindow = ResolveOwnerWindow(owner);
            // When no window can be resolved, the message box is shown without an owner.
            if (ownerWindow != null)
            {
                DialogService.ShowMessage(ownerWindow, message, "モデル選択",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                DialogService.ShowMessage(message, "モデル選択",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "モデル選択の案内を表示できませんでした: {Message}", message);
        }
    }

    private static Window? ResolveOwnerWindow(DependencyObject? owner, Window? dialog = null)
    {
        // Only a Visual can be walked up to its window; any other object, or null, passes null on
        // to ResolvePreferring.
        var ownerWindow = owner is Visual visual ? Window.GetWindow(visual) : null;
        return OwnerWindowResolver.ResolvePreferring(ownerWindow, dialog);
    }

    /// <summary>
    /// <paramref name="chosen"/> と同名の現行モデルを返す（テスト容易性のため可視公開）。
    /// </summary>
    internal static SavedModelInfo? FindSameName(
        IReadOnlyList<SavedModelInfo> models,
        SavedModelInfo? chosen)
    {
        if (chosen == null) return null;
        foreach (var model in models)
        {
            // The comparison is ordinal, so "ModelA" and "modela" are different models; the first
            // match in list order wins.
            if (string.Equals(model.Name, chosen.Name, StringComparison.Ordinal))
                return model;
        }

        return null;
    }
}
