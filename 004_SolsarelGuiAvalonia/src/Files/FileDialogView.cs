using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;
using Solsarel.Gui.Avalonia.Views;

namespace Solsarel.Gui.Avalonia.Files
{
    public class FileDialogView : UserControl, IViewFor<FileDialogVm>
    {
        public FileDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the markup, leaving the control without children.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
