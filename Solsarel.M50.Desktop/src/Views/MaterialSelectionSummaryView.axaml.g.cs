namespace Solsarel.M50.Desktop.Views {
    
    
    /// <summary>
    /// MaterialSelectionSummaryView
    /// </summary>
    public partial class MaterialSelectionSummaryView : global::Avalonia.Controls.UserControl, global::Solsarel.Gui.Avalonia.Views.IViewFor<global::Solsarel.M50.Desktop.ViewModels.MaterialSelectionSummaryVm> {
        
        public MaterialSelectionSummaryView() {
            InitializeComponent(true);
        }
    }
}
