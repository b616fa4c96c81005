/*
 * Builds a message dialog with only the Ok button shown, plus an optional Cancel button; Yes and
 * No stay hidden.
 */
namespace Solsarel.Core.Dialog
{
    public class DialogDescriptorOkMessageBox :
        DialogDescriptor
    {
        public DialogDescriptorOkMessageBox(string title, string message, string details, string iconKey, bool cancelVisible)
            : base(title, message, details, iconKey, false, false, cancelVisible, true)
        {
        }
    }
}
