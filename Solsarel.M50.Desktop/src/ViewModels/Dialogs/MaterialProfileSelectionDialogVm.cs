/*
 * Lets the user pick a MaterialProfileEntity through a MaterialProfileSelectionFilterVm. It opens
 * filtered to favorites with the profile's ID parameters shown. Selected is read through to the
 * filter's current node rather than stored, so it always reflects the live selection. Lifecycle
 * calls are forwarded to the filter: after the base on activation and binding, and before the base
 * on deactivation and unbinding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Common;
using System.Threading.Tasks;
using MaterialProfileEntity = Solsarel.Domain.Common.MaterialProfileEntity;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

public partial class MaterialProfileSelectionDialogVm: DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }
    public MaterialProfileSelectionFilterVm MaterialProfileSelectionFilterVm { get; }
    /// <summary>
    /// Null when no node is selected or the node carries no profile. Okay does not check this, so
    /// Result can be Okay while Selected is null.
    /// </summary>
    public MaterialProfileEntity? Selected => MaterialProfileSelectionFilterVm.SelectedMaterialProfileNode?.MaterialProfile;

    [ObservableProperty]
    private string _title = "Select a Profile";
    
    public MaterialProfileSelectionDialogVm(MaterialProfileSelectionFilterVm materialProfileSelectionFilterVm)
    {
        MaterialProfileSelectionFilterVm = materialProfileSelectionFilterVm;
        // The filter starts restricted to favorites when the dialog is constructed.
        MaterialProfileSelectionFilterVm.FavoritesOnly = true;
        
        // Make sure the whole profile is visible
        MaterialProfileSelectionFilterVm.ProfileEditVm.ShowIdParameters = true;
    }

    public override void BindView()
    {
        base.BindView();
        MaterialProfileSelectionFilterVm.BindView();
    }

    public override void UnbindView()
    {
        MaterialProfileSelectionFilterVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await MaterialProfileSelectionFilterVm.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        await MaterialProfileSelectionFilterVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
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

    [RelayCommand]
    private void ClearAllFilters()
    {
        // Filter resetting is delegated entirely to the filter view model.
        MaterialProfileSelectionFilterVm.ClearAllFilters();
    }
}
