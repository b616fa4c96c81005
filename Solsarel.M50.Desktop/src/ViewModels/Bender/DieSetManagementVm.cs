/*
 * Backs a die set management screen. It wraps one selection filter view model, passes bind,
 * unbind, activation and deactivation on to it, and offers create, edit, delete, clear-filters and
 * toggle-favorite commands. When the filter's selection changes, the commands that need a
 * selection re-check whether they can run. Create and edit reopen the edit dialog until the
 * entered die set passes duplicate checks or the user cancels. Only then are changes saved through
 * the die set service and sent back into the filter so it can show and select the result.
 */
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Extensions;
using Solsarel.Domain.Bender;
using Solsarel.M50.Desktop.Bender;
using Solsarel.M50.Desktop.ViewModels.Dialogs;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

public partial class DieSetManagementVm : ViewModelBase
{
    private readonly IDialogService _dialogService;
    private readonly IFactory<DieSetEditDialogVm> _editDialogVmFactory;

    private readonly IDieSetService _dieSetService;

    public DieSetManagementVm(IDieSetService dieSetService,
        IDialogService dialogService,
        IFactory<DieSetSelectionFilterVm> dieSetSelectionFilterVmFactory,
        IFactory<DieSetEditDialogVm> editDialogFactory)
    {
        _dieSetService = dieSetService;
        _dialogService = dialogService;
        _editDialogVmFactory = editDialogFactory;

        // The filter is created once for this view model and set up for management: inventory
        // column shown, favorites-only filtering off, and ID parameters hidden in the profile
        // editor.
        DieSetSelectionFilterVm = dieSetSelectionFilterVmFactory.Create();
        DieSetSelectionFilterVm.ShowInventoryColumn = true;
        DieSetSelectionFilterVm.FavoriteOnly = false;
        DieSetSelectionFilterVm.ProfileEditVm.ShowIdParameters = false;
    }

    public DieSetSelectionFilterVm DieSetSelectionFilterVm { get; }

    /// <summary>
    /// This has no storage of its own and reads straight from the filter, so this class only learns
    /// of selection changes through the filter's PropertyChanged event.
    /// </summary>
    public DieSetEntityNode? SelectedDieSet => DieSetSelectionFilterVm.SelectedDieSet;

    /// <summary>
    /// These two labels are set only inside DieSetIsSelected, so the view sees new values only when
    /// a command's CanExecute is checked again.
    /// </summary>
    [ObservableProperty] private string _favoriteToggleText = string.Empty;

    [ObservableProperty] private string _favoriteIconKey = string.Empty;

    public override void BindView()
    {
        base.BindView();
        DieSetSelectionFilterVm.BindView();
        // UnbindView removes this handler in the reverse order of these steps, so a rebind does
        // not add a second subscription.
        DieSetSelectionFilterVm.PropertyChanged += DieSetSelectionFilterVmOnPropertyChanged;
    }

    public override void UnbindView()
    {
        DieSetSelectionFilterVm.PropertyChanged -= DieSetSelectionFilterVmOnPropertyChanged;
        DieSetSelectionFilterVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await DieSetSelectionFilterVm.OnActivatedAsync();
    }

