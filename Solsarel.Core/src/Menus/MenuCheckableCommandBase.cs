/*
 * Extends the menu command base with a Checked flag that starts false and raises a change
 * notification when set; all command behaviour comes from the base.
 */
using Solsarel.Core.Command;
using System;
using ReactiveUI;

namespace Solsarel.Core.Menus
{
    public class MenuCheckableCommandBase<T> : MenuCommandBase<T>, IMenuCheckableCommand
    {
        private Boolean checked_ = false;
        public Boolean Checked
        {
            get { return checked_; }
            set { this.RaiseAndSetIfChanged(ref checked_ ,value); }
        }

        public MenuCheckableCommandBase(ICommandHandler<T> commandHandler)
            : base(commandHandler)
        {
        }
    }
}
