/*
 * Edits one die set material profile's parameters (load angle, K factor, lead-in length, final
 * centerline radius) and its list of spring back entries inside a dialog. The four text box view
 * models write parsed values straight into DieSetMaterialProfileParameters through their
 * callbacks, while UpdateVms pushes values out with _blockVmUpdates raised so those callbacks
 * ignore the echo. Spring back entries come from IDieSetService and are sorted into an observable
 * collection shown in a cell-selection grid. Every add, delete or cell edit is sent to the
 * service, after which the whole list is reloaded and a row is reselected by Guid. Selecting a
 * cell points the virtual keyboard at that column. The caller assigns
 * DieSetMaterialProfileParameters before activation and reads Result and ResultSpringBackList
 * after deactivation.
 */
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Bender;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class DieSetStockParametersEditDialogVm : DialogViewModelBase
{
    private readonly IDieSetService _dieSetService;
    private readonly IStringFormatter _stringFormatter;
    private readonly IStringValueParser _stringValueParser;
    private readonly ILogger<DieSetStockParametersEditDialogVm>? _logger;
    /// <summary>
    /// Backing list for SpringBackGridSource; the code that clears, refills, indexes or copies it
    /// does so while holding _springbackLock.
    /// </summary>
    private RangeObservableCollection<SpringBackNode> SpringBackEntries { get; init; } = new();
    private readonly Lock _springbackLock = new Lock();
    /// <summary>
    /// When true, prevent circular updates in view model.
    /// </summary>
    private bool _blockVmUpdates;
    /// <summary>
    /// The generated SelectedSpringBackEntry property re-evaluates DeleteSpringBackEntryCommand's
    /// CanExecute whenever it changes, so Delete is enabled only while a row is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteSpringBackEntryCommand))]
    private SpringBackNode? _selectedSpringBackEntry;
    /// <summary>
    /// Set to Okay or Cancel only by the two commands, just before CloseDialog; until then it keeps
    /// the enum's default.
    /// </summary>
    public MessageBoxDialogResult Result { get; private set; }
    /// <summary>
    /// Filled on deactivation with the entries in grid order, which is ascending bend angle.
    /// </summary>
    public List<SpringBackEntry>? ResultSpringBackList { get; set; }
    /// <summary>
    /// Must be set before activation, because UpdateVms dereferences it with the null-forgiving
    /// operator. The text box callbacks mutate this same object as the user types, whichever Result
    /// the dialog ends with.
    /// </summary>
    public DieSetMaterialProfileParameters? DieSetMaterialProfileParameters { get; set; }
    public TitledTextBoxEntryVm LoadAngleVm { get; }
    public TitledTextBoxEntryVm KFactorVm { get; }
    public TitledTextBoxEntryVm LeadInLengthVm { get; }
    public TitledTextBoxEntryVm RadiusVm { get; }
    public TitledTextBoxEntryVm MaterialSelectionSummaryVm { get; }
    public TitledTextBoxEntryVm DieSetSelectionSummaryVm { get; }
    public TitledTextBoxEntryVm MaterialProfileSelectionSummaryVm { get; }
    public FlatTreeDataGridSource<SpringBackNode> SpringBackGridSource { get; }
    public VirtualKeyboardVm VirtualKeyboardVm { get; }
    public DieSetStockParametersEditDialogVm(
        IDieSetService dieSetService, 
        IStringValueParser stringValueParser,
        IStringFormatter stringFormatter,
        VirtualKeyboardVm virtualKeyboardVm,
        ILogger<DieSetStockParametersEditDialogVm>? logger = null)
    {
        _dieSetService = dieSetService;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _logger = logger;
        VirtualKeyboardVm = virtualKeyboardVm;
        // The dial keyboard is used for the grid cells; the editable text boxes carry their own
        // Alphanumeric tags.
        VirtualKeyboardVm.VirtualKeyboardType = VirtualKeyboardType.Dial;
        LoadAngleVm = new TitledTextBoxEntryVm()
        {
            Title = "Load Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric
            },
            ChangedCallback = OnLoadAngleChanged
        };
        KFactorVm = new TitledTextBoxEntryVm()
        {
            Title = "K Factor",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric
            },
            ChangedCallback = OnKFactorChanged
        };
        LeadInLengthVm = new TitledTextBoxEntryVm()
        {
            Title = "Lead In",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric
            },
            ChangedCallback = OnLeadInChanged
        };
        RadiusVm = new TitledTextBoxEntryVm()
        {
            Title = "Bent CLR",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.Alphanumeric
            },
            ChangedCallback = OnClrChanged
        };
        // The three summary boxes are read-only and have no keyboard; nothing in this class
        // assigns their Value.
        MaterialSelectionSummaryVm = new TitledTextBoxEntryVm()
        {
            Title = "Material",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.None
            },
            CenterContent = true,
            IsReadOnly = true
        };
        DieSetSelectionSummaryVm = new TitledTextBoxEntryVm()
        {
            Title = "Die Set",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.None
            },
            CenterContent = true,
            IsReadOnly = true
        };
        MaterialProfileSelectionSummaryVm = new TitledTextBoxEntryVm()
        {
            Title = "Profile",
            VirtualKeyboardTag = new VirtualKeyboardTag()
            {
                KeyboardType = VirtualKeyboardType.None
            },
            CenterContent = true,
            IsReadOnly = true
        };
        // Column order matters: index 0 is the bend angle and index 1 is the spring angle,
        // matching the cases in UpdateKeyboardSelection.
        SpringBackGridSource = new FlatTreeDataGridSource<SpringBackNode>(SpringBackEntries)
        {
            Columns =
            {
                new TemplateColumn<SpringBackNode>("Bend Angle", "BendAngleCell", options: new()
                {
                    CanUserSortColumn = false
                }),
                new TemplateColumn<SpringBackNode>("Spring Angle", "SpringAngleCell", options: new()
                {
                    CanUserSortColumn = false
                })
            }
        };
        // A cell selection model is needed so the selection reports a column; GetGridCellSelection
        // throws if any other model is installed.
        SpringBackGridSource.Selection = new TreeDataGridCellSelectionModel<SpringBackNode>(SpringBackGridSource);
        SpringBackGridSource.CellSelection.SelectionChanged += SpringBack_CellSelectionChanged;
    }
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // The text boxes are filled first; passing Guid.Empty loads the grid with no row selected.
        UpdateVms();
        await PopulateSpringBackEntriesAsync(Guid.Empty);
    }
    public override async Task OnDeactivatedAsync()
    {
        await base.OnDeactivatedAsync();
        // The entries are copied out before the clear so the result survives. The null-forgiving
        // access relies on SetSpringBack having given every node an entry.
        using (_springbackLock.EnterScope())
        {
            ResultSpringBackList = SpringBackEntries.Select(node => node.SpringBackEntry!).ToList();
            SpringBackEntries.Clear();
        }
    }
    /// <summary>
    /// Raising _blockVmUpdates stops the Changed callbacks from parsing the freshly formatted text
    /// back into the model. With "0.0#####", a K factor of 0.33 shows as "0.33", 2 shows as "2.0",
    /// and 0.1234567 rounds to "0.123457".
    /// </summary>
    private void UpdateVms()
    {
        _blockVmUpdates = true;
        LoadAngleVm.Value = _stringFormatter.FormatAngle(DieSetMaterialProfileParameters!.LoadAngleDegrees);
        KFactorVm.Value = DieSetMaterialProfileParameters!.BendKFactor.ToString("0.0#####");
        LeadInLengthVm.Value = _stringFormatter.FormatLength(DieSetMaterialProfileParameters!.LeadInLength);
        RadiusVm.Value = DieSetMaterialProfileParameters.FinalCenterlineRadius.ToString("0.0#####");
        _blockVmUpdates = false;
    }
    /// <summary>
    /// Populates the spring back entries and selects the node with the matching Guid.
    /// If Guid.Empty is passed, nothing is selected.
    /// </summary>
    [RelayCommand]
    private async Task PopulateSpringBackEntriesAsync(Guid selectedGuid)
    {
        if (DieSetMaterialProfileParameters is null)
        {
            return;
        }
        // Select is deferred, so the nodes are created only when ClearAndAddSpringBackEntries
        // enumerates them while holding the lock; each node gets its display strings from
        // _stringFormatter.
        var springBackEntries = (await _dieSetService.GetSpringBackEntriesAsync(DieSetMaterialProfileParameters))
            .Select(x =>
            {
                var node = new SpringBackNode();
                node.SetSpringBack(x, _stringFormatter);
                return node;
            });
            
        ClearAndAddSpringBackEntries(springBackEntries);
        // Reselection happens after the refill, because row positions change whenever the list is
        // rebuilt.
        SetSelectedNode(selectedGuid);
    }
    private void ClearAndAddSpringBackEntries(IEnumerable<SpringBackNode> nodes)
    {
        using (_springbackLock.EnterScope())
        {
            SpringBackEntries.Clear();
            // OrderBy is stable, so entries with equal bend angles keep the service's order; a
            // missing entry sorts as 0. For example, bend angles 90, 45 and 0 appear as 0, 45, 90.
            SpringBackEntries.AddRange(nodes.OrderBy(x => x.SpringBackEntry?.BendAngle ?? 0));
        }
    }

    private void SetSelectedNode(Guid springBackEntryGuid)
    {
        using (_springbackLock.EnterScope())
        {
            // Guid.Empty means no row is wanted. The grid selection and SelectedSpringBackEntry
            // are cleared, which also disables Delete.
            if (springBackEntryGuid == Guid.Empty)
            {
                ClearGridSelection(SpringBackGridSource);
                return;
            }
            var node = FindSpringBackNode(SpringBackEntries, springBackEntryGuid);
            if (node is null)
            {
                // could not find
                ClearGridSelection(SpringBackGridSource);
                return;
            }
            // The row index is the node's position in the sorted list. Column 1 also means that,
            // when the grid reports the change, UpdateKeyboardSelection aims the keyboard at the
            // spring angle.
            var selectedIndex = new CellIndex()
            {
                RowIndex = new IndexPath(SpringBackEntries.FindIndex(x => x == node)),
                ColumnIndex = 1 // only need to set the row index to select the row.
            };
            try
            {
                GetGridCellSelection<SpringBackNode>(SpringBackGridSource).SelectedIndex = selectedIndex;
            }
            catch (Exception e)
            {
                // this happens when loading the view for the first time.
                _logger?.LogDebug(e, "Failed to set grid selection for spring back entry");
            }
        }

    }

    /// <summary>
    /// Linear search by entry Guid; the null-forgiving access assumes every node holds an entry.
    /// </summary>
    private SpringBackNode? FindSpringBackNode(IList<SpringBackNode> springBackNodes, Guid springBackEntryGuid)
    {
        if (springBackEntryGuid == Guid.Empty)
        {
            return null;
        }
        foreach (var node in springBackNodes)
        {
            if (node.SpringBackEntry!.Guid == springBackEntryGuid)
            {
                return node;
            }
        }
        return null;
    }
    /// <summary>
    /// A default CellIndex deselects the grid; SelectedSpringBackEntry is nulled separately because
    /// it is not derived from the grid here.
    /// </summary>
    private void ClearGridSelection(ITreeDataGridSource source)
    {
        GetGridCellSelection<SpringBackNode>(source).SelectedIndex = default;
        SelectedSpringBackEntry = null;
    }
    [RelayCommand]
    private void OkaySelected()
    {
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }
    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
    private bool CanDeleteSpringBackEntry()
    {
        return SelectedSpringBackEntry is not null;
    }
    [RelayCommand(CanExecute = nameof(CanDeleteSpringBackEntry))]
    private async Task DeleteSpringBackEntry()
    {
        // The pattern requires both a selected node and its entry, and binds the entry for the
        // delete call.
        if (SelectedSpringBackEntry?.SpringBackEntry is not { } springBackEntry)
        {
            return;
        }
        await _dieSetService.DeleteSpringBackEntryAsync(springBackEntry);
        // The list is reloaded without a selection, so nothing stays selected after a delete.
        await PopulateSpringBackEntriesAsync(Guid.Empty);
    }
    [RelayCommand]
    private async Task AddSpringBackEntry()
    {
        if (DieSetMaterialProfileParameters is null)
        {
            return;
        }
        // The new entry is linked to its profile by both Id and Guid. After the insert, whatever
        // Guid it holds is used to reselect it in the reloaded list.
        var newEntry = new SpringBackEntry()
        {
            DieSetMaterialProfileParametersId = DieSetMaterialProfileParameters.Id,
            DieSetMaterialProfileParametersGuid = DieSetMaterialProfileParameters.Guid
        };
        await _dieSetService.InsertSpringBackEntryAsync(newEntry);
        await PopulateSpringBackEntriesAsync(newEntry.Guid);
    }
    /// <summary>
    /// Ignored while UpdateVms is writing. Text that fails to parse, such as "abc", leaves the
    /// stored angle unchanged rather than zeroing it.
    /// </summary>
    private void OnLoadAngleChanged(string strLoadAngle)
    {
        if (DieSetMaterialProfileParameters is null || _blockVmUpdates)
        {
            return;
        }
        if (!_stringValueParser.TryParseDouble(strLoadAngle, out var loadAngle))
        {
            return;
        }
        DieSetMaterialProfileParameters.LoadAngleDegrees = loadAngle;
    }
    /// <summary>
    /// This callback and the two below follow the load angle pattern: the value is stored as
    /// parsed, without any range check.
    /// </summary>
    private void OnKFactorChanged(string strKFactor)
    {
        if (DieSetMaterialProfileParameters is null || _blockVmUpdates)
        {
            return;
        }
        if (!_stringValueParser.TryParseDouble(strKFactor, out var kFactor))
        {
            return;
        }
        DieSetMaterialProfileParameters.BendKFactor = kFactor;
    }
    private void OnLeadInChanged(string strLeadIn)
    {
        if (DieSetMaterialProfileParameters is null || _blockVmUpdates)
        {
            return;
        }
        if (!_stringValueParser.TryParseDouble(strLeadIn, out var leadIn))
        {
            return;
        }
        DieSetMaterialProfileParameters.LeadInLength = leadIn;
    }
    private void OnClrChanged(string strClr)
    {
        if (DieSetMaterialProfileParameters is null || _blockVmUpdates)
        {
            return;
        }
        if (!_stringValueParser.TryParseDouble(strClr, out var clr))
        {
            return;
        }
        DieSetMaterialProfileParameters.FinalCenterlineRadius = clr;
    }
    /// <summary>
    /// The edit runs with _blockVmUpdates raised, then it is saved and the list is reloaded.
    /// Reselecting by the same Guid keeps the row selected even when re-sorting moves it; an angle
    /// changed from 30 to 120 moves toward the end but stays selected.
    /// </summary>
    [RelayCommand]
    private async Task UpdateSpringBackEntry(Action<SpringBackNode> updateAction)
    {
        if (SelectedSpringBackEntry?.SpringBackEntry is null)
        {
            return;
        }
        _blockVmUpdates = true;
        updateAction(SelectedSpringBackEntry);
        _blockVmUpdates = false;
        await _dieSetService.UpdateSpringBackEntryAsync(SelectedSpringBackEntry.SpringBackEntry);
        await PopulateSpringBackEntriesAsync(SelectedSpringBackEntry.SpringBackEntry.Guid);
    }
    /// <summary>
    /// With no selected row or a negative column, the keyboard is emptied and its accept callback
    /// removed, so accepting does nothing.
    /// </summary>
    private void UpdateKeyboardSelection(int column)
    {
        if (SelectedSpringBackEntry is null || column < 0)
        {
            VirtualKeyboardVm.Title = string.Empty;
            VirtualKeyboardVm.Entry = string.Empty;
            VirtualKeyboardVm.AcceptedCallback = null;
            return;
        }
        var title = string.Empty;
        switch (column)
        {
            case 0:
                VirtualKeyboardVm.Entry = SelectedSpringBackEntry.BendAngleDegrees ?? string.Empty;
                title += "Bend Angle";
                // The callback reads VirtualKeyboardVm.Entry at accept time, so it uses the edited
                // text, not the value shown here. The returned task is not awaited.
                VirtualKeyboardVm.AcceptedCallback = x =>
                {
                    if (x == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    UpdateSpringBackEntryCommand.ExecuteAsync(node => node.SetBendAngleDegrees(VirtualKeyboardVm.Entry, _stringValueParser, _stringFormatter));
                };
                break;
            case 1:
                // A null display string becomes empty so the keyboard starts blank rather than
                // null.
                VirtualKeyboardVm.Entry = SelectedSpringBackEntry.SpringBackAngleDegrees ?? string.Empty;
                title += "Spring Angle";
                VirtualKeyboardVm.AcceptedCallback = x =>
                {
                    if (x == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    UpdateSpringBackEntryCommand.ExecuteAsync(node => node.SetSpringBackAngleDegrees(VirtualKeyboardVm.Entry, _stringValueParser, _stringFormatter));
                };
                break;
            // Any other column leaves Entry and AcceptedCallback as they were and sets an empty
            // title.
            default:
                break;
        }
        // All text is selected so the first key pressed replaces the current value.
        VirtualKeyboardVm.SelectAllText();
        VirtualKeyboardVm.Title = title;
    }
    private ITreeDataGridCellSelectionModel<T> GetGridCellSelection<T>(ITreeDataGridSource source)
        where T : class
    {
        // Throws when the source's selection is not a cell model; the constructor installs one, so
        // this holds for SpringBackGridSource.
        return source.Selection as ITreeDataGridCellSelectionModel<T> ?? throw new InvalidOperationException("Expected a cell selection model.");
    }

    /// <summary>
    /// A flat grid's row path has one element; for any other count, SelectedSpringBackEntry keeps
    /// its previous value. The keyboard is retargeted on every selection change, including
    /// deselection.
    /// </summary>
    private void SpringBack_CellSelectionChanged(object? sender, TreeDataGridCellSelectionChangedEventArgs<SpringBackNode> e)
    {
        using (_springbackLock.EnterScope())
        {
            var cellSelection = GetGridCellSelection<SpringBackNode>(SpringBackGridSource);
            var rowIndex = cellSelection.SelectedIndex.RowIndex;
            if (rowIndex.Count == 1)
            {
                var index = rowIndex[0];
                SelectedSpringBackEntry = SpringBackEntries[index];
            }
            var column = cellSelection.SelectedIndex.ColumnIndex;
            UpdateKeyboardSelection(column);
        }
    }
}
