/*
 * Code-behind for an Avalonia user control whose layout is defined in XAML.
 */
using Avalonia.Controls;

namespace Solsarel.M50.Desktop.Views;

public partial class ProfileFilterView : UserControl
{
    public ProfileFilterView()
    {
        // Loads the paired XAML markup, which builds this control's visual content.
        InitializeComponent();
    }
}
