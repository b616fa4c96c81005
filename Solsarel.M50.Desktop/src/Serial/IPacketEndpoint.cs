/*
 * Contract for a link that sends and receives packets of type T, with SendRaw taking bytes
 * directly. ConnectionStatusChanged passes the connection state as a bool.
 */
using System.IO.Ports;
using System.Threading.Tasks;
using System;

namespace Solsarel.M50.Desktop.Serial
{
    public interface IPacketEndpoint<T>
    {
        public event EventHandler<T> PacketReceived;

        public event EventHandler<bool> ConnectionStatusChanged;

        public bool Connected { get; }

        public void Send(T data);

        public void SendRaw(byte[] data);

        public Task ConnectAsync(int mstimeout);

        public Task DisconnectAsync();
    }
}
