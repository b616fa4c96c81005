/*
 * Avalonia user control that views a SingleVirtualKeyboardEntryDialogVm and focuses its inner text
 * box once it is shown.
 */
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.M50.Desktop.Views.Dialogs;

public partial class SingleVirtualKeyboardEntryDialogView : UserControl, IViewFor<SingleVirtualKeyboardEntryDialogVm>
{
    public SingleVirtualKeyboardEntryDialogView()
    {
        {
            InitializeComponent();
            var textBox = EntryView.FindControl<TextBox>("TextBox");
            if (textBox != null)
            {
                // Focus waits until attachment, because a control outside the visual tree cannot
                // take focus.
                textBox.AttachedToVisualTree += (s, e) => textBox?.Focus();
            }
        }
    }
}
