/*
 * Avalonia control serving as the view for the user configuration view model, via the IViewFor
 * interface.
 */
namespace Solsarel.M50.Desktop.Views {
    
    
    /// <summary>
    ///UserConfigView
    /// </summary>
    public partial class UserConfigView : global::Avalonia.Controls.UserControl, Solsarel.Gui.Avalonia.Views.IViewFor<global::Solsarel.M50.Desktop.Configuration.UserConfigVm> {

        public UserConfigView() {
            // Loads the control's markup-defined layout; must run before its child controls are
            // used.
            this.InitializeComponent();
        }
    }
}
