/*
 * Wraps a DieSetSelectionFilterVm in a dialog and passes each lifecycle call on to it, with the
 * base first on the way in and last on the way out. The filter starts limited to favourites, with
 * the profile's identifying parameters shown. OkaySelected and CancelSelected only record Result
 * and close. The chosen die set is whatever the filter has selected at the moment Selected is
 * read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Dialog;
using Solsarel.Domain.Bender;
using Solsarel.M50.Desktop.ViewModels.Bender;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs;

/// <summary>
/// Picks a die set from the die set filter. Modelled on MaterialProfileSelectionDialogVm.
/// </summary>
public partial class DieSetSelectionDialogVm : DialogViewModelBase
{
    public MessageBoxDialogResult Result { get; private set; }
    public DieSetSelectionFilterVm DieSetSelectionFilterVm { get; }

    /// <summary>
    /// Read live from the filter; null when nothing is selected.
    /// </summary>
    public DieSet? Selected => DieSetSelectionFilterVm.SelectedDieSet?.DieSet;

    [ObservableProperty]
    private string _title = "Select a Die Set";

    public DieSetSelectionDialogVm(DieSetSelectionFilterVm dieSetSelectionFilterVm)
    {
        DieSetSelectionFilterVm = dieSetSelectionFilterVm;
        // Both settings are made in the constructor, before binding and activation, so they are in
        // place for the filter's first activation.
        DieSetSelectionFilterVm.FavoriteOnly = true;
        DieSetSelectionFilterVm.ProfileEditVm.ShowIdParameters = true;
    }

    public override void BindView()
    {
        base.BindView();
        DieSetSelectionFilterVm.BindView();
    }

    public override void UnbindView()
    {
        DieSetSelectionFilterVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await DieSetSelectionFilterVm.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        await DieSetSelectionFilterVm.OnDeactivatedAsync();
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

    /// <summary>
    /// Delegates entirely to the filter, and Selected then reflects whatever selection the filter
    /// holds afterwards.
    /// </summary>
    [RelayCommand]
    private void ClearAllFilters() => DieSetSelectionFilterVm.ClearAllFilters();
}
