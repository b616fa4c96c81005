using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels.Bender;

namespace Solsarel.M50.Desktop.Views;

public partial class DieSetManagementView : UserControl, IViewFor<DieSetManagementVm>
{
    public DieSetManagementView()
    {
        InitializeComponent();
    }
}
