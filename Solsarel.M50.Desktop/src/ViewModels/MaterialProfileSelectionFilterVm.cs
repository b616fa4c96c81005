/*
 * Keeps a grid of material profiles narrowed by a description text, a favorites flag, the
 * dimensions entered in ProfileEditVm and the category chosen in CategorySelectionVm. Each change
 * to one of these inputs starts FilterMaterialProfileListCommand without awaiting it. The command
 * searches the service, filters dimensions locally, joins the results to category mappings when a
 * category is chosen, and refills the grid sorted by description. A version counter drops results
 * from searches that a newer one has overtaken. BindView subscribes to the category and
 * profile-edit events and UnbindView removes them, while the add, update and remove methods edit
 * the list in place under _filterLock.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Core.Extensions;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class MaterialProfileSelectionFilterVm :
    ViewModelBase,
    ISelectionViewModel<MaterialProfileEntityNode>
{
    private readonly IMaterialProfileService _materialProfileService;
    private readonly IProfileFactory _profileFactory;
    private readonly ILogger<MaterialProfileSelectionFilterVm>? _logger;
    /// <summary>
    /// Serializes every change to MaterialProfiles and every index lookup used to set the grid
    /// selection, so a clear-and-refill never interleaves with an add, update or remove.
    /// </summary>
    private readonly Lock _filterLock = new();

    [ObservableProperty]
    private MaterialProfileEntityNode? _selectedMaterialProfileNode;

    [ObservableProperty]
    private FlatTreeDataGridSource<MaterialProfileEntityNode> _materialProfileGridSource;

    [ObservableProperty]
    private bool _favoritesOnly;

    [ObservableProperty]
    private string _filterSummary = "Filter Empty";

    /// <summary>
    /// While true, the change handlers skip refiltering and the filter command's CanExecute is
    /// false; ClearAllFilters sets it around several resets so that only one search runs.
    /// </summary>
    private bool _blockCollectionUpdates;

    /// <summary>
    /// Incremented at the start of each filter run; a run that finds a different value after an
    /// await drops its results, so a slower, older search cannot overwrite a newer one.
    /// </summary>
    private int _filterVersion;

    public CategorySelectionVm CategorySelectionVm { get; set; }
    /// <summary>
    /// The collection the grid displays: replaced wholly on each filter run, edited in place by the
    /// add, update and remove methods.
    /// </summary>
    private RangeObservableCollection<MaterialProfileEntityNode> MaterialProfiles { get; } = new();

    public ProfileEditVm ProfileEditVm { get; set; }

    /// <summary>
    /// Null means no category is chosen; the filter then lists every search result under the first
    /// category.
    /// </summary>
    public CategoryNode? SelectedCategoryNode => CategorySelectionVm.SelectedCategoryNode;

    object ISelectionViewModel.Selection => Selection;

    public MaterialProfileEntityNode? Selection => SelectedMaterialProfileNode;

    public TitledTextBoxEntryVm DescriptionVm { get; }

    /// <summary>
    /// Unlike the category and profile-edit events, which wait for BindView, the grid's row
    /// selection is subscribed here for the object's lifetime.
    /// </summary>
    public MaterialProfileSelectionFilterVm(IMaterialProfileService materialProfileService,
        IFactory<CategorySelectionVm> materialCategorySelectionFactory, IProfileFactory profileFactory,
        ProfileEditVm profileEditVm, ILogger<MaterialProfileSelectionFilterVm>? logger = null)
    {
        _materialProfileService = materialProfileService;
        _profileFactory = profileFactory;
        _logger = logger;

        CategorySelectionVm = materialCategorySelectionFactory.Create();
        CategorySelectionVm.RootCategory = "Profile";
        DescriptionVm = new TitledTextBoxEntryVm()
        {
            Title = "Description",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.InputPanel
            },
            ChangedCallback = OnFilterChanged
        };
        ProfileEditVm = profileEditVm;
        ProfileEditVm.ShowIdParameters = true;
        ProfileEditVm.PreferHorizontalLayout = true;

        // The description column is sortable, and text search matches on FullDescription.
        MaterialProfileGridSource = new FlatTreeDataGridSource<MaterialProfileEntityNode>(MaterialProfiles)
        {
            Columns =
            {
                new TemplateColumn<MaterialProfileEntityNode>("Description", "NameCell",
                    width: new(1, GridUnitType.Star), options: new()
                    {
                        TextSearchValueSelector = x => x.MaterialProfile.FullDescription,
                        CanUserSortColumn = true
                    }),
            }
        };

        MaterialProfileGridSource.Columns.Add(new TemplateColumn<MaterialProfileEntityNode>("Favorite", "FavoriteCell",
            width: new(1, GridUnitType.Auto), options: new()));

        MaterialProfileGridSource.RowSelection.SelectionChanged += OnMaterialProfileGridSourceSelectionChanged;
    }

    /// <summary>
    /// Each subscription made here is removed in UnbindView, in reverse order.
    /// </summary>
    public override void BindView()
    {
        base.BindView();

        CategorySelectionVm.BindView();
        CategorySelectionVm.PropertyChanged += CategorySelectionVmOnPropertyChanged;
        ProfileEditVm.ProfileParametersChanged += OnProfileParametersChanged;
        ProfileEditVm.UnitsChanged += ProfileEditVmOnUnitsChanged;
    }

    public override void UnbindView()
    {
        ProfileEditVm.ProfileParametersChanged -= OnProfileParametersChanged;
        ProfileEditVm.UnitsChanged -= ProfileEditVmOnUnitsChanged;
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
        // Cleared under the lock so no locked add or update can interleave with it.
        using (_filterLock.EnterScope())
        {
            MaterialProfiles.Clear();
        }

        await CategorySelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// The list refilters only if setting the profile raises ProfileParametersChanged, which
    /// OnProfileParametersChanged handles.
    /// </summary>
    public void ApplyFilterFromEncodedProfile(string encoded)
    {
        ProfileEditVm.SetProfileFromEncodedString(encoded);
    }

    private void CategorySelectionVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of selected category matters; other property changes of the picker are
        // ignored.
        if (e.PropertyName != nameof(CategorySelectionVm.SelectedCategoryNode))
        {
            return;
        }

        // Not awaited; CategoryChanged catches and logs its own exceptions.
        CategoryChangedCommand.ExecuteAsync(null);
    }

    private void OnMaterialProfileGridSourceSelectionChanged(object? sender,
        TreeSelectionModelSelectionChangedEventArgs<MaterialProfileEntityNode> e)
    {
        // Mirrors the grid's selection into SelectedMaterialProfileNode, which Selection returns.
        SelectedMaterialProfileNode = GetGridRowSelection<MaterialProfileEntityNode>(MaterialProfileGridSource).SelectedItem;
    }

    [RelayCommand]
    private async Task CategoryChanged()
    {
        try
        {
            // Saved because the list is cleared and refilled; SetSelectedNode then reselects the
            // profile if it is still listed, otherwise it clears the selection.
            var savedMaterialProfileSelection = SelectedMaterialProfileNode?.MaterialProfile;

            // Called directly rather than through the command, so the CanExecute check on
            // _blockCollectionUpdates is bypassed.
            await FilterMaterialProfileListAsync();
            SetSelectedNode(savedMaterialProfileSelection);
            // Raised so that bindings to the forwarded SelectedCategoryNode update.
            OnPropertyChanged(nameof(SelectedCategoryNode));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to handle category change in material profile filter");
        }
    }

    private MaterialProfileEntityNode CreateMaterialProfileNode(
        MaterialProfileEntity materialProfile, CategoryNode parentCategoryNode, bool isFavorite)
    {
        return new MaterialProfileEntityNode()
        {
            Entity = materialProfile,
            ParentCategory = parentCategoryNode,
            Favorite = isFavorite
        };
    }

    private bool CanFilterProfileList()
    {
        return !_blockCollectionUpdates;
    }

    /// <summary>
    /// A dimension counts as a filter only when clearly positive: 0 (within FuzzyEquals tolerance)
    /// and -2 are treated as unset, 1.5 is active.
    /// </summary>
    private static bool FilterValueIsActive(double value)
    {
        return !value.FuzzyEquals(0) && value > 0;
    }

    /// <summary>
    /// Pairs each entity with the profile parsed from its EncodedProfile. When the editor's active
    /// profile is round or rectangular, only entries of that kind whose active dimensions match are
    /// kept; any other active profile, or none, passes the list through unchanged. The query is
    /// lazy and runs once, in the final ToList.
    /// </summary>
    private IList<FavoriteEntity<MaterialProfileEntity>> ApplyProfileFilter(
        IList<FavoriteEntity<MaterialProfileEntity>> materialProfiles)
    {
        var padded = materialProfiles.Select(mp => new
        {
            entity = mp,
            profile = _profileFactory.Create(mp.Entity.EncodedProfile)
        });

        if (ProfileEditVm.ActiveProfile is RoundProfile vmRoundProfile)
        {
            padded = padded.Where(x =>
            {
                if (x.profile == null)
                    return false;

                // A base tolerance of 0.002, scaled by 25.4 (millimetres per inch) to 0.0508 when
                // the entity's unit is exactly "MM"; the comparison is case-sensitive, so "mm"
                // keeps 0.002.
                var epsilon = 0.002;
                if (string.Equals(x.profile.ProfileLengthUnitAbbreviation, "MM"))
                    epsilon *= 25.4;

                // Once a round filter is active, unparseable and non-round entries are dropped
                // even if no dimension is filled in.
                if (x.profile is not RoundProfile entityRoundProfile)
                    return false;

                if (FilterValueIsActive(vmRoundProfile.OutsideDiameter))
                {
                    if (!DieSetHelpers.RoundAndCompare(entityRoundProfile.ProfileLengthUnitAbbreviation,
                            entityRoundProfile.OutsideDiameter, vmRoundProfile.OutsideDiameter, epsilon))
                        return false;
                }

                if (FilterValueIsActive(vmRoundProfile.WallThickness))
                {
                    if (!DieSetHelpers.RoundAndCompare(entityRoundProfile.ProfileLengthUnitAbbreviation,
                            entityRoundProfile.WallThickness, vmRoundProfile.WallThickness, epsilon))
                        return false;
                }

                return true;
            });
        }
        else if (ProfileEditVm.ActiveProfile is RectangularProfile vmRectProfile)
        {
            padded = padded.Where(x => {
                if (x.profile == null)
                    return false;

                // Entries must share the editor's ProfileTypeCode before any dimension is
                // compared.
                if (x.profile.ProfileTypeCode != vmRectProfile.ProfileTypeCode)
                    return false;

                var epsilon = 0.002;
                if (string.Equals(x.profile.ProfileLengthUnitAbbreviation, "MM"))
                    epsilon *= 25.4;

                if (x.profile is not RectangularProfile entityRectProfile)
                    return false;

                if (FilterValueIsActive(vmRectProfile.Width))
                {
                    if (!DieSetHelpers.RoundAndCompare(entityRectProfile.ProfileLengthUnitAbbreviation,
                            entityRectProfile.Width, vmRectProfile.Width, epsilon))
                        return false;
                }

                if (FilterValueIsActive(vmRectProfile.Height))
                {
                    if (!DieSetHelpers.RoundAndCompare(entityRectProfile.ProfileLengthUnitAbbreviation,
                            entityRectProfile.Height, vmRectProfile.Height, epsilon))
                        return false;
                }

                if (FilterValueIsActive(vmRectProfile.WallThickness))
                {
                    if (!DieSetHelpers.RoundAndCompare(entityRectProfile.ProfileLengthUnitAbbreviation,
                            entityRectProfile.WallThickness, vmRectProfile.WallThickness, epsilon))
                        return false;
                }

                return true;
            });
        }

        // Drops the parsed profiles and keeps only the entities.
        return padded.Select(x => x.entity).ToList();
    }

    [RelayCommand(CanExecute = nameof(CanFilterProfileList))]
    private async Task FilterMaterialProfileListAsync()
    {
        var selectedMaterialProfileSaved = SelectedMaterialProfileNode?.MaterialProfile;
        var version = Interlocked.Increment(ref _filterVersion);
        // A blank or whitespace-only description becomes null, so the search is not filtered by
        // name.
        var materialName = !string.IsNullOrWhiteSpace(DescriptionVm.Value) ? DescriptionVm.Value : null;
        var filteredMaterialProfiles =
            await _materialProfileService.SearchMaterialProfilesAsync(materialName, null, FavoritesOnly);
        // Discards this result if a newer run began during the search.
        if (version != Volatile.Read(ref _filterVersion))
            return;
        
        filteredMaterialProfiles = ApplyProfileFilter(filteredMaterialProfiles);

        var category = SelectedCategoryNode;

        // Each node is parented to the first category, so an empty Categories list makes First()
        // throw.
        if (category == null)
        {
            ClearAndAddMaterialProfiles(
                filteredMaterialProfiles
                    .Select(m => CreateMaterialProfileNode(m.Entity, CategorySelectionVm.Categories.First(), m.IsFavorite))
                    .OrderBy(x => x.MaterialProfile.FullDescription));
            return;
        }
        else
        {
            // Two more awaits follow, so the version is checked again before the list is touched.
            var materialProfileCategoryMaps = await _materialProfileService.GetAllMaterialProfileCategoriesAsync();
            var subCategories = await CategorySelectionVm.GetSubCategoriesAsync(category);
            if (version != Volatile.Read(ref _filterVersion))
                return;

            // An inner join. A profile matches once per matching category mapping, so a profile
            // mapped to several sub-categories matches more than once; repeats are dropped.
            // Profiles with no mapping are left out.
            var materialProfileNodes = from m in filteredMaterialProfiles
                join mc in materialProfileCategoryMaps on m.Entity.Guid equals mc.MaterialProfileGuid
                join c in subCategories on mc.CategoryGuid equals c.Guid
                select CreateMaterialProfileNode(m.Entity, category, m.IsFavorite);

            // DistinctBy keeps the first node per Guid before sorting; a profile mapped to
            // sub-categories X and Y yields two joined nodes, and one is kept.
            ClearAndAddMaterialProfiles(materialProfileNodes.DistinctBy(x => x.MaterialProfile.Guid).OrderBy(x => x.MaterialProfile.FullDescription));

            if (selectedMaterialProfileSaved != null)
            {
                SetSelectedNode(selectedMaterialProfileSaved);
            }
        }

        FilterSummary = GetFilterSummary();
    }

    /// <summary>
    /// Returns "Filter Empty" whenever no profile is active, even if a description is typed.
    /// Otherwise it joins the description, the shape, the units and the dimension text; with
    /// description "steel" and units "MM" the result starts "Filtering steel, ", followed by the
    /// shape, "MM" and the dimensions.
    /// </summary>
    private string GetFilterSummary()
    {
        if (ProfileEditVm.ActiveProfile == null)
            return "Filter Empty";

        List<string> filterStrings = [];

        if (!string.IsNullOrEmpty(DescriptionVm.Value))
            filterStrings.Add(DescriptionVm.Value ?? "");

        if (ProfileEditVm.ActiveProfile != null)
        {
            filterStrings.Add(ProfileEditVm.SelectedShape ?? "");

            if (ProfileEditVm.SelectedUnits != null)
                filterStrings.Add(ProfileEditVm.SelectedUnits ?? "");

            filterStrings.Add(ProfileEditVm.ActiveProfile.GetFullDimensionDescription() ?? "");
        }

        return "Filtering " + string.Join(", ", filterStrings);
    }

    /// <summary>
    /// Runs under the lock so other locked methods see either the old list or the new one, never a
    /// half-filled list.
    /// </summary>
    private void ClearAndAddMaterialProfiles(IEnumerable<MaterialProfileEntityNode> materialProfiles)
    {
        using (_filterLock.EnterScope())
        {
            MaterialProfiles.Clear();
            MaterialProfiles.AddRange(materialProfiles);
        }
    }

    /// <summary>
    /// A null profile, or one not found by Guid, clears both the grid selection and
    /// SelectedMaterialProfileNode. Otherwise the row at the profile's index in MaterialProfiles is
    /// selected, and the grid's SelectionChanged handler updates SelectedMaterialProfileNode. Any
    /// failure while setting the index is logged at debug level and swallowed.
    /// </summary>
    private void SetSelectedNode(MaterialProfileEntity? materialProfile)
    {
        using (_filterLock.EnterScope())
        {
            if (materialProfile is null)
            {
                ClearGridSelection();
                return;
            }

            var gridIndex = MaterialProfiles.FindIndex(x => x.MaterialProfile.Guid == materialProfile.Guid);
            if (gridIndex < 0)
            {
                ClearGridSelection();
                return;
            }

            var indexPath = new IndexPath(gridIndex);

            try
            {
                var selection = GetGridRowSelection<MaterialProfileEntityNode>(MaterialProfileGridSource);
                selection.SelectedIndex = indexPath;
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Failed to set grid selection for material profile");
            }
        }
    }

    /// <summary>
    /// Matches by Guid, so a different instance of the same entity is found; returns null when
    /// absent.
    /// </summary>
    private MaterialProfileEntityNode? FindMaterialProfileNode(
        IList<MaterialProfileEntityNode> materialProfileNodes, MaterialProfileEntity materialProfile)
    {
        return materialProfileNodes.FirstOrDefault(m => m.MaterialProfile.Guid == materialProfile.Guid);
    }

    /// <summary>
    /// Clears the property as well as the grid.
    /// </summary>
    private void ClearGridSelection()
    {
        var gridSelection = GetGridRowSelection<MaterialProfileEntityNode>(MaterialProfileGridSource);
        gridSelection.Clear();
        SelectedMaterialProfileNode = null;
    }

    public async Task PopulateCategoryListAsync()
    {
        await CategorySelectionVm.PopulateCategoryListAsync();
    }

    /// <summary>
    /// Switches the category picker first, and adds nothing if no category node is selected
    /// afterwards; that switch can start a refresh through CategorySelectionVmOnPropertyChanged.
    /// </summary>
    public void AddAndSelectMaterialProfile(MaterialProfileEntity materialProfile, Category parentCategory,
        bool isFavorite)
    {
        CategorySelectionVm.SelectCategory(parentCategory);

        var category = SelectedCategoryNode;
        if (category == null)
            return;

        var materialProfileNode = CreateMaterialProfileNode(materialProfile, category, isFavorite);

        // The node is appended at the end, so the list is no longer sorted by description until
        // the next refresh; the refresh may have listed it already.
        using (_filterLock.EnterScope())
        {
            if (FindMaterialProfileNode(MaterialProfiles, materialProfile) is null)
                MaterialProfiles.Add(materialProfileNode);
        }

        SetSelectedNode(materialProfile);
    }

    /// <summary>
    /// Only a node already in the list is updated, in place; an absent profile is ignored, not
    /// added.
    /// </summary>
    public void UpdateAndSelectMaterialProfile(MaterialProfileEntity materialProfile, Category parentCategory,
        bool isFavorite)
    {
        CategorySelectionVm.SelectCategory(parentCategory);

        var category = SelectedCategoryNode;
        if (category == null)
            return;

        using (_filterLock.EnterScope())
        {
            var materialProfileNode = FindMaterialProfileNode(MaterialProfiles, materialProfile);
            if (materialProfileNode == null)
                return;

            materialProfileNode.MaterialProfile = materialProfile;
            materialProfileNode.ParentCategory = category;
            materialProfileNode.Favorite = isFavorite;
        }

        SetSelectedNode(materialProfile);
    }

    /// <summary>
    /// Matched by Guid; an absent profile is a no-op, and the selection is left as it is.
    /// </summary>
    public void RemoveMaterialProfile(MaterialProfileEntity materialProfile)
    {
        using (_filterLock.EnterScope())
        {
            var materialProfileNode = FindMaterialProfileNode(MaterialProfiles, materialProfile);
            if (materialProfileNode != null)
            {
                MaterialProfiles.Remove(materialProfileNode);
            }
        }
    }

    /// <summary>
    /// Resets the description, shape and units with handlers blocked, then runs a single refresh
    /// without awaiting it; FavoritesOnly and the category are not reset.
    /// </summary>
    public void ClearAllFilters()
    {
        _blockCollectionUpdates = true;
        DescriptionVm.Value = string.Empty;
        ProfileEditVm.SelectedShape = string.Empty;
        ProfileEditVm.SelectedUnits = string.Empty;
        _blockCollectionUpdates = false;
        FilterMaterialProfileListCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Each editor, units, description or favorites change starts a new run without awaiting it;
    /// _filterVersion makes earlier runs drop their results.
    /// </summary>
    private void OnProfileParametersChanged(object? sender, IProfile e)
    {
        if (_blockCollectionUpdates)
            return;

        FilterMaterialProfileListCommand.ExecuteAsync(null);
    }

    private void ProfileEditVmOnUnitsChanged(object? sender, string e)
    {
        if (_blockCollectionUpdates)
            return;

        FilterMaterialProfileListCommand.ExecuteAsync(null);
    }

    private void OnFilterChanged(string? obj)
    {
        if (_blockCollectionUpdates)
            return;

        FilterMaterialProfileListCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Hook generated by [ObservableProperty] for _favoritesOnly, called after the value changes.
    /// </summary>
    partial void OnFavoritesOnlyChanged(bool value)
    {
        if (_blockCollectionUpdates)
            return;

        FilterMaterialProfileListCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Throws InvalidOperationException when the grid's selection is not a row selection model,
    /// which also affects the selection handler and SetSelectedNode.
    /// </summary>
    private ITreeDataGridRowSelectionModel<T> GetGridRowSelection<T>(ITreeDataGridSource source)
    {
        return source.Selection as ITreeDataGridRowSelectionModel<T>
               ?? throw new InvalidOperationException("Expected a row selection model.");
    }
}
