/*
 * Avalonia user control registered through IViewFor as the view for ProfileEditVm.
 */
using Solsarel.M50.Desktop.ViewModels;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views;

public partial class ProfileEditView : Avalonia.Controls.UserControl, IViewFor<ProfileEditVm>
{
    public ProfileEditView()
    {
        // Builds the controls declared in the paired AXAML markup.
        InitializeComponent();
    }
}
