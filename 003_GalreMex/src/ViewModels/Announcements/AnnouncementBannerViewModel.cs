/*
 * Wraps one Announcement for a banner view, exposing its text and turning dismiss, permanent-hide
 * and action-link clicks into calls to callbacks supplied by the owner. The dismiss and hide
 * callbacks receive this view model, so the owner can locate and remove the matching banner.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.Announcements;

namespace GalreMex.ViewModels.Announcements;

/// <summary>
/// アナウンスバナー1件の表示制御
/// </summary>
public sealed partial class AnnouncementBannerViewModel : ObservableObject
{
    private readonly Action<AnnouncementBannerViewModel> _dismiss;
    private readonly Action<AnnouncementBannerViewModel> _neverShow;
    private readonly Action<Uri> _openAction;

    public AnnouncementBannerViewModel(
        Announcement announcement,
        Action<AnnouncementBannerViewModel> dismiss,
        Action<AnnouncementBannerViewModel> neverShow,
        Action<Uri> openAction)
    {
        // All four arguments are required; a null one fails here at construction rather than
        // later, when the banner is clicked.
        Announcement = announcement ?? throw new ArgumentNullException(nameof(announcement));
        _dismiss = dismiss ?? throw new ArgumentNullException(nameof(dismiss));
        _neverShow = neverShow ?? throw new ArgumentNullException(nameof(neverShow));
        _openAction = openAction ?? throw new ArgumentNullException(nameof(openAction));
    }

    public Announcement Announcement { get; }

    public string Title => Announcement.Title;

    public string Message => Announcement.Message;

    public string? ActionLabel => Announcement.Action?.Label;

    /// <summary>
    /// Also serves as the CanExecute of the generated OpenActionCommand, so the action button is
    /// disabled when the announcement has no action.
    /// </summary>
    public bool HasAction => Announcement.Action is not null;

    /// <summary>
    /// アップデート（Update）かつ重要フラグOFFのみ「今後表示しない」を許可する
    /// </summary>
    public bool CanNeverShow => Announcement.Type == AnnouncementType.Update && !Announcement.Critical;

    public bool IsCritical => Announcement.Critical;

    [RelayCommand(CanExecute = nameof(HasAction))]
    private void OpenAction()
    {
        // The generated command's Execute can be invoked without consulting CanExecute, so the
        // null check is repeated before reading the URL.
        if (Announcement.Action is not null)
        {
            _openAction(Announcement.Action.Url);
        }
    }

    /// <summary>
    /// Dismiss has no CanExecute condition, so it works for critical announcements and every type,
    /// unlike NeverShow.
    /// </summary>
    [RelayCommand]
    private void Dismiss() => _dismiss(this);

    /// <summary>
    /// Only non-critical Update announcements can be hidden permanently; critical ones and other
    /// types can only be dismissed.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanNeverShow))]
    private void NeverShow() => _neverShow(this);
}
