/*
 * Lets the operator edit one bend on the shared TubeController and save copies of it as a part.
 * Activation calls CheckAndSaveTubeAsync and remembers the controller's current tube. It then
 * loads the manual file, or a default one-bend 90-degree tube, enables control and fills the
 * entries; deactivation reverses these steps and restores the remembered tube. Entry edits go
 * through SetBend as controller commands. The controller's StateChanged event comes back through
 * UpdateVms, which sets _blockVmEdits so its own writes to the entries are not sent back as edits.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Core.Parsing;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.VirtualKeyboard;
using Solsarel.M50.Desktop.Tech;
using Solsarel.M50.Desktop.ViewModels.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// Single Bend: one bend bent by hand. The bend lives in the manual program file (ManualTubePath),
/// which the part controller holds while this tab is shown, with the drive following it; the part
/// open before comes back when the tab is left. Create Part saves the bend, Quantity times, as a
/// new part in the programs folder.
/// </summary>
public partial class SingleBendVm : ViewModelBase
{
    private readonly TubeController _tubeController;
    private readonly IFileSerializationHandler<Tube> _tubeFiles;
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    private readonly IStringValueParser _stringValueParser;
    private readonly IStringFormatter _stringFormatter;
    private readonly IProfileFactory _profileFactory;
    /// <summary>
    /// Each dialog command asks its factory for a fresh dialog view model.
    /// </summary>
    private readonly IFactory<DieSetSelectionDialogVm> _dieSetSelectionDialogVmFactory;
    private readonly IFactory<MaterialProfileSelectionDialogVm> _materialProfileSelectionDialogVmFactory;
    private readonly IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> _materialSelectionDialogVmFactory;
    private readonly IFactory<AdjustDialogVm> _adjustDialogVmFactory;
    private readonly IFactory<SingleVirtualKeyboardEntryDialogVm> _entryDialogFactory;
    /// <summary>
    /// The tube held before activation; deactivation restores it, and Create Part replaces it with
    /// the new part.
    /// </summary>
    private Tube? _partTube;
    /// <summary>
    /// True only while UpdateVms writes the entries, so SetBend and the custom-flag handlers ignore
    /// changes made during that refresh.
    /// </summary>
    private bool _blockVmEdits;
    /// <summary>
    /// Number of bends Create Part writes; it stays at 1 or more because the Quantity callback
    /// accepts only positive whole numbers.
    /// </summary>
    private int _quantity = 1;

    [ObservableProperty] private bool _isSpringbackCustom;
    [ObservableProperty] private bool _isLoadAngleCustom;

    public SingleBendVm(TubeController tubeController, IFileSerializationHandler<Tube> tubeFiles, IFileService fileService,
        IDialogService dialogService, IStringValueParser stringValueParser, IStringFormatter stringFormatter,
        IProfileFactory profileFactory, BenderStatusVm benderStatusVm,
        IFactory<DieSetSelectionDialogVm> dieSetSelectionDialogVmFactory,
        IFactory<MaterialProfileSelectionDialogVm> materialProfileSelectionDialogVmFactory,
        IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> materialSelectionDialogVmFactory,
        IFactory<DieSetSelectionSummaryVm> dieSetSelectionSummaryVmFactory,
        IFactory<AdjustDialogVm> adjustDialogVmFactory,
        IFactory<SingleVirtualKeyboardEntryDialogVm> entryDialogFactory)
    {
        _tubeController = tubeController;
        _tubeFiles = tubeFiles;
        _fileService = fileService;
        _dialogService = dialogService;
        _stringValueParser = stringValueParser;
        _stringFormatter = stringFormatter;
        _profileFactory = profileFactory;
        _dieSetSelectionDialogVmFactory = dieSetSelectionDialogVmFactory;
        _materialProfileSelectionDialogVmFactory = materialProfileSelectionDialogVmFactory;
        _materialSelectionDialogVmFactory = materialSelectionDialogVmFactory;
        _adjustDialogVmFactory = adjustDialogVmFactory;
        _entryDialogFactory = entryDialogFactory;
        BenderStatus = benderStatusVm;
        DieSetSelection = dieSetSelectionSummaryVmFactory.Create();
        MaterialSelection = new TitledTextBoxEntryVm { Title = "Material", IsReadOnly = true };
        MaterialProfileSelection = new TitledTextBoxEntryVm { Title = "Profile", IsReadOnly = true };
        // Each entry's callback parses the text and sends one controller command for the current
        // bend. Springback and load angle start read-only until their custom flag is set.
        TargetAngleEntry = Entry("Bend Angle", false, value => SetBend(value, (number, angle) =>
            _tubeController.SetBendAngle(new TubeControllerBendCommandArgs<double> { BendNumber = number, Argument = angle })));
        SpringbackEntry = Entry("Springback", true, value => SetBend(value, (number, angle) =>
            _tubeController.SetBendOverrideSpringBackAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = number, Argument = angle })));
        LoadAngleEntry = Entry("Load Angle", true, value => SetBend(value, (number, angle) =>
            _tubeController.SetBendOverrideLoadAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = number, Argument = angle })));
        LengthEntry = Entry("Length", false, value => SetBend(value, (number, length) =>
            _tubeController.SetBendLength(new TubeControllerBendCommandArgs<double> { BendNumber = number, Argument = length })));
        // A zero, negative or unparsable quantity is ignored and the previous value is kept.
        QuantityEntry = Entry("Quantity", false, value =>
        {
            if (_stringValueParser.TryParseInt(value, out var quantity) && quantity > 0)
                _quantity = quantity;
        });
        QuantityEntry.Value = _quantity.ToString();
    }

    /// <summary>The manual program file, as App sets it from the path provider.</summary>
    public string ManualTubePath { get; set; } = string.Empty;

    /// <summary>Where Create Part saves the new part.</summary>
    public string LocalProgramsRootDirectoryPath { get; set; } = string.Empty;

    public BenderStatusVm BenderStatus { get; }
    public DieSetSelectionSummaryVm DieSetSelection { get; }
    public TitledTextBoxEntryVm MaterialSelection { get; }
    public TitledTextBoxEntryVm MaterialProfileSelection { get; }
    public TitledTextBoxEntryVm TargetAngleEntry { get; }
    public TitledTextBoxEntryVm SpringbackEntry { get; }
    public TitledTextBoxEntryVm LoadAngleEntry { get; }
    public TitledTextBoxEntryVm LengthEntry { get; }
    public TitledTextBoxEntryVm QuantityEntry { get; }

    public override void BindView()
    {
        base.BindView();
        BenderStatus.BindView();
        // The StateChanged subscription follows view binding, and UnbindView removes it before
        // unbinding the status child.
        _tubeController.StateChanged += TubeControllerOnStateChanged;
    }

    public override void UnbindView()
    {
        _tubeController.StateChanged -= TubeControllerOnStateChanged;
        BenderStatus.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // The part's tube is captured after CheckAndSaveTubeAsync and before SetTube replaces it
        // with the manual tube.
        await _tubeController.CheckAndSaveTubeAsync();
        _partTube = _tubeController.ActiveState.Tube;

        // If the file is missing, or loading yields null, a one-bend 90-degree tube named Single
        // Bend is used instead.
        var manualTube = _fileService.FileExists(ManualTubePath) ? await _tubeFiles.LoadAsync(ManualTubePath) : null;
        manualTube ??= new Tube { Name = "Single Bend", Bends = [new TubeBend { BendNumber = 1, BendAngleDegrees = 90 }] };
        // Set in both cases so the tube in the controller carries the manual program path.
        manualTube.FileInfo = new FileInfo(ManualTubePath);
        await _tubeController.SetTube(manualTube);
        // Control is enabled only once the manual tube is in place.
        await _tubeController.EnableControl(true);
        await BenderStatus.OnActivatedAsync();
        // Fills the entries from the current state directly instead of waiting for a StateChanged
        // event.
        UpdateVms(_tubeController.ActiveState);
    }

    public override async Task OnDeactivatedAsync()
    {
        await BenderStatus.OnDeactivatedAsync();
        // Control is disabled and CheckAndSaveTubeAsync runs on the manual tube before the
        // remembered part goes back.
        await _tubeController.EnableControl(false);
        await _tubeController.CheckAndSaveTubeAsync();
        // If no tube was open at activation, the manual tube stays in the controller.
        if (_partTube != null)
            await _tubeController.SetTube(_partTube);
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Setting the flag true only unlocks the entry, and the value is sent when the entry changes.
    /// Clearing it sends a null springback override for bend 1, unless UpdateVms is mirroring
    /// controller state.
    /// </summary>
    partial void OnIsSpringbackCustomChanged(bool value)
    {
        SpringbackEntry.IsReadOnly = !value;
        if (!_blockVmEdits && !value)
            _ = _tubeController.SetBendOverrideSpringBackAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = 1, Argument = null });
    }

    /// <summary>
    /// Works the same way as the springback flag, for the load angle override.
    /// </summary>
    partial void OnIsLoadAngleCustomChanged(bool value)
    {
        LoadAngleEntry.IsReadOnly = !value;
        if (!_blockVmEdits && !value)
            _ = _tubeController.SetBendOverrideLoadAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = 1, Argument = null });
    }

    [RelayCommand]
    private async Task SelectMaterial()
    {
        var dialog = _materialSelectionDialogVmFactory.Create();
        dialog.Title = "Select Material";
        await _dialogService.ShowDialogAsync(dialog);
        // Any result other than Cancel applies the choice; with nothing selected, null is passed,
        // which is what ClearSelections uses to clear.
        if (dialog.Result != MessageBoxDialogResult.Cancel)
            await _tubeController.SetTubeMaterial(dialog.Selected?.Material);
    }

    [RelayCommand]
    private async Task SelectMaterialProfile()
    {
        var dialog = _materialProfileSelectionDialogVmFactory.Create();
        dialog.Title = "Select Profile";
        // The profile list is filtered by the default die set's encoded profile, and the die set
        // list by the current profile, so each choice narrows the other.
        dialog.MaterialProfileSelectionFilterVm.ApplyFilterFromEncodedProfile(_tubeController.ActiveState.DefaultDieSet?.EncodedProfile);
        await _dialogService.ShowDialogAsync(dialog);
        if (dialog.Result != MessageBoxDialogResult.Cancel)
            await _tubeController.SetTubeMaterialProfile(dialog.Selected);
    }

    [RelayCommand]
    private async Task SelectDieSet()
    {
        var dialog = _dieSetSelectionDialogVmFactory.Create();
        dialog.Title = "Select Die Set";
        dialog.DieSetSelectionFilterVm.ApplyFilterFromEncodedProfile(_tubeController.ActiveState.Profile?.EncodedProfile);
        await _dialogService.ShowDialogAsync(dialog);
        if (dialog.Result == MessageBoxDialogResult.Cancel)
            return;

        // The die set is applied even when it does not match the profile; a mismatch only shows
        // the warning icon.
        var (matches, _) = await DieSetHelpers.DieSetAndMaterialAreCompatible(_dialogService, _profileFactory, dialog.Selected, _tubeController.ActiveState.Profile, true);
        DieSetSelection.ShowWarningIcon = !matches;
        await _tubeController.SetTubeDefaultDieSet(dialog.Selected);
    }

    [RelayCommand]
    private async Task ClearSelections()
    {
        // Passing null to each setter clears material, profile and default die set.
        await _tubeController.SetTubeMaterial(null);
        await _tubeController.SetTubeMaterialProfile(null);
        await _tubeController.SetTubeDefaultDieSet(null);
    }

    /// <summary>The Adjust dialog for the single bend; an adjusted springback becomes its custom springback.</summary>
    [RelayCommand]
    private async Task Adjust()
    {
        var state = _tubeController.ActiveState;
        // With no current bend the command does nothing.
        if (state.Bend is null)
            return;

        var dialog = _adjustDialogVmFactory.Create();
        dialog.DieSet = state.BendDieSet;
        dialog.Material = state.Material;
        dialog.Profile = state.Profile;
        // Target and measured angles start equal, and both springback fields start at the current
        // springback, so the dialog opens with nothing changed.
        dialog.TargetBendAngle = state.Bend.BendAngleDegrees;
        dialog.MeasuredBendAngle = state.Bend.BendAngleDegrees;
        dialog.StartingSpringAngle = state.SpringAngle;
        dialog.AdjustedSpringAngle = state.SpringAngle;
        await _dialogService.ShowDialogAsync(dialog);

        // Both Adjust Bend and Adjust Part write the adjusted springback as this bend's override;
        // any other result leaves the override as it was.
        if (dialog.Result is AdjustDialogResult.AdjustBend or AdjustDialogResult.AdjustPart)
            await _tubeController.SetBendOverrideSpringBackAngle(new TubeControllerBendCommandArgs<double?> { BendNumber = state.Bend.BendNumber, Argument = dialog.AdjustedSpringAngle });
        // Runs for every dialog result, including Cancel.
        await _tubeController.RebuildStateParameters();
    }

    /// <summary>Saves the bend, Quantity times, as a new part in the programs folder.</summary>
    [RelayCommand]
    private async Task CreatePart()
    {
        var manualTube = _tubeController.ActiveState.Tube;
        if (manualTube is null)
            return;

        var entry = _entryDialogFactory.Create();
        entry.EntryVm.Title = "Part Name";
        await _dialogService.ShowDialogAsync(entry);
        // Closing the dialog without Okay, or a name that CheckNewFile does not let proceed, stops
        // here with nothing saved.
        var name = entry.EntryText.Trim();
        var operations = new FileOperations(_fileService);
        // The new file always takes the first listed tube extension.
        var extension = ApplicationConstants.TubeFileExtensions[0];
        if (entry.Result != MessageBoxDialogResult.Okay
            || !await _dialogService.ProceedAsync(operations.CheckNewFile(LocalProgramsRootDirectoryPath, name, extension, true)))
            return;

        // The part replaces all bends with copies of the manual tube's first bend, numbered 1 to
        // Quantity; for example, Quantity 3 gives bends 1, 2 and 3 with identical settings.
        var part = manualTube.GetDeepCopy();
        part.Name = name;
        part.Description = string.Empty;
        part.Bends = Enumerable.Range(1, _quantity).Select(number =>
        {
            var bend = manualTube.Bends[0].GetDeepCopy();
            bend.BendNumber = number;
            return bend;
        }).ToList();
        // The copy gets the current schema version and a UTC modification time before it is saved.
        part.SchemaVersion = Tube.CurrentSchemaVersion;
        part.LastModified = DateTime.UtcNow;
        // The path is built from the same root, name and extension that CheckNewFile was given.
        var path = operations.PathFor(LocalProgramsRootDirectoryPath, name, extension);
        part.FileInfo = new FileInfo(path);
        await _tubeFiles.SaveAsync(part, path);
        // The new part is the one the Part workspace shows once this tab is left.
        _partTube = part;
    }

    /// <summary>
    /// Builds a centered entry with a decimal keyboard whose ChangedCallback receives the new text.
    /// </summary>
    private TitledTextBoxEntryVm Entry(string title, bool readOnly, Action<string> changed) => new()
    {
        Title = title,
        VirtualKeyboardTag = new VirtualKeyboardTag { KeyboardType = VirtualKeyboardType.DecimalMetric },
        CenterContent = true,
        IsReadOnly = readOnly,
        ChangedCallback = changed
    };

    /// <summary>Text that does not parse changes nothing.</summary>
    private void SetBend(string text, Func<int, double, Task> apply)
    {
        // Commands go to whichever bend is current. Nothing is sent during an UpdateVms refresh or
        // when there is no current bend.
        var bend = _tubeController.ActiveState.Bend;
        if (_blockVmEdits || bend is null || !_stringValueParser.TryParseDouble(text, out var value))
            return;

        _ = apply(bend.BendNumber, value);
    }

    private void TubeControllerOnStateChanged(object? sender, TubeControllerState e)
    {
        // StateChanged may arrive off the UI thread; those updates are posted to it, while
        // UI-thread ones are applied at once.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => UpdateVms(e));
            return;
        }
        UpdateVms(e);
    }

    private void UpdateVms(TubeControllerState state)
    {
        // Held for the whole refresh so the entry callbacks and flag handlers treat these writes
        // as display only; for example, setting IsSpringbackCustom false here must not send a null
        // override.
        _blockVmEdits = true;
        MaterialSelection.Value = state.Material?.Name ?? "Select Material";
        MaterialProfileSelection.Value = state.Profile?.FullDescription ?? "Select Profile";
        DieSetSelection.DieSet = state.DefaultDieSet;
        // With no current bend, angle and length show 0.
        TargetAngleEntry.Value = _stringFormatter.FormatAngle(state.Bend?.BendAngleDegrees ?? 0);
        SpringbackEntry.Value = _stringFormatter.FormatAngle(state.SpringAngle);
        // The custom flags follow the controller's override state, and through their handlers they
        // also set each entry's read-only state.
        IsSpringbackCustom = state.OverrideSpringAngle;
        LoadAngleEntry.Value = _stringFormatter.FormatAngle(state.LoadAngle);
        IsLoadAngleCustom = state.OverrideLoadAngle;
        LengthEntry.Value = _stringFormatter.FormatLength(state.Bend?.Length ?? 0);
        _blockVmEdits = false;
    }
}
