/*
 * Builds a dialog that shows a view model instead of a message. The message, details and icon key
 * are null, and the caller sets each button's visibility and caption.
 */
using Solsarel.Core.Gui;

namespace Solsarel.Core.Dialog
{
    public class DialogDescriptorCustomVmBox :
        DialogDescriptor
    {
        public DialogDescriptorCustomVmBox(string title, VmBase viewmodel, bool yesVisible, bool noVisible, bool cancelVisible, bool okVisible,
                                           string yesText = null, string noText = null, string cancelText = null, string okText = null)
            : base(title, null, null, null, yesVisible, noVisible, cancelVisible, okVisible, viewmodel, yesText, noText, cancelText, okText)
        {
        }
    }
}
