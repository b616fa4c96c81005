namespace Solsarel.Core.Dialog
{
    /// <summary>
    /// Describes a dialog of the older synchronous API.
    /// </summary>
    public interface IDialogDescriptor
    {
        string Title { get; }
    }

    /// <summary>
    /// The outcome of a dialog described by TDescriptor.
    /// </summary>
    public interface IDialogResult<TDescriptor> where TDescriptor : IDialogDescriptor
    {
        DialogResult Result { get; }
    }

    public enum DialogResult
    {
        Cancel,
        Okay,
        Yes,
        No
    }
}
