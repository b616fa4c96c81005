/*
 * Builds a view-model dialog with Yes and No shown, an optional Cancel button, and Ok hidden.
 */
using Solsarel.Core.Gui;

namespace Solsarel.Core.Dialog
{
    public class DialogDescriptorYesNoVmBox :
        DialogDescriptor
    {
        public DialogDescriptorYesNoVmBox(string title, VmBase viewmodel, bool cancelVisible)
            : base(title, null, null, null, true, true, cancelVisible, false, viewmodel)
        {
        }
    }
}
