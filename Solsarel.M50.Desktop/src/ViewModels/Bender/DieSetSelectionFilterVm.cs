/*
 * Keeps a sorted, filtered list of die sets for a grid, rebuilt by FilterDieSetListAsync whenever
 * the part number, favourites switch, profile parameters or units change. The service search takes
 * the part number and favourites; the profile filter from ProfileEditVm is applied afterwards as a
 * pattern over each encoded profile. A version counter drops searches overtaken by a later one,
 * and a lock guards each change to DieSets, which the grid source reads. SelectedDieSet follows
 * the grid's selection events and is also set by SetSelectedNode, which reselects a die set by
 * Guid after the list changes. Profile events reach the list only between BindView and UnbindView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Domain.Bender;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.Bender;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

/// <summary>
/// Die set list with a part number filter, a profile filter and a favourites switch. Modelled on
/// MaterialProfileSelectionFilterVm, without categories.
/// </summary>
public partial class DieSetSelectionFilterVm : ViewModelBase, ISelectionViewModel<DieSetEntityNode>
{
    private readonly IDieSetService _dieSetService;
    /// <summary>
    /// Optional; when null, failures to set the grid selection are not logged.
    /// </summary>
    private readonly ILogger<DieSetSelectionFilterVm>? _logger;
    private readonly Lock _filterLock = new();
    /// <summary>
    /// Set only inside ClearAllFilters, so resetting several inputs in a row does not start a
    /// search for each of them.
    /// </summary>
    private bool _blockCollectionUpdates;
    /// <summary>
    /// Raised by one at the start of each search; a search whose number is no longer current
    /// discards its result.
    /// </summary>
    private int _filterVersion;

    [ObservableProperty] private DieSetEntityNode? _selectedDieSet;

    [ObservableProperty] private FlatTreeDataGridSource<DieSetEntityNode> _dieSetGridSource;

    [ObservableProperty] private bool _favoriteOnly;

    [ObservableProperty] private bool _showInventoryColumn;

    [ObservableProperty] private string _filterSummary = "Filter Empty";

    /// <summary>
    /// Handed to the grid source as its items; every change to it is made under _filterLock.
    /// </summary>
    private RangeObservableCollection<DieSetEntityNode> DieSets { get; } = new();

    public ProfileEditVm ProfileEditVm { get; }

    public TitledTextBoxEntryVm PartNumberVm { get; }

    object? ISelectionViewModel.Selection => Selection;

    public DieSetEntityNode? Selection => SelectedDieSet;

    /// <summary>
    /// Held apart from the grid columns so OnShowInventoryColumnChanged can insert it at the front
    /// and remove it again.
    /// </summary>
    private readonly TextColumn<DieSetEntityNode, string> _partNumberColumn =
        new("Part Number", x => x.DieSet.PartNumber, width: new GridLength(1, GridUnitType.Auto));

    public DieSetSelectionFilterVm(IDieSetService dieSetService, ProfileEditVm profileEditVm,
        ILogger<DieSetSelectionFilterVm>? logger = null)
    {
        _dieSetService = dieSetService;
        _logger = logger;

        ProfileEditVm = profileEditVm;
        ProfileEditVm.PreferHorizontalLayout = true;

        // ChangedCallback sends each edit of the part number to OnFilterChanged, which starts a
        // new search.
        PartNumberVm = new TitledTextBoxEntryVm
        {
            Title = "Part Number",
            VirtualKeyboardTag = new()
            {
                KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.AlphaNumeric
            },
            ChangedCallback = OnFilterChanged
        };

        // The grid shows the description in a star-sized column and the favourite flag through the
        // "FavoriteCell" template.
        DieSetGridSource = new FlatTreeDataGridSource<DieSetEntityNode>(DieSets)
        {
            Columns =
            {
                new TextColumn<DieSetEntityNode, string>("Description", x => x.DieSet.FullDescription,
                    width: new GridLength(1, GridUnitType.Star)),
                new TemplateColumn<DieSetEntityNode>("Favorite", "FavoriteCell",
                    width: new GridLength(1, GridUnitType.Auto), options: new TemplateColumnOptions<DieSetEntityNode>())
            }
        };

        DieSetGridSource.RowSelection!.SelectionChanged += OnDieSetGridSourceSelectionChanged;
    }

    public override void BindView()
    {
        base.BindView();
        ProfileEditVm.BindView();
        ProfileEditVm.ProfileParametersChanged += OnProfileParametersChanged;
        ProfileEditVm.UnitsChanged += OnUnitsChanged;
    }

    public override void UnbindView()
    {
        ProfileEditVm.ProfileParametersChanged -= OnProfileParametersChanged;
        ProfileEditVm.UnitsChanged -= OnUnitsChanged;
        ProfileEditVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // The profile editor is activated before the first search, so its filter is in place when
        // the list is built.
        await ProfileEditVm.OnActivatedAsync();
        await FilterDieSetListAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        // Emptied on deactivation; the next activation rebuilds it by searching again.
        using (_filterLock.EnterScope())
        {
            DieSets.Clear();
        }

        await ProfileEditVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    public void ApplyFilterFromEncodedProfile(string? encoded)
    {
        // The list is not searched here; a profile set before activation is used by the search
        // that OnActivatedAsync runs.
        ProfileEditVm.SetProfileFromEncodedString(encoded!);
    }

    private bool CanFilterDieSetList() => !_blockCollectionUpdates;

    [RelayCommand(CanExecute = nameof(CanFilterDieSetList))]
    private async Task FilterDieSetListAsync()
    {
        // Kept so the same die set can be reselected by Guid once the list has been rebuilt.
        var selectedSaved = SelectedDieSet?.DieSet;
        // A part number of only whitespace counts as no filter.
        var partNumber = !string.IsNullOrWhiteSpace(PartNumberVm.Value) ? PartNumberVm.Value : null;
        // Example: search A takes version 1 and search B version 2 before A's service call
        // returns; A then reads 2, not 1, and returns without touching the list.
        var filterVersion = Interlocked.Increment(ref _filterVersion);
        var dieSets = await _dieSetService.SearchDieSetsAsync(partNumber, null, null, null, FavoriteOnly);
        if (filterVersion != Volatile.Read(ref _filterVersion))
        {
            return;
        }

        // The profile editor gives a SQL LIKE pattern ('%' any run, '_' one character); it is
        // matched here against each die set's encoded profile.
        var profileFilter = ProfileEditVm.GetProfileFilter();
        if (!string.IsNullOrEmpty(profileFilter))
        {
            // Regex.Escape leaves '%' and '_' alone, so they can be replaced afterwards: "R%_2"
            // becomes "^R.*.2$", matched case-insensitively against the whole string.
            var regex = new Regex("^" + Regex.Escape(profileFilter).Replace("%", ".*").Replace("_", ".") + "$",
                RegexOptions.IgnoreCase);
            dieSets = dieSets.Where(x => regex.IsMatch(x.Entity.EncodedProfile)).ToList();
        }

        using (_filterLock.EnterScope())
        {
            DieSets.Clear();
            // Each result becomes a new node with its favourite flag, sorted by description.
            DieSets.AddRange(dieSets
                .Select(x => new DieSetEntityNode { DieSet = x.Entity, Favorite = x.IsFavorite })
                .OrderBy(x => x.DieSet.FullDescription));
        }

        // Reselects the earlier die set if it is still listed; otherwise the selection is cleared.
        SetSelectedNode(selectedSaved);
        // With part number "A12" and a profile description, this reads "Filtering A12, " followed
        // by that description; the favourites switch never appears in the summary.
        FilterSummary = ProfileEditVm.ActiveProfile == null && partNumber == null
            ? "Filter Empty"
            : "Filtering " + string.Join(", ", new[] { partNumber, ProfileEditVm.GetFullDimensionDescription() }
                .Where(x => !string.IsNullOrEmpty(x)));
    }

    public void AddAndSelectDieSet(DieSet dieSet, bool isFavorite)
    {
        using (_filterLock.EnterScope())
        {
            // Appended at the end with no sorting and no check against the current filters.
            DieSets.Add(new DieSetEntityNode { DieSet = dieSet, Favorite = isFavorite });
        }

        SetSelectedNode(dieSet);
    }

    public void UpdateAndSelectDieSet(DieSet dieSet, bool isFavorite)
    {
        using (_filterLock.EnterScope())
        {
            var index = DieSets.FindIndex(x => x.DieSet.Guid == dieSet.Guid);
            // A die set not in the list is neither added nor selected.
            if (index < 0)
                return;

            // A new node, so the grid rebuilds the row: its text columns do not follow the node's changes.
            DieSets[index] = new DieSetEntityNode { DieSet = dieSet, Favorite = isFavorite };
        }

        SetSelectedNode(dieSet);
    }

    public void RemoveDieSet(DieSet dieSet)
    {
        using (_filterLock.EnterScope())
        {
            // Matched by Guid, so a changed copy of the die set still finds its node.
            var node = DieSets.FirstOrDefault(x => x.DieSet.Guid == dieSet.Guid);
            if (node != null)
                DieSets.Remove(node);
        }
    }

    public void ClearAllFilters()
    {
        // The resets below would each call OnFilterChanged; the flag makes them return, and one
        // search runs afterwards. That search is started without being awaited.
        _blockCollectionUpdates = true;
        PartNumberVm.Value = string.Empty;
        ProfileEditVm.SelectedShape = string.Empty;
        ProfileEditVm.SelectedUnits = string.Empty;
        _blockCollectionUpdates = false;
        FilterDieSetListCommand.ExecuteAsync(null);
    }

    private void SetSelectedNode(DieSet? dieSet)
    {
        var selection = (ITreeDataGridRowSelectionModel<DieSetEntityNode>)DieSetGridSource.Selection!;
        var index = dieSet == null ? -1 : DieSets.FindIndex(x => x.DieSet.Guid == dieSet.Guid);
        // A null die set, or one not in the list, clears both the grid selection and
        // SelectedDieSet.
        if (index < 0)
        {
            selection.Clear();
            SelectedDieSet = null;
            return;
        }

        try
        {
            selection.SelectedIndex = new IndexPath(index);
        }
        catch (Exception ex)
        {
            // A failure to set the grid selection is only logged at debug level; SelectedDieSet is
            // still set below.
            _logger?.LogDebug(ex, "Failed to set grid selection for die set");
        }

        // Set directly as well, so the selection is known as soon as this returns.
        SelectedDieSet = DieSets[index];
    }

    private void OnDieSetGridSourceSelectionChanged(object? sender,
        TreeSelectionModelSelectionChangedEventArgs<DieSetEntityNode> e)
    {
        // Also sets SelectedDieSet to null when the grid selection is cleared.
        SelectedDieSet = ((ITreeDataGridRowSelectionModel<DieSetEntityNode>)DieSetGridSource.Selection!).SelectedItem;
    }

    partial void OnShowInventoryColumnChanged(bool value)
    {
        // The Contains check stops the column being inserted twice when the flag is set again.
        if (value && !DieSetGridSource.Columns.Contains(_partNumberColumn))
            DieSetGridSource.Columns.Insert(0, _partNumberColumn);
        else if (!value)
            DieSetGridSource.Columns.Remove(_partNumberColumn);
    }

    /// <summary>
    /// The favourites switch, profile parameters and units each trigger a fresh search through
    /// OnFilterChanged.
    /// </summary>
    partial void OnFavoriteOnlyChanged(bool value) => OnFilterChanged(null);

    private void OnProfileParametersChanged(object? sender, IProfile e) => OnFilterChanged(null);

    private void OnUnitsChanged(object? sender, string e) => OnFilterChanged(null);

    private void OnFilterChanged(string? obj)
    {
        // Skipped while ClearAllFilters is resetting inputs.
        if (_blockCollectionUpdates)
            return;

        FilterDieSetListCommand.ExecuteAsync(null);
    }
}
