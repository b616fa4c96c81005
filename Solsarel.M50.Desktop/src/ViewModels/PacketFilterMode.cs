/*
 * Lists packet list filters: all, errors, successes, transmitted, or received.
 */
namespace Solsarel.M50.Desktop.ViewModels
{
    public enum PacketFilterMode
    {
        All,
        ErrorsOnly,
        SuccessOnly,
        TransmitOnly,
        ReceiveOnly,
    }
}
