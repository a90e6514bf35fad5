/*
 * Pairs a race course code and display name with a selection flag that starts as selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JvLinkWrapper.Enums;

namespace GalreMex.ViewModels.Wizard;

public partial class CourseSelection : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsSelected with change notification; Code and Name raise none when
    /// set.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;

    public RaceCourseCode Code { get; set; }
    public string Name { get; set; } = "";
}
