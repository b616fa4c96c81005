/*
 * Gathers a material, a die set and a material profile, then edits the stored stock parameters for
 * that combination. The material and die set come from selection dialogs and are shown in
 * read-only summary boxes; the profile is the selection of the embedded
 * MaterialProfileSelectionFilterVm. EditParametersCommand can run only with all three, and its
 * CanExecute is raised again when the material or die set changes or the filter's selected node
 * changes. The filter is bound, activated and deactivated with this view model, nested inside its
 * own calls.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;
using VirtualKeyboard = Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

/// <summary>
/// Entry to the stock parameters of one die set × material × profile: the material and die set
/// are picked through dialogs, the profile in the embedded filter. Edit gets (or creates) the
/// parameters, opens the edit dialog, which keeps the springback rows itself, and on Okay stores
/// the parameters.
/// </summary>
public partial class DieSetStockParametersManagementVm : ViewModelBase
{
    private readonly IDialogService _dialogService;
    private readonly IDieSetService _dieSetService;
    private readonly IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> _materialSelectionDialogVmFactory;
    private readonly IFactory<DieSetSelectionDialogVm> _dieSetSelectionDialogVmFactory;
    private readonly IFactory<DieSetStockParametersEditDialogVm> _editDialogVmFactory;

    /// <summary>
    /// Changing the material or the die set re-evaluates whether EditParameters can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditParametersCommand))]
    private Material? _material;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditParametersCommand))]
    private DieSet? _dieSet;

    public TitledTextBoxEntryVm MaterialSelection { get; }
    public TitledTextBoxEntryVm DieSetSelection { get; }
    public MaterialProfileSelectionFilterVm Filter { get; }

    public DieSetStockParametersManagementVm(IDialogService dialogService, IDieSetService dieSetService,
        MaterialProfileSelectionFilterVm filter,
        IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> materialSelectionDialogVmFactory,
        IFactory<DieSetSelectionDialogVm> dieSetSelectionDialogVmFactory,
        IFactory<DieSetStockParametersEditDialogVm> editDialogVmFactory)
    {
        _dialogService = dialogService;
        _dieSetService = dieSetService;
        _materialSelectionDialogVmFactory = materialSelectionDialogVmFactory;
        _dieSetSelectionDialogVmFactory = dieSetSelectionDialogVmFactory;
        _editDialogVmFactory = editDialogVmFactory;
        Filter = filter;

        MaterialSelection = Summary("Material");
        DieSetSelection = Summary("Die Set");
    }

    /// <summary>
    /// Read-only boxes with no virtual keyboard: they only show what the dialogs picked.
    /// </summary>
    private static TitledTextBoxEntryVm Summary(string title) => new()
    {
        Title = title,
        VirtualKeyboardTag = new() { KeyboardType = VirtualKeyboard.VirtualKeyboardType.None },
        CenterContent = true,
        IsReadOnly = true
    };

    public override void BindView()
    {
        base.BindView();
        Filter.BindView();
        // The handler is attached after the filter is bound and detached before it is unbound,
        // mirroring the order in UnbindView.
        Filter.PropertyChanged += FilterOnPropertyChanged;
    }

    public override void UnbindView()
    {
        Filter.PropertyChanged -= FilterOnPropertyChanged;
        Filter.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await Filter.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        await Filter.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void FilterOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the selected material profile node affects CanEditParameters among the
        // filter's properties.
        if (e.PropertyName == nameof(MaterialProfileSelectionFilterVm.SelectedMaterialProfileNode))
            EditParametersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A cleared material or die set shows as empty text.
    /// </summary>
    partial void OnMaterialChanged(Material? value) => MaterialSelection.Value = value?.Name ?? string.Empty;

    partial void OnDieSetChanged(DieSet? value) => DieSetSelection.Value = value?.FullDescription ?? string.Empty;

    [RelayCommand]
    private async Task SelectMaterial()
    {
        var selectDialog = _materialSelectionDialogVmFactory.Create();
        await _dialogService.ShowDialogAsync(selectDialog);
        // Cancel keeps the previous material; Okay with nothing selected clears it.
        if (selectDialog.Result == MessageBoxDialogResult.Cancel)
            return;

        Material = selectDialog.Selected?.Material;
    }

    [RelayCommand]
    private async Task SelectDieSet()
    {
        var selectDialog = _dieSetSelectionDialogVmFactory.Create();
        // Offers the die sets that suit the profile chosen in the filter, if any.
        selectDialog.DieSetSelectionFilterVm.ApplyFilterFromEncodedProfile(Filter.Selection?.MaterialProfile?.EncodedProfile);
        await _dialogService.ShowDialogAsync(selectDialog);
        if (selectDialog.Result == MessageBoxDialogResult.Cancel)
            return;

        // As with the material, Okay with no selection sets DieSet to null and disables editing.
        DieSet = selectDialog.Selected;
    }

    [RelayCommand]
    private void ClearFilter() => Filter.ClearAllFilters();

    /// <summary>
    /// The profile comes from the filter's current selection, which FilterOnPropertyChanged
    /// watches.
    /// </summary>
    private bool CanEditParameters() => Material != null && DieSet != null && Filter.Selection?.MaterialProfile != null;

    [RelayCommand(CanExecute = nameof(CanEditParameters))]
    private async Task EditParameters()
    {
        var profile = Filter.Selection?.MaterialProfile;
        // The same three values are checked again, since they are read here at run time rather
        // than when CanExecute last ran.
        if (Material is null || DieSet is null || profile is null)
            return;

        // Per the summary, the service returns existing parameters or creates them; a null result
        // opens no dialog.
        var parameters = await _dieSetService.GetDieSetMaterialProfileParametersAsync(DieSet, Material, profile);
        if (parameters is null)
            return;

        var editVm = _editDialogVmFactory.Create();
        // The dialog edits this parameters object, and its summary boxes show what the parameters
        // belong to.
        editVm.DieSetMaterialProfileParameters = parameters;
        editVm.MaterialSelectionSummaryVm.Value = Material.Name;
        editVm.MaterialProfileSelectionSummaryVm.Value = profile.FullDescription;
        editVm.DieSetSelectionSummaryVm.Value = DieSet.FullDescription;
        // The parameters are stored only on Okay; any other result leaves the stored values
        // unchanged.
        await _dialogService.ShowDialogAsync(editVm);

        // The springback rows are already stored by the dialog; only the parameters remain.
        if (editVm.Result == MessageBoxDialogResult.Okay)
            await _dieSetService.UpdateDieSetMaterialProfileParametersAsync(parameters);
    }
}
