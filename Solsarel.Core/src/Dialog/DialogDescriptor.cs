/*
 * Holds everything a dialog service needs to build one dialog: the title, the message, the
 * details, an icon key, an optional view model, and the visibility and optional caption of each of
 * the four buttons. All values are set once in the constructor and are read-only afterwards.
 */
using Solsarel.Core.Gui;

namespace Solsarel.Core.Dialog
{
    public class DialogDescriptor :
        IDialogDescriptor
    {
        public string Title { get; }
        public string Message { get; }
        public string Details { get; }
        public string IconKey { get; }

        public VmBase ViewModel { get; }

        public bool YesVisible { get; }
        public bool NoVisible { get; }
        public bool OkayVisible { get; }
        public bool CancelVisible { get; }

        public string YesText { get; }
        public string NoText { get; }
        public string OkayText { get; }
        public string CancelText { get; }

        /// <summary>
        /// The visibility arguments come in the order yes, no, cancel, ok, which differs from the
        /// order of the properties. Each caption defaults to null, and a null caption is stored as
        /// null.
        /// </summary>
        public DialogDescriptor(string title, string message, string details, string iconKey,
                                bool yesVisible, bool noVisible, bool cancelVisible, bool okVisible,
                                VmBase viewModel = null,
                                string yesText = null, string noText = null, string cancelText = null, string okText = null)
        {
            Title = title;
            Message = message;
            Details = details;
            IconKey = iconKey;

            YesVisible = yesVisible;
            NoVisible = noVisible;
            CancelVisible = cancelVisible;
            OkayVisible = okVisible;

            ViewModel = viewModel;

            YesText = yesText;
            NoText = noText;
            CancelText = cancelText;
            OkayText = okText;
        }
    }
}
