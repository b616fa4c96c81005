using System.Diagnostics.CodeAnalysis;
using System.CodeDom.Compiler;

namespace Solsarel.M50.Desktop.Views.Dialogs
{
    public class MaterialProfileSelectionDialogView : global::Avalonia.Controls.UserControl, global::Solsarel.Gui.Avalonia.Views.IViewFor<global::Solsarel.M50.Desktop.ViewModels.Dialogs.MaterialProfileSelectionDialogVm>
    {
        public MaterialProfileSelectionDialogView()
        {
            InitializeComponent();
        }
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.5.0")]
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
