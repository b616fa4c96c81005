/*
 * Presents the active tube held by TubeController for editing: its name, description, material,
 * profile, default die set and a grid of bends, and turns grid cell selections into virtual
 * keyboard edits. Data flows one way from the controller: each StateChanged event, and each
 * activation, runs UpdateVms on the UI thread, which refreshes the summary entries and rebuilds
 * the TubeBends rows behind the grid. User actions go the other way through relay commands and
 * keyboard callbacks, which call the controller and rely on the next state update to redraw.
 * TubeBends is shared between these paths and is touched under _bendsLock, while the
 * _gridEditingVms flag mutes UpdateVms during a keyboard edit. BindView subscribes to state events
 * and UnbindView removes that subscription.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using Microsoft.Extensions.Logging;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeSummaryVm : ViewModelBase
{
    // labeled with a readonly backing field so we can lock it (rather than the object) in a thread safe way
    private readonly Lock _bendsLock = new();

    private readonly ILogger<TubeSummaryVm>? _logger;
    private readonly TubeController _tubeController;
    private readonly IDialogService _dialogService;
    private readonly IStringValueParser _stringValueParser;
    private readonly IStringFormatter _stringFormatter;
    private readonly IFactory<TubeBendNode> _tubeBendNodeFactory;
    private readonly IProfileFactory _profileFactory;
    private readonly IFactory<DieSetSelectionDialogVm> _dieSetSelectionDialogVmFactory;
    private readonly IFactory<MaterialProfileSelectionDialogVm> _materialProfileSelectionDialogVmFactory;
    private readonly IFactory<Core.Dialog.SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> _materialSelectionDialogVmFactory;
    /// <summary>
    /// Set to true only while a keyboard AcceptedCallback pushes an edit to the controller;
    /// UpdateVms returns at once while it is set, so the rows are not rebuilt under the edit and
    /// the node being edited stays in the grid.
    /// </summary>
    private bool _gridEditingVms;
    /// <summary>
    /// Bend number that the next rebuild should select and scroll to; AddBend sets it, and
    /// UpdateVms clears it on every rebuild whether or not a matching row was found.
    /// </summary>
    private int? _pendingScrollBendNumber;

    public TitledTextBoxEntryVm NameVm { get; }
    public TitledTextBoxEntryVm DescriptionVm { get; }
    public FlatTreeDataGridSource<TubeBendNode> TubeBendsGridSource { get; }
    /// <summary>
    /// Raised with the row index and column index of a cell the view should scroll to; UpdateVms
    /// raises it for a newly added bend, always with column 2.
    /// </summary>
    public event Action<int, int>? BringIntoViewRequested;
    public VirtualKeyboardVm VirtualKeyboardVm { get; }
    public TitledTextBoxEntryVm MaterialSelectionSummaryVm { get; }
    public TitledTextBoxEntryVm MaterialProfileSelectionSummaryVm { get; }
    public DieSetSelectionSummaryVm DieSetSelectionSummaryVm { get; }
    /// <summary>
    /// Rows shown in the bends grid, one per bend of the active tube in the order the controller
    /// lists them; rebuilt wholesale by UpdateVms and cleared on deactivation.
    /// </summary>
    public RangeObservableCollection<TubeBendNode> TubeBends { get; init; } = new();

    public TubeSummaryVm(TubeController tubeController, IDialogService dialogService,
        IStringValueParser stringValueParser, IStringFormatter stringFormatter,
        IProfileFactory profileFactory,
        IFactory<TubeBendNode> tubeBendNodeFactory, IFactory<DieSetSelectionDialogVm> dieSetSelectionDialogVmFactory,
        IFactory<MaterialProfileSelectionDialogVm> materialProfileSelectionDialogVmFactory,
        IFactory<Core.Dialog.SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> materialSelectionDialogVmFactory,
        IFactory<DieSetSelectionSummaryVm> dieSetSelectionSummaryVmFactory,
        IFactory<VirtualKeyboardVm> virtualKeyboardFactory,
        ILogger<TubeSummaryVm>? logger = null)
    {
        _tubeController = tubeController;
        _dialogService = dialogService;
        _profileFactory = profileFactory;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _logger = logger;
        _tubeBendNodeFactory = tubeBendNodeFactory;
        _dieSetSelectionDialogVmFactory = dieSetSelectionDialogVmFactory;
        _materialSelectionDialogVmFactory = materialSelectionDialogVmFactory;
        _materialProfileSelectionDialogVmFactory = materialProfileSelectionDialogVmFactory;
        
        DieSetSelectionSummaryVm = dieSetSelectionSummaryVmFactory.Create();
        
        VirtualKeyboardVm = virtualKeyboardFactory.Create();
        VirtualKeyboardVm.VirtualKeyboardType = VirtualKeyboardType.Basic;

        // Name
        NameVm = new TitledTextBoxEntryVm
        {
            Title = "Name",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.None },
            CenterContent = false,
            IsReadOnly = true
        };
        
        // Description
        DescriptionVm = new TitledTextBoxEntryVm
        {
            Title = "Description",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.None },
            CenterContent = false,
            ChangedCallback = OnDescriptionChanged
        };
        
        // Material and profile entries have no keyboard tag; their values come from state or, for
        // the profile, from the selection dialog.
        MaterialSelectionSummaryVm = new TitledTextBoxEntryVm()
        {
            Title = "Material",
            VirtualKeyboardTag = null,
            CenterContent = true,
            IsReadOnly = false,
        };
        
        MaterialProfileSelectionSummaryVm = new TitledTextBoxEntryVm()
        {
            Title = "Profile",
            VirtualKeyboardTag = null,
            CenterContent = true,
            IsReadOnly = false,
        };
        
        // Columns are in a fixed order that UpdateKeyboardSelection relies on: 0 is the bend
        // number, 1 length, 2 bend angle, 3 index angle, 4 index position. Sorting is off on every
        // column, so a grid row index stays equal to the position in TubeBends, which both the
        // selection handler and the scroll logic index by.
        var gridSrc = new FlatTreeDataGridSource<TubeBendNode>(TubeBends); 
        gridSrc.Columns.Add(new TemplateColumn<TubeBendNode>(string.Empty, "BendNumberCell", null, GridLength.Auto, new() { CanUserSortColumn = false }));
        // Length and index position get 1.5 star widths, so after the auto-sized number column the
        // remaining space splits 1.5 : 1 : 1 : 1.5.
        gridSrc.Columns.Add(new TemplateColumn<TubeBendNode>("Length", "LengthCell", null, GridLength.Parse("1.5*"), new() { CanUserSortColumn = false }));
        gridSrc.Columns.Add(new TemplateColumn<TubeBendNode>("Angle", "BendAngleCell", null, GridLength.Star, new() { CanUserSortColumn = false }));
        gridSrc.Columns.Add(new TemplateColumn<TubeBendNode>("I Angle", "IndexAngleCell", null, GridLength.Star, new() { CanUserSortColumn = false }));
        gridSrc.Columns.Add(new TemplateColumn<TubeBendNode>("I Position", "IndexPositionCell", null, GridLength.Parse("1.5*"), new() { CanUserSortColumn = false }));

        TubeBendsGridSource = gridSrc;
        // A cell selection model makes the selection carry a column as well as a row;
        // GetGridCellSelection throws for any other model, and the null-forgiving access on the
        // next line depends on this assignment.
        TubeBendsGridSource.Selection = new TreeDataGridCellSelectionModel<TubeBendNode>(TubeBendsGridSource);
        TubeBendsGridSource.CellSelection!.SelectionChanged += TubeBends_CellSelectionChanged;
    }

    public override void BindView()
    {
        base.BindView();

        // UnbindView removes this same handler, so a view model whose view is unbound stops
        // receiving controller state.
        _tubeController.StateChanged += TubeControllerOnStateChanged;
    }
    public override void UnbindView()
    {
        _tubeController.StateChanged -= TubeControllerOnStateChanged;

        base.UnbindView();
    }
    
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        // Pulls the current controller state directly, so the view is filled even if no
        // StateChanged event arrives after activation.
        UpdateVms(_tubeController.ActiveState);
        
        // The compatibility check only drives the warning icon here; its second result is
        // discarded and the last argument is false, unlike the true passed by the selection
        // commands.
        var (dieSetMatches, _) = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, _tubeController.ActiveState.DefaultDieSet, _tubeController.ActiveState.Profile, false);
        DieSetSelectionSummaryVm.ShowWarningIcon = !dieSetMatches;
    }

    public override async Task OnDeactivatedAsync()
    {
        lock (_bendsLock) // MUT
        {
            // Dropping the rows on deactivation means the next activation starts from a fresh
            // rebuild by UpdateVms.
            TubeBends.Clear();
        };
        
        await base.OnDeactivatedAsync();
    }

    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        // We don't use the delayed dispatch method here, as most updates should happen straight away.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Not on UI thread -> offload synchronous UI work to the UI thread
            // and still block the caller until it completes (Invoke is sync).
            Dispatcher.UIThread.Invoke(() => UpdateVms(e));
            return;
        }

        // Already on UI thread -> just do the work inline (no deadlock).
        UpdateVms(e);
    }
    
    private bool CanMoveBendUp()
    {
        // Bend numbers start at 1, so bend 1 cannot move up; with no tube or no selected bend the
        // command is disabled.
        if (_tubeController.ActiveState.Tube == null || SelectedTubeBendNode?.TubeBend == null)
        {
            return false;
        }

        return SelectedTubeBendNode.TubeBend.BendNumber > 1;
    }

    private void NotifyAllBendMoveCommands()
    {
        // Called after a swap because the selected node's bend number may change while
        // SelectedTubeBendNode itself does not, and a change of that property is the other trigger
        // for re-evaluating these commands.
        MoveBendUpCommand.NotifyCanExecuteChanged();
        MoveBendDownCommand.NotifyCanExecuteChanged();
    }
    
    [RelayCommand(CanExecute = nameof(CanMoveBendUp))]
    private async Task MoveBendUp()
    {
        var tube = _tubeController.ActiveState.Tube;
        var bend = SelectedTubeBendNode?.TubeBend;
        if (tube == null || bend == null)
        {
            return;
        }

        TubeBend? previousBend;
        lock (_bendsLock)
        {
            // The neighbour is found by position in the tube's bend list, not by bend number: with
            // bends [A, B, C] and B selected the index is 1 - 1 = 0, so A is swapped with B. The
            // upper bound is checked against the grid rows, which mirror the same list.
            var previousBendIdx = tube.Bends.IndexOf(bend) - 1;
            if (previousBendIdx < 0 || previousBendIdx >= TubeBends.Count)
            {
                return;
            }
            previousBend = tube.Bends.ElementAt(previousBendIdx);
        }
        
        // The lock is released before awaiting, since a lock cannot be held across an await; the
        // controller performs the swap and the grid is redrawn from its next state.
        await _tubeController.SwapBendsInActiveTube(SelectedTubeBendNode!.TubeBend!, previousBend);
        
        NotifyAllBendMoveCommands();
    }

    private bool CanMoveBendDown()
    {
        if (_tubeController.ActiveState.Tube == null || SelectedTubeBendNode?.TubeBend == null)
        {
            return false;
        }

        // With three bends, bends 1 and 2 may move down and bend 3 may not.
        return SelectedTubeBendNode.TubeBend.BendNumber < _tubeController.ActiveState.Tube?.Bends.Count;
    }
    
    [RelayCommand(CanExecute = nameof(CanMoveBendDown))]
    private async Task MoveBendDown()
    {
        var tube = _tubeController.ActiveState.Tube;
        var bend = SelectedTubeBendNode?.TubeBend;
        if (tube == null || bend == null)
        {
            return;
        }

        TubeBend? nextBend;
        lock (_bendsLock)
        {
            // With bends [A, B, C] and B selected the next index is 2, so C is swapped with B;
            // selecting C gives 3, which fails the bound check and leaves the tube unchanged.
            var nextBendIdx = tube.Bends.IndexOf(bend) + 1;
            if (nextBendIdx < 0 || nextBendIdx >= TubeBends.Count)
            {
                return;
            }
            nextBend = tube.Bends.ElementAt(nextBendIdx);
        }
        
        await _tubeController.SwapBendsInActiveTube(bend, nextBend);
        
        NotifyAllBendMoveCommands();
    }

    /// <summary>
    /// Changing the selection re-evaluates the move and delete commands so their enabled state
    /// follows the grid.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveBendUpCommand))]
    [NotifyCanExecuteChangedFor(nameof(MoveBendDownCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteBendCommand))]
    private TubeBendNode? _selectedTubeBendNode;

    /// <summary>
    /// Modification time of the active tube in local time; UpdateVms uses the current time when no
    /// tube is loaded.
    /// </summary>
    [ObservableProperty]
    private DateTime _lastModified;

    private bool CanDeleteBend()
    {
        return SelectedTubeBendNode != null;
    }
    
    [RelayCommand(CanExecute = nameof(CanDeleteBend))]
    private async Task DeleteBend()
    {
        var node = SelectedTubeBendNode;
        if (_tubeController.ActiveState.Tube == null || node?.TubeBend == null)
        {
            return;
        }
        
        // The grid is not edited here; the removal shows up when the controller's next state
        // reaches UpdateVms.
        await _tubeController.RemoveBendFromActiveTube(node.TubeBend); 
    }

    [RelayCommand]
    private void AddBend()
    {
        var tube = _tubeController.ActiveState.Tube;
        if (tube == null)
        {
            return;
        }

        // The new bend is appended with the next bend number and copies the index angle of the
        // last row. For a tube with 3 bends whose last index angle is 45, it becomes bend 4 with a
        // 90 degree bend angle, index angle 45 and index position 0; an empty tube gives bend 1
        // with index angle 0.
        var previousBend = TubeBends.LastOrDefault()?.TubeBend;
        var newBend = new TubeBend
        {
            BendNumber = tube.Bends.Count + 1,
            BendAngleDegrees = 90,
            IndexerAngleDegrees = previousBend?.IndexerAngleDegrees ?? 0,
            IndexerPosition = 0
        };

        // Recorded before the controller call so the rebuild that follows the addition can select
        // the new row and ask the view to scroll to it.
        _pendingScrollBendNumber = newBend.BendNumber;
        _tubeController.AddNewBendToActiveTube(newBend);
    }

    [RelayCommand]
    private async Task SelectDieSet()
    {
        DieSet? selectedDieSet = null;
        var showWarningIcon = false;
        
        // The dialog is reopened until the chosen die set matches the tube profile, or the
        // compatibility helper returns true as its second value, in which case the mismatching die
        // set is kept and flagged. Cancelling the dialog itself leaves the tube unchanged.
        do
        {
            var dieSetSelectDialogVm = _dieSetSelectionDialogVmFactory.Create();
            dieSetSelectDialogVm.Title = "Select Die Set";
            // The list is pre-filtered by the encoded profile of the tube's current profile.
            dieSetSelectDialogVm.DieSetSelectionFilterVm.ApplyFilterFromEncodedProfile(_tubeController.ActiveState.Profile?.EncodedProfile);
            await _dialogService.ShowDialogAsync(dieSetSelectDialogVm);
            if (dieSetSelectDialogVm.Result == MessageBoxDialogResult.Cancel)
            {
                return;
            }
            
            var dieSet = dieSetSelectDialogVm.Selected;
            var tubeProfile = _tubeController.ActiveState.Profile;
            var (dieSetMatches, cancel) = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, dieSet, tubeProfile, true);
            if (dieSetMatches)
            {
                selectedDieSet = dieSet;
                break;
            }
            
            if (cancel)
            {
                selectedDieSet = dieSet;
                showWarningIcon = true;
                break;
            }
        } while (true);

        DieSetSelectionSummaryVm.ShowWarningIcon = showWarningIcon;
        // Both exits of the loop assign selectedDieSet, so the null-forgiving operator only covers
        // what the dialog returned as Selected.
        await _tubeController.SetTubeDefaultDieSet(selectedDieSet!);
    }
    
    [RelayCommand]
    private async Task SelectMaterial()
    {
        var selectDialog = _materialSelectionDialogVmFactory.Create();
        selectDialog.Title = "Select Material";
        await _dialogService.ShowDialogAsync(selectDialog);
        if (selectDialog.Result == MessageBoxDialogResult.Cancel)
        {
            return;
        }

        // A confirmed dialog with nothing selected passes null to the controller.
        await _tubeController.SetTubeMaterial(selectDialog.Selected?.Material);
    }
    
    [RelayCommand]
    private async Task SelectMaterialProfile()
    {
        var showWarningIcon = false;
        
        MaterialProfileEntity? selectedProfile;
        do
        {
            var selectDialog = _materialProfileSelectionDialogVmFactory.Create();
            selectDialog.Title = "Select Profile";
            // Mirrors SelectDieSet with the roles swapped: the profile list is filtered by the
            // default die set's encoded profile, and each choice is checked against that die set.
            selectDialog.MaterialProfileSelectionFilterVm.ApplyFilterFromEncodedProfile(_tubeController.ActiveState.DefaultDieSet?.EncodedProfile);
            await _dialogService.ShowDialogAsync(selectDialog);
            if (selectDialog.Result == MessageBoxDialogResult.Cancel)
            {
                return;
            }
        
            var materialProfile = selectDialog.Selected;
            var dieSet = _tubeController.ActiveState.DefaultDieSet;
            var (dieSetMatches, cancel) = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, dieSet, materialProfile, true);
            if (dieSetMatches)
            {
                selectedProfile = materialProfile;
                break;
            }
            if (cancel)
            {
                selectedProfile = materialProfile;
                showWarningIcon = true;
                break;
            }
        } while (true);
        
        // The warning icon lives on the die set summary, since the mismatch is between the die set
        // and the profile whichever side was just changed.
        DieSetSelectionSummaryVm.ShowWarningIcon = showWarningIcon;
        await _tubeController.SetTubeMaterialProfile(selectedProfile);
        
        // Written directly after the controller call; UpdateVms writes the same text from state
        // when it next runs.
        MaterialProfileSelectionSummaryVm.Value = selectedProfile?.FullDescription ?? "Select Profile";
    }

    private void OnDescriptionChanged(string value)
    {
        // The command is started without awaiting, since this callback's signature is synchronous.
        _tubeController.SetTubeDescriptionCommand.ExecuteAsync(value);
    }

    private void UpdateVms(TubeControllerState state)
    {
        if (_gridEditingVms) // MUT
        {
            // We are editing VM pipeline values, ignore incoming events.
            return;
        }
        
        NameVm.Value = state.Tube?.Name ?? string.Empty;
        DescriptionVm.Value = state.Tube?.Description ?? string.Empty;
        // Entries fall back to empty text or a Select prompt when the state has no tube, material
        // or profile.
        LastModified = state.Tube?.LastModified.ToLocalTime() ?? DateTime.Now;
        DieSetSelectionSummaryVm.DieSet = state.DefaultDieSet;
        MaterialSelectionSummaryVm.Value = state.Material?.Name ?? "Select Material";
        MaterialProfileSelectionSummaryVm.Value = state.Profile?.FullDescription ?? "Select Profile";

        // Only the scroll target is computed under the lock; selecting the cell and raising
        // BringIntoViewRequested happen after the rows are complete and outside the locked block.
        var scrollTargetRowIndex = (int?)null;
        lock (_bendsLock) // MUT
        {
            // Every state update replaces all rows with new nodes built from the bends.
            TubeBends.Clear();
            
            // An absent or empty bend list ends the update with no rows and also discards any
            // pending scroll target.
            if (state.Tube?.Bends is null or { Count: 0 })
            {
                _pendingScrollBendNumber = null;
                return;
            }
            
            var models = state.Tube.Bends.Select(bend =>
            {
                var node = new TubeBendNode();
                node.SetTube(bend, _stringFormatter);
                return node;
            });
            TubeBends.AddRange(models);
            
            // The pending bend is looked up by bend number; a newly added bend 4 in a four-bend
            // tube numbered 1 to 4 is found at row 3.
            if (_pendingScrollBendNumber.HasValue)
            {
                var rowIndex = -1;
                for (var i = 0; i < TubeBends.Count; i++)
                {
                    if (TubeBends[i].BendNumber == _pendingScrollBendNumber.Value)
                    {
                        rowIndex = i;
                        break;
                    }
                }

                _pendingScrollBendNumber = null;
                if (rowIndex >= 0)
                {
                    scrollTargetRowIndex = rowIndex;
                }
            }
        }

        if (scrollTargetRowIndex.HasValue)
        {
            var rowIndex = scrollTargetRowIndex.Value;
            // Column 2 is the bend angle column, and setting the selection runs
            // TubeBends_CellSelectionChanged, so a new bend comes up with the keyboard ready for
            // its angle.
            var newIndex = new CellIndex { RowIndex = new IndexPath(rowIndex), ColumnIndex = 2 };

            try
            {
                GetGridCellSelection<TubeBendNode>(TubeBendsGridSource).SelectedIndex = newIndex;
            
            }
            catch (Exception ex)
            {
                // A failed selection is logged at debug level only, and the scroll request is
                // still raised.
                _logger?.LogDebug(ex, "Failed to set grid selection for tube bend");
            }
            
            BringIntoViewRequested?.Invoke(rowIndex, 2);
        }
    }

    /// <summary>
    /// A default CellIndex has an empty row path and column 0; the selection handler then keeps the
    /// old node while clearing the keyboard, so the node is cleared here.
    /// </summary>
    private void ClearGridSelection(ITreeDataGridSource source)
    {
        var selection = GetGridCellSelection<TubeBendNode>(source);
        var newIndex = new CellIndex();
        selection.SelectedIndex = newIndex;
        SelectedTubeBendNode = null;
    }
    
    /// <summary>
    /// Same selection write as in UpdateVms, with failures logged at debug level instead of thrown.
    /// </summary>
    private void GridSelect(ITreeDataGridSource source, CellIndex index)
    {
        try
        {
            var selection = GetGridCellSelection<TubeBendNode>(source);
            selection.SelectedIndex = index;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Failed to set grid selection for tube bend");
        }
    }

    /// <summary>
    /// Throws rather than returning null, so callers can use the model without checks.
    /// </summary>
    private ITreeDataGridCellSelectionModel<T> GetGridCellSelection<T>(ITreeDataGridSource source) where T : class
        => source.Selection as ITreeDataGridCellSelectionModel<T> ?? throw new InvalidOperationException("Expected a cell selection model.");

    /// <summary>
    /// Refreshes one row in place from the controller's bend with the same number, without the full
    /// rebuild UpdateVms does; if either side has no such bend nothing changes.
    /// </summary>
    private void UpdateTubeBendNode(int number)
    {
        lock (_bendsLock) // MUT
        {
            var vm = TubeBends.FirstOrDefault(x => x.BendNumber == number);
            var bend = _tubeController.ActiveState.Tube?.Bends.FirstOrDefault(x => x.BendNumber == number);

            if (vm == null || bend == null)
            {
                return;
            }
            
            vm.SetTube(bend, _stringFormatter);
        }
    }

    private void UpdateKeyboardSelection(int column)
    {
        // Column 0 holds the bend number, which has no keyboard edit, so selecting it, or having
        // no selected bend, empties the keyboard and removes its callback.
        if (SelectedTubeBendNode == null || column < 1)
        {
            VirtualKeyboardVm.Title = string.Empty;
            VirtualKeyboardVm.Entry = string.Empty;
            VirtualKeyboardVm.AcceptedCallback = null;
            return;
        }
        
        // The bend number is captured now, so the callback sends its value for this bend even when
        // it runs later.
        var number = SelectedTubeBendNode.BendNumber;
        
        var title = $"{number} - ";
        switch (column)
        {
            case 1:
                VirtualKeyboardVm.Entry = SelectedTubeBendNode.Length;
                title += " Length";
                // Each callback follows the same steps: ignore Cancel, mute UpdateVms, parse the
                // entry, send it to the controller by bend number, refresh the row from the
                // controller, then reformat the cell text. Text that does not parse changes
                // nothing.
                VirtualKeyboardVm.AcceptedCallback = (args) =>
                {
                    if (args == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    
                    _gridEditingVms = true;
                    if (_stringValueParser.TryParseDouble(VirtualKeyboardVm.Entry, out var value))
                    {
                        var bendArgs = new TubeControllerBendCommandArgs<double>()
                        {
                            BendNumber = number,
                            Argument = value,
                        };
                        _tubeController.SetBendLengthCommand.ExecuteAsync(bendArgs);
                        
                        UpdateTubeBendNode(number);

                        // Reformats from the model, so the cell shows the formatter's text rather
                        // than what was typed, or a formatted 0 if the node has no bend.
                        SelectedTubeBendNode.Length = _stringFormatter.FormatLength(SelectedTubeBendNode.TubeBend?.Length ?? 0);
                    }
                    _gridEditingVms = false;
                };
                break;
            
            case 2:
                VirtualKeyboardVm.Entry = SelectedTubeBendNode.BendAngleDegrees;
                title += " Bend Angle";
                VirtualKeyboardVm.AcceptedCallback = (args) =>
                {
                    if (args == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    
                    _gridEditingVms = true;
                    if (_stringValueParser.TryParseDouble(VirtualKeyboardVm.Entry, out var value))
                    { 
                        // Bend angles are rounded to one decimal before being sent, so an entry of
                        // 45.26 is sent as 45.3.
                        var bendArgs = new TubeControllerBendCommandArgs<double>()
                        {
                            BendNumber = number,
                            Argument = Math.Round(value, 1),
                        };
                        _tubeController.SetBendAngleCommand.ExecuteAsync(bendArgs);
                        UpdateTubeBendNode(number);
                        
                        SelectedTubeBendNode.BendAngleDegrees = _stringFormatter.FormatAngle(SelectedTubeBendNode.TubeBend?.BendAngleDegrees ?? 0);
                    }
                    _gridEditingVms = false;
                };
                break;
            
            case 3:
                VirtualKeyboardVm.Entry = SelectedTubeBendNode.IndexAngleDegrees;
                title += " Index Angle";
                VirtualKeyboardVm.AcceptedCallback = (args) =>
                {
                    if (args == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    
                    _gridEditingVms = true;

                    if (_stringValueParser.TryParseDouble(VirtualKeyboardVm.Entry, out var value))
                    { 
                        // Index angles are rounded the same way as bend angles; lengths and index
                        // positions are sent as parsed.
                        var bendArgs = new TubeControllerBendCommandArgs<double>()
                        {
                            BendNumber = number,
                            Argument = Math.Round(value, 1)
                        };
                        _tubeController.SetBendIndexAngleCommand.ExecuteAsync(bendArgs);
                        UpdateTubeBendNode(number);
                        
                        SelectedTubeBendNode.IndexAngleDegrees = _stringFormatter.FormatAngle(SelectedTubeBendNode.TubeBend?.IndexerAngleDegrees ?? 0);
                    }

                    _gridEditingVms = false;
                };
                break;
            
            case 4:
                VirtualKeyboardVm.Entry = SelectedTubeBendNode.IndexPosition;
                title += " Index Position";
                VirtualKeyboardVm.AcceptedCallback = (args) =>
                {
                    if (args == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    
                    _gridEditingVms = true;

                    if (_stringValueParser.TryParseDouble(VirtualKeyboardVm.Entry, out var value))
                    { 
                        var bendArgs = new TubeControllerBendCommandArgs<double>()
                        {
                            BendNumber = number,
                            Argument = value
                        };
                        _tubeController.SetBendIndexPositionCommand.ExecuteAsync(bendArgs);
                        UpdateTubeBendNode(number);
                        
                        SelectedTubeBendNode.IndexPosition = _stringFormatter.FormatLength(SelectedTubeBendNode.TubeBend?.IndexerPosition ?? 0);
                    }

                    _gridEditingVms = false;
                };
                break;
        }

        // Selecting all text means the first typed character replaces the prefilled value.
        VirtualKeyboardVm.SelectAllText();
        VirtualKeyboardVm.Title = title;
    }
    
    /// <summary>
    /// Runs whenever the grid's cell selection changes, including the selection UpdateVms sets for
    /// a newly added bend.
    /// </summary>
    private void TubeBends_CellSelectionChanged(
        object? sender, 
        TreeDataGridCellSelectionChangedEventArgs<TubeBendNode> e)
    {
        lock (_bendsLock) // MUT
        {
            var selection = GetGridCellSelection<TubeBendNode>(TubeBendsGridSource);
            var row = selection.SelectedIndex.RowIndex;
            // In this flat grid a selected row has a one-element index path; a cleared selection
            // has none and leaves SelectedTubeBendNode as it was, while the column still
            // reconfigures the keyboard.
            if (row.Count == 1)
            {
                var rowIdx = row[0];
                // The row index addresses TubeBends directly, which holds because sorting is
                // disabled on every column.
                SelectedTubeBendNode = TubeBends[rowIdx];
            }

            var col = selection.SelectedIndex.ColumnIndex;

            UpdateKeyboardSelection(col);
        }
    }
}
