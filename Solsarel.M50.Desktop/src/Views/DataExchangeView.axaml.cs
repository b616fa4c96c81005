using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Solsarel.M50.Desktop.ViewModels;
using System.Reflection.Emit;

namespace Solsarel.M50.Desktop.Views;

/// <summary>
/// UI flow for the CSV import/export view.
/// </summary>
public partial class DataExchangeView : UserControl, Gui.Avalonia.Views.IViewFor<DataExchangeVm>
{
    public DataExchangeView()
    {
        // Loads the AXAML, whose compiled bindings expect a DataExchangeVm as DataContext.
        InitializeComponent();
    }
}
