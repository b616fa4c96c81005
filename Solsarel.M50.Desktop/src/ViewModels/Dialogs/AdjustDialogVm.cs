/*
 * Runs a dialog where the operator enters a measured bend angle, sees an adjusted springback
 * derived from the target angle and the starting springback, and picks a result before the dialog
 * closes. On activation it loads the die set's pressure screw position and the
 * die-set/material/profile parameters from the die set service, writes them into the text-box view
 * models, then fills a grid of springback entries. Edits to the screw, nut and load-angle boxes
 * are parsed and then saved through commands without awaiting. Selecting a grid cell points the
 * virtual keyboard at the selected entry's bend or spring angle. A flag mutes the text-box
 * handlers during programmatic writes, and a lock guards the entry collection and the grid
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Collections;
using Solsarel.Core.Dialog;
using Solsarel.Core.Extensions;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Bender;
using Avalonia.Controls.Selection;
using Microsoft.Extensions.Logging;
using Array = System.Array;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class AdjustDialogVm : DialogViewModelBase
{
    private readonly IDieSetService _dieSetService;
    private readonly IStringFormatter _stringFormatter;
    private readonly IStringValueParser _stringValueParser;
    private readonly ILogger<AdjustDialogVm> _logger;

    /// <summary>
    /// While true, every text-box ChangedCallback handler returns at once. UpdateVms and
    /// UpdateSpringBackEntry set it around their own writes, so those writes are not treated as
    /// operator input and saved again.
    /// </summary>
    private bool _blockVmUpdates;
    
    /// <summary>
    /// The generated SelectedSpringBackEntry property re-evaluates CanExecute for the adjust and
    /// delete entry commands, because both require a selected node.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AdjustSpringBackEntryCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteSpringBackEntryCommand))]
    private SpringBackNode? _selectedSpringBackEntry;

    /// <summary>
    /// Set only by Okay, AdjustBend or AdjustPart, each time immediately before CloseDialog.
    /// </summary>
    public AdjustDialogResult Result { get; private set; }
    public List<SpringBackEntry> ResultSpringBackList { get; set; }
    public DieSetMaterialProfileParameters? DieSetMaterialProfileParameters { get; set; }
    public DieSetPressureScrewPosition? DieSetPressureScrewPosition { get; set; }
    public TitledTextBoxEntryVm MeasuredBendAngleVm { get; }
    public TitledTextBoxEntryVm TargetBendAngleVm { get; }
    public TitledTextBoxEntryVm StartingSpringBackVm { get; }
    public TitledTextBoxEntryVm AdjustedSpringBackVm { get; }
    public RangeObservableCollection<SpringBackNode> SpringBackEntries { get; init; } = [];
    public DieSet? DieSet { get; set; }
    public Material? Material { get; set; }
    public MaterialProfileEntity? Profile { get; set; }
    public FlatTreeDataGridSource<SpringBackNode> SpringBackGridSource { get; }
    public TitledTextBoxEntryVm ScrewPositionVm { get; }
    public TitledTextBoxEntryVm ScrewNutPositionVm { get; }
    public TitledTextBoxEntryVm LoadAngleDegreesVm { get; }
    /// <summary>
    /// These four angles are read by UpdateVms during activation, so they must be assigned before
    /// OnActivatedAsync for the boxes to show them. MeasuredBendAngle and AdjustedSpringAngle are
    /// later rewritten by OnMeasuredBendAngleChanged.
    /// </summary>
    public double TargetBendAngle { get; set; }
    public double StartingSpringAngle { get; set; }
    public double AdjustedSpringAngle { get; set; }
    public double MeasuredBendAngle { get; set; }
    public VirtualKeyboardVm VirtualKeyboardVm { get; }
    /// <summary>
    /// Held while SpringBackEntries is rebuilt, while the grid selection is set, and while a
    /// selection change is handled, so these steps do not interleave.
    /// </summary>
    private readonly System.Threading.Lock _springbackLock = new();

    public AdjustDialogVm(IDieSetService dieSetService,
        IStringValueParser stringValueParser,
        IStringFormatter stringFormatter,
        VirtualKeyboardVm virtualKeyboardVm,
        ILogger<AdjustDialogVm>? logger = null)
    {
        _dieSetService = dieSetService;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _logger = logger;
        VirtualKeyboardVm = virtualKeyboardVm;
        // The dialog keyboard is a numpad, while each text box carries its own Numeric tag.
        VirtualKeyboardVm.VirtualKeyboardType = VirtualKeyboardType.Numpad;
        // Screw, nut, load angle and measured angle are the only editable boxes; each has a
        // handler that parses and applies the typed text.
        ScrewPositionVm = new TitledTextBoxEntryVm
        {
            Title = "Screw Position", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true, 
            ChangedCallback = OnScrewPositionChanged,
        };

        ScrewNutPositionVm = new TitledTextBoxEntryVm
        {
            Title = "Screw Nut", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true, 
            ChangedCallback = OnScrewNutPositionChanged,
        };
        
        LoadAngleDegreesVm = new TitledTextBoxEntryVm
        {
            Title = "Load Angle", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true ,
            ChangedCallback = OnLoadAngleChanged,
        };
        
        MeasuredBendAngleVm = new TitledTextBoxEntryVm
        {
            Title = "Measured Angle",
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true,
            ChangedCallback = OnMeasuredBendAngleChanged
        };
        // Bend angle, springback and adjusted springback are read-only displays with no handler;
        // their text comes only from UpdateVms and OnMeasuredBendAngleChanged.
        TargetBendAngleVm = new TitledTextBoxEntryVm
        {
            Title = "Bend Angle", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true ,
            IsReadOnly = true
        };
        
        StartingSpringBackVm = new TitledTextBoxEntryVm
        {
            Title = "Springback", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric }, 
            CenterContent = true ,
            IsReadOnly = true
        };
        
        AdjustedSpringBackVm = new TitledTextBoxEntryVm
        {
            Title = "Adjusted", 
            VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.Numeric },
            CenterContent = true ,
            IsReadOnly = true
        };

        // Column sorting is disabled so the grid keeps the BendAngle order set by
        // ClearAndAddSpringBackEntries. SetSelectedNode depends on that order when it turns a node
        // into a row index.
        SpringBackGridSource = new FlatTreeDataGridSource<SpringBackNode>(SpringBackEntries)
        {
            Columns =
            {
                new TemplateColumn<SpringBackNode>("Bend Angle", "BendAngleCell")
                {
                    Options = { CanUserSortColumn = false },
                },
                new TemplateColumn<SpringBackNode>("Spring Angle", "SpringAngleCell")
                {
                    Options = { CanUserSortColumn = false }
                },
            },
        };
        
        // A cell selection model replaces row selection so that the selected column decides which
        // value the keyboard edits: 0 edits the bend angle and 1 edits the spring angle.
        SpringBackGridSource.Selection = new TreeDataGridCellSelectionModel<SpringBackNode>(SpringBackGridSource);
        SpringBackGridSource.CellSelection!.SelectionChanged += SpringBack_CellSelectionChanged;
    }

    /// <summary>
    /// The screw position needs only DieSet, but the parameters need DieSet, Material and Profile
    /// together. UpdateVms runs after both loads so the boxes show the loaded values. The grid is
    /// then filled with Guid.Empty, so no row starts selected.
    /// </summary>
    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();

        if (DieSet is not null)
        {
            DieSetPressureScrewPosition = await _dieSetService.GetDieSetPressureScrewPositionAsync(DieSet);
        }

        if (DieSet is not null && Material is not null && Profile is not null)
        {
            DieSetMaterialProfileParameters =
                await _dieSetService.GetDieSetMaterialProfileParametersAsync(DieSet, Material, Profile);
        }
        
        UpdateVms();
        await PopulateSpringBackEntriesAsync(Guid.Empty);
    }

    /// <summary>
    /// Writes current values into every text box while _blockVmUpdates is set.
    /// </summary>
    private void UpdateVms()
    {
        _blockVmUpdates = true;
        TargetBendAngleVm.Value = _stringFormatter.FormatAngle(TargetBendAngle);
        StartingSpringBackVm.Value = _stringFormatter.FormatAngle(StartingSpringAngle);
        AdjustedSpringBackVm.Value = _stringFormatter.FormatAngle(AdjustedSpringAngle);
        MeasuredBendAngleVm.Value = _stringFormatter.FormatAngle(MeasuredBendAngle);

        if (DieSetPressureScrewPosition is not null)
        {
            // The screw value is rounded and formatted with denominator 6, the same way
            // OnScrewPositionChanged echoes typed input. Without a stored position, both boxes
            // show "0".
            ScrewPositionVm.Value = DieSetPressureScrewPosition.Screw
                .RoundToFraction(6)
                .ToFractionWithDenominator(6, "0.0#####")!;
            ScrewNutPositionVm.Value = DieSetPressureScrewPosition.Nut.ToString();
        }
        else
        {
            ScrewPositionVm.Value = "0";
            ScrewNutPositionVm.Value = "0";
        }

        // Shows 0 when no parameters were loaded.
        LoadAngleDegreesVm.Value = _stringFormatter.FormatAngle(DieSetMaterialProfileParameters?.LoadAngleDegrees ?? 0);

        _blockVmUpdates = false;
    }

    /// <summary>
    /// Returns without touching the grid when parameters are missing. Otherwise it loads the
    /// entries, wraps each one in a node, replaces the collection and reselects the row whose entry
    /// Guid matches; Guid.Empty clears the selection.
    /// </summary>
    [RelayCommand]
    private async Task PopulateSpringBackEntriesAsync(Guid selectedGuid)
    {
        if (DieSetMaterialProfileParameters is null)
        {
            return;
        }

        var entries = await _dieSetService.GetSpringBackEntriesAsync(DieSetMaterialProfileParameters);

        // Select is lazy, so the nodes are only built when OrderBy enumerates them inside the lock
        // in ClearAndAddSpringBackEntries.
        var nodes = entries.Select(x =>
        {
            var node = new SpringBackNode();
            node.SetSpringBack(x, _stringFormatter);
            return node;
        });
        
        ClearAndAddSpringBackEntries(nodes);
        SetSelectedNode(selectedGuid);
    }

    private void ClearAndAddSpringBackEntries(IEnumerable<SpringBackNode> nodes)
    {
        using var springbackScope = _springbackLock.EnterScope();

        SpringBackEntries.Clear();
        // Sorts ascending by BendAngle, and a node without an entry counts as 0. For example,
        // entries at 90, 45 and 120 show as 45, 90, 120.
        SpringBackEntries.AddRange(nodes.OrderBy(x => x.SpringBackEntry?.BendAngle ?? 0));
    }

    /// <summary>
    /// Selects the Spring Angle cell (column 1) of the row matching the Guid, or clears the
    /// selection when the Guid is empty or no row matches.
    /// </summary>
    private void SetSelectedNode(Guid springBackEntryGuid)
    {
        using var springbackScope = _springbackLock.EnterScope();

        if (springBackEntryGuid == Guid.Empty)
        {
            ClearGridSelection(SpringBackGridSource);
            return;
        }

        var node = FindSpringBackNode(SpringBackEntries, springBackEntryGuid);
        
        if (node is null)
        {
            ClearGridSelection(SpringBackGridSource);
            return;
        }

        var selection = new CellIndex
        {
            RowIndex = new IndexPath(SpringBackEntries.FindIndex(x => x == node)),
            ColumnIndex = 1,
        };

        // A failure to set the selection is logged at debug level and swallowed, so a refresh
        // still completes without a selected row.
        try
        {
            GetGridCellSelection<SpringBackNode>(SpringBackGridSource).SelectedIndex = selection;
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "Failed to set grid selection for spring back entry in adjust dialog");
        }
    }
    
    /// <summary>
    /// Linear search by entry Guid. It expects every node's SpringBackEntry to be set and returns
    /// null for Guid.Empty without scanning.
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
    /// Resets the cell index to its default and clears SelectedSpringBackEntry, which also disables
    /// the adjust and delete entry commands.
    /// </summary>
    private void ClearGridSelection(ITreeDataGridSource source)
    {
        GetGridCellSelection<SpringBackNode>(source).SelectedIndex = default;
        SelectedSpringBackEntry = null;
    }
    
    [RelayCommand]
    private void Okay()
    {
        Result = AdjustDialogResult.Okay;
        CloseDialog();
    }

    /// <summary>
    /// Enabled only once the adjusted springback differs from the starting one. For example, with
    /// target 90 and starting 2, a measured 90 gives adjusted 2 and the command stays disabled,
    /// while a measured 88 gives adjusted 4 and enables it.
    /// </summary>
    private bool CanAdjust()
    {
        return !AdjustedSpringAngle.FuzzyEquals(StartingSpringAngle);
    }
    
    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void AdjustBend()
    {
        Result = AdjustDialogResult.AdjustBend;
        CloseDialog();
    }

    [RelayCommand(CanExecute = nameof(CanAdjust))]
    private void AdjustPart()
    {
        Result = AdjustDialogResult.AdjustPart;
        CloseDialog();
    }

    private bool CanUpdateOrDeleteSpringBackEntry()
    {
        return SelectedSpringBackEntry is not null && DieSetMaterialProfileParameters is not null;
    }

    /// <summary>
    /// After the delete, the grid is reloaded with nothing selected, because the deleted row no
    /// longer exists.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanUpdateOrDeleteSpringBackEntry))]
    private async Task DeleteSpringBackEntry()
    {
        if (SelectedSpringBackEntry?.SpringBackEntry is null)
        {
            return;
        }

        await _dieSetService.DeleteSpringBackEntryAsync(SelectedSpringBackEntry.SpringBackEntry);
        await PopulateSpringBackEntriesAsync(Guid.Empty);
    }

    /// <summary>
    /// Creates an entry at the current target bend angle, linked to the loaded parameters by both
    /// Id and Guid. After the insert it reselects the entry by newEntry.Guid, so that Guid must be
    /// set by the time the insert returns.
    /// </summary>
    [RelayCommand]
    private async Task AddSpringBackEntry()
    {
        if(DieSetMaterialProfileParameters is null)
        {
            return;
        }
        
        var newEntry = new SpringBackEntry
        {
            DieSetMaterialProfileParametersId = DieSetMaterialProfileParameters.Id,
            DieSetMaterialProfileParametersGuid = DieSetMaterialProfileParameters.Guid,
            BendAngle = TargetBendAngle,
        };

        await _dieSetService.InsertSpringBackEntryAsync(newEntry);
        await PopulateSpringBackEntriesAsync(newEntry.Guid);
    }

    [RelayCommand(CanExecute = nameof(CanUpdateOrDeleteSpringBackEntry))]
    private async Task AdjustSpringBackEntry()
    {
        if(DieSetMaterialProfileParameters is null || 
           SelectedSpringBackEntry?.SpringBackEntry is null)
        {
            return;
        }
        // Stores the adjusted springback on the selected entry, saves it, and reloads the grid.
        // The reload builds new nodes, so the selection is restored by Guid rather than by keeping
        // the old node.
        SelectedSpringBackEntry.SpringBackEntry.SpringAngle = AdjustedSpringAngle;
        await _dieSetService.UpdateSpringBackEntryAsync(SelectedSpringBackEntry.SpringBackEntry);
        await PopulateSpringBackEntriesAsync(SelectedSpringBackEntry.SpringBackEntry.Guid);
    }

    /// <summary>
    /// Saves the in-memory screw and nut values. It does nothing without a die set or a position
    /// object.
    /// </summary>
    [RelayCommand]
    private async Task UpdateDieSetPressureScrewPosition()
    {
        if (DieSet is null || DieSetPressureScrewPosition is null)
        {
            return;
        }
        
        await _dieSetService.SetDieSetPressureScrewPositionAsync(DieSet, DieSetPressureScrewPosition);
    }

    /// <summary>
    /// Parses the typed nut value as an int. Before parsing, a default position object is created
    /// if none exists, so the first edit on a die set with no stored position has something to
    /// write into.
    /// </summary>
    private void OnScrewNutPositionChanged(string? obj)
    {
        if (_blockVmUpdates || DieSet is null)
        {
            return;
        }
        
        DieSetPressureScrewPosition ??= new DieSetPressureScrewPosition();
        if (!_stringValueParser.TryParseInt(obj, out var nut))
        {
            return;
        }

        // An unchanged value is not saved again. If writing back the normalized text raises this
        // handler again, this check stops the second pass.
        if (nut == DieSetPressureScrewPosition.Nut)
        {
            return;
        }
        
        DieSetPressureScrewPosition.Nut = nut;
        ScrewNutPositionVm.Value = nut.ToString();
        // The save runs without being awaited, so the handler returns before it completes.
        _ = UpdateDieSetPressureScrewPositionCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Same flow as the nut handler, but it parses a double, compares with FuzzyEquals, and
    /// redisplays the value in the same denominator-6 format as UpdateVms.
    /// </summary>
    private void OnScrewPositionChanged(string? obj)
    {
        if (_blockVmUpdates || DieSet is null)
        {
            return;
        }
        
        DieSetPressureScrewPosition ??= new DieSetPressureScrewPosition();
        if (!_stringValueParser.TryParseDouble(obj, out var position))
        {
            return;
        }

        if (position.FuzzyEquals(DieSetPressureScrewPosition.Screw))
        {
            return;
        }
        
        DieSetPressureScrewPosition.Screw = position;
        ScrewPositionVm.Value = position.RoundToFraction(6).ToFractionWithDenominator(6, "0.0#####")!; 
        _ = UpdateDieSetPressureScrewPositionCommand.ExecuteAsync(null);
    }
    
    [RelayCommand]
    private async Task UpdateDieSetMaterialProfileParameters(DieSetMaterialProfileParameters parameters)
    {
        await _dieSetService.UpdateDieSetMaterialProfileParametersAsync(parameters);
    }

    /// <summary>
    /// Only acts when parameters are loaded. The new load angle is written onto the loaded
    /// parameters object, which is then saved through the command without being awaited.
    /// </summary>
    private void OnLoadAngleChanged(string? obj)
    {
        if (_blockVmUpdates || DieSetMaterialProfileParameters is null)
        {
            return;
        }
        
        if (!_stringValueParser.TryParseDouble(obj, out var loadAngle))
        {
            return;
        }

        if (loadAngle.FuzzyEquals(DieSetMaterialProfileParameters.LoadAngleDegrees))
        {
            return;
        }
        
        DieSetMaterialProfileParameters.LoadAngleDegrees = loadAngle;
        _ = UpdateDieSetMaterialProfileParametersCommand.ExecuteAsync(DieSetMaterialProfileParameters);
    }

    /// <summary>
    /// Recomputes the adjusted springback as starting + (target − measured). For example, target
    /// 90, measured 92 and starting 1.5 give −2 + 1.5 = −0.5.
    /// </summary>
    private void OnMeasuredBendAngleChanged(string? obj)
    {
        if (_blockVmUpdates)
        {
            return;
        }
        
        if (!_stringValueParser.TryParseDouble(obj, out var measuredAngle))
        {
            return;
        }

        if (measuredAngle.FuzzyEquals(MeasuredBendAngle))
        {
            return;
        }
        
        MeasuredBendAngle = measuredAngle;
        var newSpringBack = TargetBendAngle - MeasuredBendAngle;
        
        AdjustedSpringAngle = StartingSpringAngle + newSpringBack;
        AdjustedSpringBackVm.Value = _stringFormatter.FormatAngle(AdjustedSpringAngle);
        
        // CanAdjust reads plain properties that raise no change events, so both adjust commands
        // must be told to re-query it here.
        AdjustBendCommand.NotifyCanExecuteChanged();
        AdjustPartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs the given edit on the selected node with the text-box handlers muted, saves that node's
    /// entry, and reloads the grid with the same entry reselected by Guid.
    /// </summary>
    [RelayCommand]
    private async Task UpdateSpringBackEntry(Action<SpringBackNode> updateAction)
    {
        if(SelectedSpringBackEntry?.SpringBackEntry is null)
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
    /// With no selected entry or a negative column, it blanks the keyboard and removes its accept
    /// callback, so accepting changes nothing.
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
                // The callback reads VirtualKeyboardVm.Entry when the keyboard is accepted, not
                // when the cell was selected. Any result other than Cancel parses that text into
                // the node and saves it.
                VirtualKeyboardVm.AcceptedCallback = x =>
                {
                    if (x == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    _ = UpdateSpringBackEntryCommand.ExecuteAsync(node =>
                    {
                        node.SetBendAngleDegrees(VirtualKeyboardVm.Entry, _stringValueParser, _stringFormatter);
                    });
                };
                break;
            case 1:
                // Column 1 mirrors column 0 but edits the spring angle of the selected entry.
                VirtualKeyboardVm.Entry = SelectedSpringBackEntry.SpringBackAngleDegrees ?? string.Empty;
                title += "Spring Angle";
                VirtualKeyboardVm.AcceptedCallback = x =>
                {
                    if (x == MessageBoxDialogResult.Cancel)
                    {
                        return;
                    }
                    _ = UpdateSpringBackEntryCommand.ExecuteAsync(node =>
                    {
                        node.SetSpringBackAngleDegrees(VirtualKeyboardVm.Entry, _stringValueParser, _stringFormatter);
                    });
                };
                break;
        }

        VirtualKeyboardVm.SelectAllText();
        VirtualKeyboardVm.Title = title;
    }

    /// <summary>
    /// Throws unless the source uses a cell selection model of the given type; the constructor
    /// installs one for the springback grid.
    /// </summary>
    private ITreeDataGridCellSelectionModel<T> GetGridCellSelection<T>(ITreeDataGridSource source)
        where T : class
    {
        return source.Selection as ITreeDataGridCellSelectionModel<T>
               ?? throw new InvalidOperationException("Expected a cell selection model.");
    }

    /// <summary>
    /// A one-element row path means a row is selected, and that row's node becomes
    /// SelectedSpringBackEntry. With any other path the previous selection is kept. In both cases
    /// the keyboard is then retargeted to the selected column.
    /// </summary>
    private void SpringBack_CellSelectionChanged(object? sender,
        TreeDataGridCellSelectionChangedEventArgs<SpringBackNode> e)
    {
        using var springbackScope = _springbackLock.EnterScope();

        var selection = GetGridCellSelection<SpringBackNode>(SpringBackGridSource);
        var path = selection.SelectedIndex.RowIndex;

        if (path.Count == 1)
        {
            var currentRow = path[0];
            SelectedSpringBackEntry = SpringBackEntries[currentRow];
        }

        var column = selection.SelectedIndex.ColumnIndex;
        UpdateKeyboardSelection(column);
    }
}
