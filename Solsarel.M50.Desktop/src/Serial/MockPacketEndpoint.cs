/*
 * Stands in for a real link: connect and disconnect only flip Connected and raise the status
 * event, Send hands the packet straight back through PacketReceived, and SendRaw drops its bytes.
 */
namespace Solsarel.M50.Desktop.Serial
{
    public class MockPacketEndpoint<T> : IPacketEndpoint<T>
    {
        public bool Connected { get; private set; }

        public Task ConnectAsync(int mstimeout)
        {
            Connected = true;
            ConnectionStatusChanged?.Invoke(this, true);
            return Task.CompletedTask;
        }

        public Task DisconnectAsync()
        {
            Connected = false;
            ConnectionStatusChanged?.Invoke(this, false);
            return Task.CompletedTask;
        }

        public event EventHandler<T?>? PacketReceived;
        public event EventHandler<bool>? ConnectionStatusChanged;

        public void Send(T data)
        {
            // The event runs on the caller's thread, so handlers finish before Send returns.
            PacketReceived?.Invoke(this, data);
        }

        public void SendRaw(byte[] data)
        {
        }

    }
}
