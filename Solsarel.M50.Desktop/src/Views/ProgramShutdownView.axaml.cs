using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// ProgramShutdownView
/// This page shows the program shutdown
/// </summary>
public partial class ProgramShutdownView : UserControl, IViewFor<ProgramShutdownVm>
{
   
        public ProgramShutdownView()
        {
            // Loads the markup, whose compiled bindings require a ProgramShutdownVm DataContext.
            InitializeComponent();
        }
    
}
