/*
 * Code-behind for a tube summary view. It follows whichever TubeSummaryVm is the DataContext and
 * subscribes to its BringIntoViewRequested event, so the view model can ask for a cell of
 * TubeBendsGrid to be scrolled into view. It also turns pointer presses on the material, material
 * profile and die set selectors into runs of the view model's async commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.Tech;

namespace Solsarel.M50.Desktop.Views;

public partial class TubeSummaryView : UserControl, IViewFor<TubeSummaryVm>
{
    public TubeSummaryView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private TubeSummaryVm? _vm;

    /// <summary>
    /// The handler is detached from the previous view model before the field is replaced, so an old
    /// view model can no longer scroll this view. A DataContext that is not a TubeSummaryVm leaves
    /// _vm null with nothing subscribed.
    /// </summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_vm != null)
        {
            _vm.BringIntoViewRequested -= VmOnBringIntoViewRequested;
        }

        _vm = DataContext as TubeSummaryVm;
        if (_vm != null)
        {
            _vm.BringIntoViewRequested += VmOnBringIntoViewRequested;
        }
    }

    private void VmOnBringIntoViewRequested(int rowIndex, int columnIndex)
    {
        // Queue the scroll on the dispatcher at render priority
        Dispatcher.UIThread.Post(() =>
        {
            // A negative row index means there is no target, so the posted callback does nothing.
            if (rowIndex < 0)
                return;

            // Get the target column header element
            try
            {
                // 1. Get the target column header's Bounds
                var headerElement = TubeBendsGrid.ColumnHeadersPresenter?.TryGetElement(columnIndex);
                // This is null when the header element is not realized, and then BringIntoView
                // gets null column bounds.
                var columnBounds = headerElement?.Bounds;

                // 2. Bring the row into view, using the column's Bounds when its header element is realized
                TubeBendsGrid.RowsPresenter?.BringIntoView(rowIndex, columnBounds);
            }
            catch
            {
                // Ignore exceptions during navigation
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// The command runs with a null parameter. This is an async void handler, so the catch keeps
    /// any command exception from reaching the dispatcher.
    /// </summary>
    private async void MaterialSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is TubeSummaryVm tubeSummaryVm)
        {
            try
            {
                await tubeSummaryVm.SelectMaterialCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }

    private async void MaterialProfileSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is TubeSummaryVm tubeSummaryVm)
        {
            try
            {
                await tubeSummaryVm.SelectMaterialProfileCommand.ExecuteAsync(null);
            }
            catch
            {
            }
        }
    }

    private async void DieSetSelectionView_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // This handler exits early here but otherwise works like the two handlers above.
        if (DataContext is not TubeSummaryVm tubeSummaryVm)
            return;

        try
        {
            await tubeSummaryVm.SelectDieSetCommand.ExecuteAsync(null);
        }
        catch
        {
        }
    }
}
