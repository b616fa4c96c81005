using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Solsarel.Gui.Avalonia.Views;
using Solsarel.M50.Desktop.ViewModels;
namespace Solsarel.M50.Desktop.Views;

public partial class ImportDataView : UserControl, IViewFor<ImportDataVm> {
	public ImportDataView() {
		InitializeComponent();
	}
	
	[GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.5.0")]
	[ExcludeFromCodeCoverage]
	public void InitializeComponent(bool loadXaml = true) {
		if (loadXaml) {
			global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
		}
	}
}
