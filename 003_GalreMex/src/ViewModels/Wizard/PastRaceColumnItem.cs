/*
 * Describes one past-race column for a selectable list. Its metadata is init-only, so only
 * IsSelected raises change notifications, and ScaleDisplayName maps the scale to a Japanese label,
 * with 不明 for unlisted values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// 過去走カラムのモデル
/// </summary>
public partial class PastRaceColumnItem : ObservableObject
{
    public string Key
    {
        get; init;
    } = string.Empty;
    public string DisplayName
    {
        get; init;
    } = string.Empty;
    public string Source
    {
        get; init;
    } = string.Empty;
    public string Description
    {
        get; init;
    } = string.Empty;
    public ScaleType Scale
    {
        get; init;
    }

    public string ScaleDisplayName => Scale switch
    {
        ScaleType.Nominal => "名義",
        ScaleType.Ordinal => "順序",
        ScaleType.Interval => "間隔",
        ScaleType.Ratio => "比例",
        _ => "不明"
    };

    /// <summary>
    /// Starts as true, so every past-race column begins selected until the user clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected = true;
}
