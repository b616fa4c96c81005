using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public class ApplicationUpdateDialogView : UserControl, IViewFor<ViewModels.Dialogs.ApplicationUpdateDialogVm>
{
    public ApplicationUpdateDialogView() => InitializeComponent();

    /// <summary>
    /// Passing false skips loading the markup, so no child controls exist.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
