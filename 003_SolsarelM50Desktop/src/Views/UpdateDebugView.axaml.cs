using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Solsarel.M50.Desktop.Views;

public class UpdateDebugView : UserControl, Gui.Avalonia.Views.IViewFor<ViewModels.UpdateDebugVm>
{
    public UpdateDebugView()
    {
        this.InitializeComponent();
    }
    
    /// <summary>
    /// Passing false skips the XAML load, so no controls get created.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) AvaloniaXamlLoader.Load(this);
    }
}
