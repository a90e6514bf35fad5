/*
 * Lists the orders in which the model picker can sort its entries.
 */
namespace GalreMex.ViewModels.Shared;

/// <summary>
/// モデルピッカーの並び順
/// </summary>
public enum ModelPickerSortOrder
{
    CreatedAtDescending,
    MetricDescending,
    NameAscending,
    TrainerAscending
}