    /// <summary>
    /// Steps run in the reverse order of OnActivatedAsync, so the filter stops before the base
    /// class does.
    /// </summary>
    public override async Task OnDeactivatedAsync()
    {
        await DieSetSelectionFilterVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    private void DieSetSelectionFilterVmOnPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to any filter property other than the selection are ignored.
        if (e.PropertyName != nameof(DieSetSelectionFilterVm.SelectedDieSet)) return;

        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Serves as the CanExecute check for Edit, Delete and ToggleFavorite, and as a side effect
    /// sets the favorite button's text and icon. With nothing selected both are cleared. A favorite
    /// set shows "Remove Favorite" with the Cancel icon, and any other set shows "Favorite" with
    /// CheckBold.
    /// </summary>
    private bool DieSetIsSelected()
    {
        if (SelectedDieSet == null)
        {
            FavoriteToggleText = string.Empty;
            FavoriteIconKey = string.Empty;
            return false;
        }

        if (SelectedDieSet.Favorite)
        {
            FavoriteIconKey = "Cancel";
            FavoriteToggleText = "Remove Favorite";
        }
        else
        {
            FavoriteToggleText = "Favorite";
            FavoriteIconKey = "CheckBold";
        }

        return true;
    }

    /// <summary>
    /// Shows an error and returns false when another die set already has the same part number or
    /// the same profile, radius and angle. Results with the same Guid are skipped, so a set being
    /// edited does not clash with its own stored copy. For example, editing set A without changing
    /// its part number finds only A, which is skipped, so the check passes.
    /// </summary>
    private async Task<bool> VerifyDieSetEdit(DieSet dieSet)
    {
        var existingPartNumber = (await _dieSetService.SearchDieSetsAsync(
                dieSet.PartNumber,
                null))
            .FirstOrDefault(x => x.Entity.Guid != dieSet.Guid);

        if (existingPartNumber != null)
        {
            await _dialogService.ShowMessage(
                "Error",
                $"Die Set with part number {dieSet.PartNumber} already exists.",
                "Okay",
                "Cancel");

            return false;
        }

        // The service search is narrowed further here: radius and angle must also match within
        // FuzzyEquals tolerance, on top of a different Guid.
        var existingPressureAngle = (await  _dieSetService.SearchDieSetsAsync(
            null,
            dieSet.EncodedProfile,
            dieSet.CenterlineRadius,
            dieSet.Angle))
            .FirstOrDefault(x => x.Entity.Guid != dieSet.Guid && 
                                 dieSet.CenterlineRadius.FuzzyEquals(x.Entity.CenterlineRadius) &&
                                 dieSet.Angle.FuzzyEquals(x.Entity.Angle));

        if (existingPressureAngle != null)
        {
            await _dialogService.ShowMessage(
                "Error",
                $"Die Set already exists with same parameters ({existingPressureAngle.Entity.PartNumber}).",
                "Okay",
                "Cancel");

            return false;
        }

        return true;
    }

    [RelayCommand]
    private async Task Create()
    {
        DieSet? newDieSet = null!;
        DieSetPressureScrewPosition? screwPosition = null!;
        bool isFavorite = false;
        DieSetEditDialogVm editVm;

        // Each pass builds a new dialog view model. After the first pass it is filled with the
        // values from the previous attempt, so input that failed the duplicate check is not lost.
        while (true)
        {
            editVm = _editDialogVmFactory.Create();
            // On the first pass the set gets a part number prefix, inches as the unit and empty
            // text fields.
            editVm.DieSet = newDieSet?.GetDeepCopy() ?? new DieSet
            {
                PartNumber = "999999-",
                LengthUnitAbbreviation = "in",
                Description = string.Empty,
                DimensionDescription = string.Empty,
                EncodedProfile = string.Empty
            };
            editVm.DieSetPressureScrewPosition = screwPosition?.GetDeepCopy() ?? new DieSetPressureScrewPosition
            {
                Screw = 0,
                Nut = 0
            };
            editVm.IsFavorite = isFavorite;
            await _dialogService.ShowDialogAsync(editVm);

            // Cancel returns before anything is saved, so rejected attempts leave no trace in the
            // store.
            if (editVm.Result == MessageBoxDialogResult.Cancel)
                return;

            newDieSet = editVm.DieSet;
            screwPosition = editVm.DieSetPressureScrewPosition;
            isFavorite = editVm.IsFavorite;
            if (await VerifyDieSetEdit(newDieSet!))
                break;
        }

        // The set is inserted first, because the favorite flag and screw position calls below
        // refer to the new set.
        await _dieSetService.InsertDieSetAsync(newDieSet!);
        await _dieSetService.SetDieSetIsFavoriteAsync(newDieSet!, editVm.IsFavorite);

        // This step is skipped if the dialog left the screw position null.
        if (editVm.DieSetPressureScrewPosition != null)
            await _dieSetService.SetDieSetPressureScrewPositionAsync(newDieSet!, editVm.DieSetPressureScrewPosition);

        DieSetSelectionFilterVm.AddAndSelectDieSet(newDieSet!, editVm.IsFavorite);
    }

    [RelayCommand(CanExecute = nameof(DieSetIsSelected))]
    private async Task Edit()
    {
        if (SelectedDieSet == null)
            return;

        DieSet? editedSet = null!;
        var partNumberFavorite = false;
        DieSetPressureScrewPosition? originalScrew;
        DieSetPressureScrewPosition? editedScrew = null!;
        DieSetEditDialogVm editVm;

        while (true)
        {
            editVm = _editDialogVmFactory.Create();
            // The first pass copies the selected set; later passes reuse the last rejected
            // attempt.
            editVm.DieSet = editedSet?.GetDeepCopy() ?? DieSetData.GetDeepCopy(SelectedDieSet.DieSet);
            editVm.IsFavorite = partNumberFavorite || SelectedDieSet.Favorite;
            // The stored screw position is read again on each pass and kept after the loop to tell
            // whether the screw values changed.
            originalScrew = await _dieSetService.GetDieSetPressureScrewPositionAsync(SelectedDieSet.DieSet);
            editVm.DieSetPressureScrewPosition = editedScrew?.GetDeepCopy() ?? originalScrew?.GetDeepCopy() ?? new DieSetPressureScrewPosition();
            await _dialogService.ShowDialogAsync(editVm);

            if (editVm.Result == MessageBoxDialogResult.Cancel)
                return;

            editedSet = editVm.DieSet;

            editedScrew = editVm.DieSetPressureScrewPosition;
            partNumberFavorite = editVm.IsFavorite;
            if (await VerifyDieSetEdit(editedSet!))
                break;
        }

        // Each part is written only if it changed: the favorite flag, the die set values, and the
        // screw position (when none was stored or its values differ).
        if (SelectedDieSet.Favorite != editVm.IsFavorite)
            await _dieSetService.SetDieSetIsFavoriteAsync(editedSet!, editVm.IsFavorite);

        if (!DieSetData.ValuesEqual(editedSet!, SelectedDieSet.DieSet))
            await _dieSetService.UpdateDieSetAsync(editedSet!);

        if (editedScrew != null && (originalScrew == null || !originalScrew.ValuesEqual(editedScrew)))
            await _dieSetService.SetDieSetPressureScrewPositionAsync(editedSet!, editedScrew);

        // The filter gets the edited values and keeps the set selected.
        DieSetSelectionFilterVm.UpdateAndSelectDieSet(editedSet!, editVm.IsFavorite);
    }

    [RelayCommand(CanExecute = nameof(DieSetIsSelected))]
    private async Task Delete()
    {
        if (SelectedDieSet == null)
            return;

        var result = await _dialogService.ShowMessage(
            "Are you sure you want to delete this Die Set?",
            SelectedDieSet.DieSet.FullDescription,
            "Okay",
            "Cancel",
            true);

        if (result == MessageBoxDialogResult.Cancel)
            return;

        // The set is deleted from the service first and then removed from the filter's list.
        await _dieSetService.DeleteDieSetAsync(SelectedDieSet.DieSet);
        DieSetSelectionFilterVm.RemoveDieSet(SelectedDieSet.DieSet);
    }

    [RelayCommand]
    private void ClearAllFilters() => DieSetSelectionFilterVm.ClearAllFilters();

    [RelayCommand(CanExecute = nameof(DieSetIsSelected))]
    private async Task ToggleFavorite()
    {
        if (SelectedDieSet == null)
            return;

        // The node's flag is flipped before it is saved, so the node shows the new state right
        // away.
        SelectedDieSet.Favorite = !SelectedDieSet.Favorite;

        await _dieSetService.SetDieSetIsFavoriteAsync(
            SelectedDieSet.DieSet,
            SelectedDieSet.Favorite);

        // Checking CanExecute again runs DieSetIsSelected, which swaps the button text and icon to
        // match the new favorite state.
        ToggleFavoriteCommand.NotifyCanExecuteChanged();
    }
}
