/*
 * Builds a view-model dialog with the Ok button shown and an optional Cancel; it has no message or
 * icon.
 */
using Solsarel.Core.Gui;

namespace Solsarel.Core.Dialog
{
    public class DialogDescriptorOkVmBox :
        DialogDescriptor
    {
        public DialogDescriptorOkVmBox(string title, VmBase viewmodel, bool cancelVisible)
            : base(title, null, null, null, false, false, cancelVisible, true, viewmodel)
        { 
        }
    }
}
