/*
 * Keeps a grid list of materials filtered by name text, a favorites-only flag and the category
 * chosen in a child category view model, and keeps the grid's selected row in step with that list.
 * A change to any of these inputs reruns FilterMaterialListAsync, which queries the material
 * service and rebuilds the list sorted by name. A version counter lets only the newest run write
 * its results, and a lock is held around each change to the list or the grid selection. After each
 * rebuild the previous selection is matched again by Guid, and the Add, Update and Remove methods
 * edit the list in place.
 */
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Tech;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MaterialSelectionFilterVm : ViewModelBase, ISelectionViewModel<MaterialNode>
{
    private readonly IMaterialService _materialService;
    private readonly ILogger<MaterialSelectionFilterVm>? _logger;
    /// <summary>
    /// Held around every change to Materials and to the grid row selection, so a rebuild, an
    /// in-place edit and a reselect never interleave.
    /// </summary>
    private readonly Lock _filterLock = new();
    /// <summary>
    /// Raised once per filter run; a run whose number is no longer current drops its results. For
    /// example, run A takes 1 and run B takes 2; when A's search returns, the counter reads 2, so A
    /// exits and B's list is the one shown.
    /// </summary>
    private int _filterVersion;

    public CategorySelectionVm CategorySelectionVm { get; set; }
    /// <summary>
    /// Reads through to the child view model, so CategoryChanged raises its change notification by
    /// hand after each refilter.
    /// </summary>
    public CategoryNode? SelectedCategoryNode => CategorySelectionVm.SelectedCategoryNode;

    /// <summary>
    /// Exposes the typed Selection through the non-generic interface as an object.
    /// </summary>
    object? ISelectionViewModel.Selection => Selection;
    public MaterialNode? Selection => SelectedMaterialNode;

    [ObservableProperty] private MaterialNode? _selectedMaterialNode;
    [ObservableProperty] private FlatTreeDataGridSource<MaterialNode> _materialGridSource;
    [ObservableProperty] private bool _favoritesOnly;

    public TitledTextBoxEntryVm NameVm { get; }
    /// <summary>
    /// The grid source wraps this collection, so clearing or adding to it changes the rows shown.
    /// </summary>
    private RangeObservableCollection<MaterialNode> Materials { get; } = [];

    public MaterialSelectionFilterVm(IMaterialService materialService,
        IFactory<CategorySelectionVm> materialCategorySelectionFactory,
        ILogger<MaterialSelectionFilterVm>? logger = null)
    {
        _materialService = materialService;
        _logger = logger;
        CategorySelectionVm = materialCategorySelectionFactory.Create();
        CategorySelectionVm.RootCategory = "Material";

        // The text box's change callback reruns the filter on every edit of the name text.
        NameVm = new TitledTextBoxEntryVm
        {
            Title = "Name",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Normal },
            CenterContent = false,
            ChangedCallback = OnFilterChanged
        };

        MaterialGridSource = new FlatTreeDataGridSource<MaterialNode>(Materials)
        {
            Columns =
            {
                new TemplateColumn<MaterialNode>("Name", "NameCell", width: new GridLength(1, GridUnitType.Star),
                    options: new TemplateColumnOptions<MaterialNode>
                    {
                        CanUserSortColumn = true,
                        TextSearchValueSelector = x => x.Material.Name
                    }),
            new TemplateColumn<MaterialNode>("Favorite", "FavoriteCell", width: new GridLength(1, GridUnitType.Auto),
                options: new TemplateColumnOptions<MaterialNode>())
            }
        };
        // Grid selection changes are mirrored into SelectedMaterialNode; this handler stays
        // attached for the object's lifetime, unlike the category handler, which follows BindView
        // and UnbindView.
        MaterialGridSource.RowSelection!.SelectionChanged += OnMaterialGridSourceSelectionChanged;
    }

    public override void BindView()
    {
        base.BindView();
        CategorySelectionVm.BindView();
        // Subscribed after the child is bound, and UnbindView removes it before unbinding the
        // child, in reverse order.
        CategorySelectionVm.PropertyChanged += CategorySelectionVmOnPropertyChanged;
    }

    public override void UnbindView()
    {
        CategorySelectionVm.PropertyChanged -= CategorySelectionVmOnPropertyChanged;
        CategorySelectionVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await CategorySelectionVm.OnActivatedAsync();
        await CategorySelectionVm.PopulateCategoryListAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Emptied under the lock so no rebuild or in-place edit runs in the middle of the clear.
        using (_filterLock.EnterScope())
        {
            Materials.Clear();
        }

        await CategorySelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void CategorySelectionVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CategorySelectionVm.SelectedCategoryNode))
        {
            return;
        }

        // The returned task is discarded; CategoryChanged logs its own failures, so nothing
        // escapes from this handler.
        _ = CategoryChangedCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task CategoryChanged()
    {
        try
        {
            // Kept as the Material rather than the node, because the rebuild creates new nodes and
            // the match is made again by Guid.
            var savedMaterialSelection = SelectedMaterialNode?.Material;
            await FilterMaterialListAsync();
            SetSelectedNode(savedMaterialSelection);

            // Notify bindings that depend on SelectedCategoryNode to re-evaluate.
            OnPropertyChanged(nameof(SelectedCategoryNode));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to handle category change in material filter");
        }
    }

    private MaterialNode CreateMaterialNode(Material material, CategoryNode parentCategoryNode, bool isFavorite) =>
        new()
        {
            Entity = material,
            ParentCategory = parentCategoryNode,
            Favorite = isFavorite
        };

    [RelayCommand]
    private async Task FilterMaterialListAsync()
    {
        var selectedMaterialSaved = SelectedMaterialNode?.Material;
        // Blank or whitespace-only text is passed to the search as null, not as the text itself.
        var searchName = string.IsNullOrWhiteSpace(NameVm.Value)
            ? (string?)null
            : NameVm.Value;

        var filterVersion = Interlocked.Increment(ref _filterVersion);
        // Searches with the name text and the favorites flag; the category narrowing is done
        // afterwards in memory.
        var filteredMaterials = await _materialService.SearchMaterialsAsync(searchName, FavoritesOnly);
        if (filterVersion != Volatile.Read(ref _filterVersion))
        {
            return;
        }

        if (SelectedCategoryNode is null)
        {
            // With no category selected, every search hit is listed and given the first category
            // node as its parent, which relies on Categories holding at least one entry since
            // First throws on an empty sequence.
            ClearAndAddMaterials(filteredMaterials
                .Select(m => CreateMaterialNode(m.Entity,
                    CategorySelectionVm.Categories.First(), m.IsFavorite))
                .OrderBy(x => x.Material.Name));
            return;
        }

        // These two awaits give a newer run time to start, so the version is checked a second time
        // before the list is written.
        var materialCategoryMaps = await _materialService.GetAllMaterialCategoriesAsync();
        var selectedSubCategories = await CategorySelectionVm.GetSubCategoriesAsync(SelectedCategoryNode);
        if (filterVersion != Volatile.Read(ref _filterVersion))
        {
            return;
        }

        // A material linked to several of the selected sub-categories matches once per link; repeats
        // are dropped so it appears once in the grid.
        var results = filteredMaterials
            .Join(materialCategoryMaps,
                m => m.Entity.Guid,
                fc => fc.MaterialGuid,
                (m, mc) => new { m, mc })
            .Join(selectedSubCategories,
                t => t.mc.CategoryGuid,
                c => c.Guid,
                (t, _) => CreateMaterialNode(t.m.Entity, SelectedCategoryNode, t.m.IsFavorite))
            .DistinctBy(x => x.Material.Guid)
            .OrderBy(x => x.Material.Name);

        ClearAndAddMaterials(results);

        // With no earlier selection there is nothing to restore, and the grid keeps whatever
        // selection it has after the rebuild.
        if (selectedMaterialSaved is null)
        {
            return;
        }

        SetSelectedNode(selectedMaterialSaved);
    }

    private void ClearAndAddMaterials(IEnumerable<MaterialNode> materials)
    {
        // Clear and AddRange happen under one lock so no other edit can land between them and be
        // lost.
        using (_filterLock.EnterScope())
        {
            Materials.Clear();
            Materials.AddRange(materials);
        }
    }

    private void SetSelectedNode(Material? material)
    {
        using (_filterLock.EnterScope())
        {
            if (material is null)
            {
                ClearGridSelection();
                return;
            }

            // Matched by Guid because the Material passed in may be a different instance from the
            // one held by the node.
            var materialIndex = Materials.FindIndex(x => x.Material.Guid == material.Guid);
            if (materialIndex < 0)
            {
                // The material is no longer listed, for example because the new name text filters
                // it out, so the selection is cleared rather than left on another row.
                ClearGridSelection();
                return;
            }

            var selectedIndex = new IndexPath(materialIndex);
            try
            {
                // Setting the index raises SelectionChanged, whose handler updates
                // SelectedMaterialNode.
                GetGridRowSelection<MaterialNode>(MaterialGridSource).SelectedIndex = selectedIndex;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to set grid selection for material");
                // Suppress selection errors if the model items moved or disappeared concurrently.
            }
        }
    }

    private MaterialNode? FindMaterialNode(IList<MaterialNode> materialNodes, Material material) =>
        materialNodes.FirstOrDefault(m => m.Material.Guid == material.Guid);

    private void ClearGridSelection()
    {
        GetGridRowSelection<MaterialNode>(MaterialGridSource).Clear();
        // Also cleared directly here, so SelectedMaterialNode is null once this returns.
        SelectedMaterialNode = null;
    }

    public async Task PopulateCategoryListAsync() => await CategorySelectionVm.PopulateCategoryListAsync();
    
    public void AddAndSelectMaterial(Material material, Category parentCategory, bool isFavorite)
    {
        // Selecting the category can start a refilter through the category property handler, and
        // that refilter runs on without being awaited here.
        CategorySelectionVm.SelectCategory(parentCategory);
        if (SelectedCategoryNode is null)
        {
            // If the category could not be selected, the material is neither added nor selected.
            return;
        }

        var materialNode = CreateMaterialNode(material, SelectedCategoryNode, isFavorite);
        using (_filterLock.EnterScope())
        {
            // Appended at the end, outside the name order the filter produces, unless the refilter
            // that SelectCategory started has listed it already.
            if (FindMaterialNode(Materials, material) is null)
                Materials.Add(materialNode);
        }
        SetSelectedNode(material);
    }
    
    public void UpdateAndSelectMaterial(Material material, Category parentCategory, bool isFavorite)
    {
        CategorySelectionVm.SelectCategory(parentCategory);
        if (SelectedCategoryNode is null)
        {
            return;
        }

        using (_filterLock.EnterScope())
        {
            // Edited in place, so the grid keeps its row position; a material that is not in the
            // current list is left untouched and nothing is selected.
            var materialNode = FindMaterialNode(Materials, material);
            if (materialNode is null)
            {
                return;
            }

            materialNode.Material = material;
            materialNode.ParentCategory = SelectedCategoryNode;
            materialNode.Favorite = isFavorite;
        }

        SetSelectedNode(material);
    }
    
    public void RemoveMaterial(Material material)
    {
        using (_filterLock.EnterScope())
        {
            // Removal does not touch the selection; a material that is not listed is ignored.
            var materialNode = FindMaterialNode(Materials, material);
            if (materialNode is not null)
            {
                Materials.Remove(materialNode);
            }
        }
    }
    
    /// <summary>
    /// The changed text itself is unused; the filter reads NameVm.Value, and the task is discarded.
    /// </summary>
    private void OnFilterChanged(string obj) => FilterMaterialListCommand.ExecuteAsync(null);

    /// <summary>
    /// Throws when the grid source's selection is not a row selection model of the given item type.
    /// </summary>
    private ITreeDataGridRowSelectionModel<T> GetGridRowSelection<T>(ITreeDataGridSource source) => 
        source.Selection as ITreeDataGridRowSelectionModel<T>
        ?? throw new InvalidOperationException("Expected a row selection model.");

    private void OnMaterialGridSourceSelectionChanged(object? sender, TreeSelectionModelSelectionChangedEventArgs<MaterialNode> e) => 
        SelectedMaterialNode = GetGridRowSelection<MaterialNode>(MaterialGridSource).SelectedItem;

    /// <summary>
    /// Generated hook for the favorites property; each toggle reruns the filter without awaiting
    /// it.
    /// </summary>
    partial void OnFavoritesOnlyChanged(bool value) => FilterMaterialListCommand.ExecuteAsync(null);
}
