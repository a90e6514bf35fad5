using GalreMex.Services.ModelConfig.Models;

namespace GalreMex.ViewModels.Wizard.FilterGroups;

/// <summary>
/// フィルターグループの共通インターフェース
/// </summary>
public interface IFilterGroup
{
    /// <summary>
    /// フィルター変更時に発火
    /// </summary>
    event System.Action? FilterChanged;

    /// <summary>
    /// フィルター変更の反映とイベント発火を抑制するかどうか。
    /// </summary>
    bool SuppressEvents { get; set; }
}
