/*
 * Base view model for toolbar entries. It exposes a title, an icon kind and a tooltip detail as
 * strings that raise ReactiveUI change notifications when set to a different value, so bound views
 * update.
 */
using ReactiveUI;

namespace Solsarel.Cnc.Gui.Infrastructure.Toolbar
{
    public abstract class ToolbarItemVm : ReactiveObject
    {
        private string toolTipDetail_;
        public string ToolTipDetail
        {
            get => toolTipDetail_;
            set => this.RaiseAndSetIfChanged(ref toolTipDetail_, value);
        }

        private string iconKind_;
        public string IconKind
        {
            get => iconKind_;
            set => this.RaiseAndSetIfChanged(ref iconKind_, value);
        }


        private string title_;
        public string Title
        {
            get => title_;
            set => this.RaiseAndSetIfChanged(ref title_, value);
        }
    }
}
