/*
 * Drives a dialog where the user picks a material and a material profile. Each pick opens its own
 * child selection dialog built from a factory, and the result is shown in one of two read-only
 * text boxes. UpdateAllVms refreshes both boxes on activation and after each pick. The Okay and
 * Cancel commands record Result before closing, so the opener can read which one was chosen.
 */
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Core.Dialog;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Controls;

namespace Solsarel.M50.Desktop.ViewModels.Dialogs
{
    public partial class StockSelectionDialogVm : DialogViewModelBase
    {
        private readonly IDialogService _dialogService;
        private readonly IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> _materialSelectionDialogVmFactory;
        private readonly IFactory<SelectionDialogVm<MaterialProfileEntityNode, MaterialProfileSelectionFilterVm>> _materialProfileSelectionDialogVmFactory;

        public MessageBoxDialogResult Result { get; private set; }

        public Domain.Common.MaterialProfileEntity MaterialProfile { get; set; }

        public Domain.Common.Material Material { get; set; }

        public TitledTextBoxEntryVm MaterialSelectionSummaryVm { get; }

        public TitledTextBoxEntryVm MaterialProfileSelectionSummaryVm { get; }


        public StockSelectionDialogVm(IDialogService dialogService,
            IFactory<SelectionDialogVm<MaterialNode, MaterialSelectionFilterVm>> materialSelectionDialogVmFactory,
            IFactory<SelectionDialogVm<MaterialProfileEntityNode, MaterialProfileSelectionFilterVm>> materialProfileSelectionDialogVmFactory)
        {
            // DI.
            _dialogService = dialogService;
            _materialSelectionDialogVmFactory = materialSelectionDialogVmFactory;
            _materialProfileSelectionDialogVmFactory = materialProfileSelectionDialogVmFactory;

            // Create local VMs.
            MaterialSelectionSummaryVm = new TitledTextBoxEntryVm
            {
                Title = "Material",
                VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
                {
                    KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Normal
                },
                CenterContent = false,
                IsReadOnly = true
            };

            // Like the material box, this one is read-only; its text is set only by UpdateAllVms.
            MaterialProfileSelectionSummaryVm = new TitledTextBoxEntryVm
            {
                Title = "Profile",
                VirtualKeyboardTag = new Gui.Avalonia.VirtualKeyboard.VirtualKeyboardTag
                {
                    KeyboardType = Gui.Avalonia.VirtualKeyboard.VirtualKeyboardType.Normal
                },
                CenterContent = false,
                IsReadOnly = true
            };
        }

        private void UpdateAllVms()
        {
            // Both boxes stay blank until a profile is chosen: picking only a material leaves the
            // material box empty until a profile is also picked.
            if (MaterialProfile is null)
            {
                // Blank.
                MaterialSelectionSummaryVm.Value = string.Empty;
                MaterialProfileSelectionSummaryVm.Value = string.Empty;
                return;
            }

            // Show current selection.
            MaterialSelectionSummaryVm.Value = Material?.Name;
            // A null Name or FullDescription leaves the box value null rather than empty.
            MaterialProfileSelectionSummaryVm.Value = MaterialProfile?.FullDescription;
        }

        public override async Task OnActivatedAsync()
        {
            await base.OnActivatedAsync();
           
            // Fills the boxes from any Material or MaterialProfile set by the opener before the
            // dialog was shown.
            UpdateAllVms();
        }

        [RelayCommand]
        private async Task SelectMaterial()
        {
            // A fresh child dialog is created on every invocation.
            var selectDialog = _materialSelectionDialogVmFactory.Create();
            
            await _dialogService.ShowDialogAsync(selectDialog);
            // Only Cancel aborts; any other result applies the choice, and a null Selected clears
            // Material.
            if (selectDialog.Result == MessageBoxDialogResult.Cancel)
            {
                return;
            }

            // Set selected ones.
            Material = selectDialog.Selected?.Material;
            UpdateAllVms();
        }

        [RelayCommand]
        private async Task SelectMaterialProfile()
        {
            var selectDialog = _materialProfileSelectionDialogVmFactory.Create();
            await _dialogService.ShowDialogAsync(selectDialog);
            if (selectDialog.Result == MessageBoxDialogResult.Cancel)
            {
                // As with materials, a null Selected clears MaterialProfile.
                return;
            }

            // Set selected ones.
            MaterialProfile = selectDialog.Selected?.MaterialProfile;
            UpdateAllVms();
        }

        [RelayCommand]
        private void OkaySelected()
        {
            // Set before CloseDialog so it is in place when the opener reads it after the dialog
            // closes, as SelectMaterial does with its child dialogs.
            Result = MessageBoxDialogResult.Okay;
            CloseDialog();
        }

        [RelayCommand]
        private void CancelSelected()
        {
            Result = MessageBoxDialogResult.Cancel;
            CloseDialog();
        }
    }
}
