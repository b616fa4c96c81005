/*
 * Carries the button the user chose in a dialog built from a DialogDescriptor; the parameterless
 * constructor leaves it at the enum's default.
 */
namespace Solsarel.Core.Dialog
{
    public class DialogResultStandard : IDialogResult<DialogDescriptor>
    {
        public DialogResult Result { get; set; }

        public DialogResultStandard()
        {
        }

        public DialogResultStandard(DialogResult result)
        {
            this.Result = result;
        }
    }
}
