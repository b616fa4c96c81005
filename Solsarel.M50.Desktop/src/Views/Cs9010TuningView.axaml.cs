/*
 * Turns a downloaded tuning log into a chart. Clicking the download button runs the view model's
 * download command, then rebuilds the plot from its log entries. PWM duty is drawn in red and
 * spindle error in black, both against sample index.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;
using ScottPlot;

namespace Solsarel.M50.Desktop.Views;

public partial class Cs9010TuningView : UserControl, IViewFor<Cs9010TuningVm>
{
    public Cs9010TuningView()
    {
        InitializeComponent();
    }

    private async void DownloadButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not Cs9010TuningVm vm)
        {
            return;
        }

        await vm.DownloadLogFileCommand.ExecuteAsync(null);
        
        // Clearing before the empty check means a null or empty log leaves a blank plot instead of
        // stale traces.
        TracePlot.Plot.Clear();
        if (!(vm.LogEntries?.Count > 0))
        {
            return;
        }

        var pwmAll = new double[vm.LogEntries.Count];
        var errAll = new double[vm.LogEntries.Count];

        for (var i = 0; i < vm.LogEntries.Count; i += 1)
        {
            // Duty becomes a percentage of the maximum count. For example, 512 of 1024 gives 50.
            // The double cast prevents integer division truncating to 0.
            pwmAll[i] = vm.LogEntries[i].PwmDutyCount / (double)vm.LogEntries[i].MaxPwmCount * 100;
            errAll[i] = vm.LogEntries[i].SpindleError;
        }

        var pwmLine = TracePlot.Plot.Add.Signal(pwmAll);
        pwmLine.LineWidth = 3;
        pwmLine.Color = new("#FF0000");

        var errLine = TracePlot.Plot.Add.Signal(errAll);
        errLine.LineWidth = 3;
        errLine.Color = new("#000000");
        
        TracePlot.Plot.Grid.XAxisStyle.MinorLineStyle.Width = 1;
        TracePlot.Plot.Grid.YAxisStyle.MinorLineStyle.Width = 1;
        TracePlot.Plot.ShowLegend(Alignment.UpperCenter);
        TracePlot.Plot.Axes.Margins(0.05, 0.05, 0.07, 0.50);

        // Refresh is needed for the control to redraw with the new plottables.
        TracePlot.Refresh();
    }
}
