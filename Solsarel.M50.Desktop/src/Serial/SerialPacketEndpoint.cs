/*
 * Carries packets over a SerialPort. ConnectAsync opens the port and starts a background thread
 * that polls for bytes, feeds them to the serializer and raises PacketReceived for each decoded
 * packet, so handlers run on that thread. Send serializes and writes packets, and SendRaw writes
 * bytes without framing. The receiving_ flag is shared between that thread and DisconnectAsync,
 * which clears it, joins the thread and closes the port. A read error instead ends the loop,
 * closes the port and raises ConnectionStatusChanged with false.
 */
using System.IO.Ports;

namespace Solsarel.M50.Desktop.Serial
{
    public class SerialPacketEndpoint<T> : IPacketEndpoint<T>
    {
        private IPacketSerializer<T> serializer_;
        private SerialPort port_;
        private Thread? receiveThread_;
        private bool receiving_;

        public event EventHandler<T?> PacketReceived;
        public event EventHandler<bool>? ConnectionStatusChanged;

        public bool Connected
        {
            get
            {
                if (port_ == null)
                {
                    return false;
                }
                return port_.IsOpen;
            }
        }

        public SerialPacketEndpoint(SerialPort port, IPacketSerializer<T> serializer)
        {
            serializer_ = serializer;
            port_ = port;
        }

        /// <summary>
        /// Calling this while the port is already open starts no second thread and raises no event.
        /// </summary>
        public Task ConnectAsync(int mstimeout)
        {
            if (!port_.IsOpen)
            {
                port_.Open();
                receiving_ = true;

                receiveThread_ = new Thread(new ParameterizedThreadStart(WatchRx));
                receiveThread_.Start();
                ConnectionStatusChanged?.Invoke(this, true);
            }

            return Task.CompletedTask;
        }

        private void WatchRx(object? obj)
        {
            // Reused for every read; each read is copied into an array of exactly the bytes
            // received before parsing.
            var buffer = new byte[512];
            while (receiving_)
            {
                var count = 0;
                try
                {
                    // Reading only when bytes are waiting keeps the loop from blocking inside
                    // Read, so it keeps rechecking receiving_.
                    if (port_.BytesToRead > 0)
                    {
                        count = port_.Read(buffer, 0, buffer.Length);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
                {
                    receiving_ = false;
                    // Errors while closing are ignored so the disconnected event still fires.
                    try
                    {
                        port_.Close();
                    }
                    catch (Exception closeEx) when (closeEx is IOException || closeEx is UnauthorizedAccessException)
                    {
                    }
                    ConnectionStatusChanged?.Invoke(this, false);
                    break;
                }
                {
                    if (count > 0)
                    {
                        var newData = new byte[count];
                        Buffer.BlockCopy(buffer, 0, newData, 0, count);                        
                        var packets = serializer_.AppendReceived(newData);
                        foreach (var pkt in packets)
                        {
                            PacketReceived?.Invoke(this, pkt);
                        }
                    }
                }
                // The 1 ms pause keeps the polling loop from spinning a core.
                Thread.Sleep(1);
            }
        }

        public Task DisconnectAsync()
        {
            // If the receive thread already closed the port after an error, this does nothing and
            // raises no second event.
            if (port_.IsOpen)
            {
                receiving_ = false;
                if (receiveThread_ != null)
                {
                    // Waiting for the thread to exit before Close keeps a poll from running
                    // against a port being closed.
                    receiveThread_.Join();
                }
                port_.Close();
                ConnectionStatusChanged?.Invoke(this, false);
            }

            return Task.CompletedTask;
        }

        public Task ChangeBaudRateAsync(int baud)
        {
            port_.BaudRate = baud;
            return Task.CompletedTask;
        }

        public void Send(T data)
        {
            // Packets sent while the port is closed are dropped without an error.
            if (port_.IsOpen)
            {
                var rawData = serializer_.Serialize(data);
                port_.Write(rawData, 0, rawData.Length);
            }
        }

        public void SendRaw(byte[] data)
        {
            if (port_.IsOpen)
            {
                port_.Write(data, 0, data.Length);
            }
        }
    }
}
