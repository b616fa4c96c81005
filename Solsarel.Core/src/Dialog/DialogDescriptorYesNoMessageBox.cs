/*
 * Builds a message dialog with the Yes and No buttons shown, an optional Cancel button, and Ok
 * hidden.
 */
namespace Solsarel.Core.Dialog
{
    public class DialogDescriptorYesNoMessageBox :
        DialogDescriptor
    {
        public DialogDescriptorYesNoMessageBox(string title, string message, string details, string iconKey, bool cancelVisible)
            : base(title, message, details, iconKey, true, true, cancelVisible, false)
        {
        }
    }
}
