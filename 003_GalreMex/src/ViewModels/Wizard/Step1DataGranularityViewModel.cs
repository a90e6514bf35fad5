/*
 * Stores the wizard's data granularity choice as two radio-style flags and writes it into the
 * shared model config. This class only ever writes Horse to the config: the constructor sets it,
 * and choosing Race is reverted straight back to Horse.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard;

/// <summary>
/// Step 1: データ粒度選択 ViewModel
/// </summary>
public partial class Step1DataGranularityViewModel : ObservableObject
{
    /// <summary>
    /// モデル設定
    /// </summary>
    private readonly Services.ModelConfig.Models.ModelConfig _config;

    [ObservableProperty]
    private bool _isRaceSelected;

    [ObservableProperty]
    private bool _isHorseSelected = true;

    public Step1DataGranularityViewModel(Services.ModelConfig.Models.ModelConfig config)
    {
        _config = config;
        // The config's earlier value is overwritten, so Horse is the starting choice.
        _config.DataGranularity = DataGranularity.Horse;
        IsHorseSelected = true;
        IsRaceSelected = false;
    }

    /// <summary>
    /// 馬（Horse）単位が選択されたら設定に反映する
    /// </summary>
    partial void OnIsHorseSelectedChanged(bool value)
    {
        if (value)
        {
            _config.DataGranularity = DataGranularity.Horse;
            IsRaceSelected = false;
        }
    }

    /// <summary>
    /// レース（Race）単位が選択されたら馬（Horse）単位に戻す
    /// </summary>
    partial void OnIsRaceSelectedChanged(bool value)
    {
        if (value)
        {
            _config.DataGranularity = DataGranularity.Horse;
            // Clearing the flag re-enters this handler with false, which does nothing, so the
            // reset does not loop.
            IsRaceSelected = false;
            IsHorseSelected = true;
        }
    }
}
