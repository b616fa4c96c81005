/*
 * Toolbar item that pairs a shared command taking an int with the fixed index this item stands
 * for; the command is required, and a null command throws.
 */
using System;
using ReactiveUI;
namespace Solsarel.Cnc.Gui.Infrastructure.Toolbar
{
    public class IndexedCommonCommandToolbarItemVm : ToolbarItemVm
    {
        public int Index { get; }
        public ReactiveCommand<int, System.Reactive.Unit> CommonCommand { get; }

        public IndexedCommonCommandToolbarItemVm(int index, ReactiveCommand<int, System.Reactive.Unit> commonCommand)
        {
            Index = index;
            CommonCommand = commonCommand ?? throw new ArgumentNullException(nameof(commonCommand));
        }
    }
}
