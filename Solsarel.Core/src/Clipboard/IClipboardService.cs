namespace Solsarel.Core.Clipboard
{
    /// <summary>
    /// The clipboard, handed to editing view models; no member is in use yet.
    /// </summary>
    public interface IClipboardService
    {
    }
}
