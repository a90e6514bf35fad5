/*
 * Backs a model picker dialog: the request's models are wrapped once into items that carry an
 * optional block reason, and every change to the search text, sort order or either filter toggle
 * rebuilds the visible Items list from that full list in memory. A selection survives a rebuild
 * only if the same item is still listed. Refresh reloads the full list and then reselects by name.
 * Confirm stores the chosen model in Result and raises CloseRequested with true, while Cancel
 * clears Result and raises it with false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalreMex.Services.Training.Models;

namespace GalreMex.ViewModels.Shared;

// モデル選択ダイアログの ViewModel。一覧の検索・フィルタ・並べ替えはインメモリで行う。
public partial class ModelPickerViewModel : ObservableObject
{
    /// <summary>
    /// Optional callback giving a reason per model; its result becomes the item's disabled reason,
    /// and null is passed through unchanged.
    /// </summary>
    private readonly Func<SavedModelInfo, string?>? _selectionBlockReason;
    private readonly Func<IReadOnlyList<SavedModelInfo>>? _reloadModels;
    /// <summary>
    /// Unfiltered source list that every rebuild reads from; Refresh replaces it as a whole, and
    /// the counts shown in the summary compare against it.
    /// </summary>
    private IReadOnlyList<ModelPickerItem> _allItems;

    /// <summary>
    /// Changing the selection re-raises the dependent computed properties and the confirm command's
    /// CanExecute, so the button state follows the selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(SelectionBlockReason))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private ModelPickerItem? _selectedItem;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private ModelPickerSortOrder _sortOrder;
    [ObservableProperty] private bool _showCompatibleOnly;
    [ObservableProperty] private bool _showWithoutHorseWeightOnly;

    public ModelPickerViewModel(ModelPickerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        Title = request.Title;
        Description = request.Description ?? string.Empty;
        _selectionBlockReason = request.SelectionBlockReason;
        _reloadModels = request.ReloadModels;
        // Must follow the assignment of _selectionBlockReason, because BuildItems reads that
        // field.
        _allItems = BuildItems(request.Models);
        ApplyFilter();

        // Looks first for the same instance as CurrentSelection, then falls back to an ordinal
        // name match; with no match, or no current selection, nothing is selected.
        SelectedItem = Items.FirstOrDefault(i => ReferenceEquals(i.Model, request.CurrentSelection))
            ?? Items.FirstOrDefault(i => request.CurrentSelection is not null &&
                string.Equals(i.Model.Name, request.CurrentSelection.Name, StringComparison.Ordinal));
    }

    public event EventHandler<bool>? CloseRequested;

    public string Title { get; }
    public string Description { get; }
    public ObservableCollection<ModelPickerItem> Items { get; } = [];
    public SavedModelInfo? Result { get; private set; }

    // ダイアログ内更新でモデル一覧が作り直されたか。呼び出し元はこれを見て、自身が保持するモデル一覧へ反映させる。
    public bool ModelsRefreshed { get; private set; }

    public bool CanRefresh => _reloadModels is not null;
    public bool CanConfirm => SelectedItem?.IsSelectable == true;
    public bool HasSelection => SelectedItem is not null;
    public string SelectionBlockReason => SelectedItem?.DisabledReason ?? string.Empty;
    public bool IsEmpty => Items.Count == 0;
    public bool HasNoModelsAtAll => _allItems.Count == 0;
    public bool IsFilteredToEmpty => IsEmpty && !HasNoModelsAtAll;

    /// <summary>
    /// For example, 3 visible out of 10 gives "3 件 / 全 10 件", and 10 out of 10 gives "10 件".
    /// </summary>
    public string CountSummary => _allItems.Count == Items.Count
        ? $"{Items.Count} 件"
        : $"{Items.Count} 件 / 全 {_allItems.Count} 件";

    private void ApplyFilter()
    {
        // An empty or whitespace-only search matches every item, because Matches accepts a
        // zero-length keyword.
        var keyword = SearchText?.Trim() ?? string.Empty;
        IEnumerable<ModelPickerItem> query = _allItems.Where(item =>
            (!ShowCompatibleOnly || item.Model.IsCatalogCompatible) &&
            (!ShowWithoutHorseWeightOnly || !item.Model.RequiresHorseWeight) &&
            Matches(item.Model, keyword));

        // The default arm covers the enum's default value and any unlisted one: newest CreatedAt
        // first, with ties ordered by name.
        var ordered = SortOrder switch
        {
            ModelPickerSortOrder.MetricDescending => query.OrderByDescending(i => i.Model.GetPrimaryMetric()).ThenBy(i => i.Model.Name, StringComparer.Ordinal),
            ModelPickerSortOrder.NameAscending => query.OrderBy(i => i.Model.Name, StringComparer.Ordinal),
            ModelPickerSortOrder.TrainerAscending => query.OrderBy(i => i.Model.TrainerDisplayName, StringComparer.Ordinal).ThenByDescending(i => i.Model.CreatedAt),
            _ => query.OrderByDescending(i => i.Model.CreatedAt).ThenBy(i => i.Model.Name, StringComparer.Ordinal)
        };

        // The selection is captured before Clear and kept only if the item is still listed;
        // otherwise it becomes null, so a hidden item cannot stay selected for confirmation.
        var selected = SelectedItem;
        Items.Clear();
        foreach (var item in ordered)
        {
            Items.Add(item);
        }
        SelectedItem = selected is not null && Items.Contains(selected) ? selected : null;
        // These are computed properties with no backing field, so they must be announced by hand
        // after every rebuild.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CountSummary));
        OnPropertyChanged(nameof(HasNoModelsAtAll));
        OnPropertyChanged(nameof(IsFilteredToEmpty));
    }

    private IReadOnlyList<ModelPickerItem> BuildItems(IReadOnlyList<SavedModelInfo> models)
        => models.Select(m => new ModelPickerItem(m, _selectionBlockReason?.Invoke(m))).ToList();

    // ダイアログを開いたままモデル一覧を読み直し、読み直したことを ModelsRefreshed で呼び出し元へ伝える。
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private void Refresh()
    {
        if (_reloadModels is null)
        {
            return;
        }
        // The name is kept because BuildItems creates new item instances, so ApplyFilter drops the
        // old selection; matching by name restores it if the model is still visible.
        var selectedName = SelectedItem?.Model.Name;
        _allItems = BuildItems(_reloadModels());
        // This stays true for the rest of the dialog's life, even if the reload returns the same
        // models.
        ModelsRefreshed = true;
        ApplyFilter();
        if (!string.IsNullOrEmpty(selectedName))
        {
            SelectedItem = Items.FirstOrDefault(i => string.Equals(i.Model.Name, selectedName, StringComparison.Ordinal));
        }
    }

    private static bool Matches(SavedModelInfo model, string keyword)
        => keyword.Length == 0 || Contains(model.Name, keyword) || Contains(model.TrainerDisplayName, keyword);

    /// <summary>
    /// A null value counts as no match instead of throwing.
    /// </summary>
    private static bool Contains(string value, string keyword)
        => value?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        var selected = SelectedItem;
        // Repeats the CanConfirm check because ConfirmItem and direct calls reach this method
        // without going through the command.
        if (selected is null || !selected.IsSelectable)
        {
            return;
        }
        Result = selected.Model;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        Result = null;
        CloseRequested?.Invoke(this, false);
    }

    /// <summary>
    /// Selects and confirms in one step; a null or unselectable item is ignored and leaves the
    /// current selection unchanged.
    /// </summary>
    public void ConfirmItem(ModelPickerItem item)
    {
        if (item is null || !item.IsSelectable)
        {
            return;
        }
        SelectedItem = item;
        Confirm();
    }

    /// <summary>
    /// Each filter input rebuilds the list as soon as it changes.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyFilter();
    partial void OnSortOrderChanged(ModelPickerSortOrder value) => ApplyFilter();
    partial void OnShowCompatibleOnlyChanged(bool value) => ApplyFilter();
    partial void OnShowWithoutHorseWeightOnlyChanged(bool value) => ApplyFilter();
}
