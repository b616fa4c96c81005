/*
 * Joins a SerialPort to a packet serializer. ConnectAsync opens the port and starts a background
 * thread that polls for incoming bytes, passes them to the serializer and raises PacketReceived
 * for each decoded packet together with its wire bytes. Send serializes a packet, writes it and
 * returns the bytes written. The receiving_ flag is shared between callers and the receive thread:
 * DisconnectAsync clears it before closing the port so the loop stops. ConnectionStatusChanged
 * reports true on open, and false on disconnect or when an IOException ends reception.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Industrial.Bus.Serial;

public class SerialPacketEndpoint<T> : IPacketEndpoint<T>
{
    private IPacketSerializer<T> serializer_;
    private SerialPort port_;
    private Thread? receiveThread_;
    private bool receiving_;
    public event EventHandler<PacketWithWireData<T>>? PacketReceived;
    public event EventHandler<bool>? ConnectionStatusChanged;

    public bool Connected
    {
        get
        {
            if (port_ == null) return false;
            return port_.IsOpen;
        }
    }
    public bool WireBufferEnabled 
    {
        get => serializer_.WireBufferEnabled;
        set => serializer_.WireBufferEnabled = value;
    }
    
    public SerialPacketEndpoint(SerialPort port, IPacketSerializer<T> serializer)
    {
        serializer_ = serializer;
        port_ = port;
    }

    public Task ConnectAsync(int mstimeout)
    {
        if (!port_.IsOpen)
        {
            port_.Open();
            // The flag is set before the thread starts because the loop checks it first and would
            // otherwise exit at once.
            receiving_ = true;
            receiveThread_ = new Thread(WatchRx) { IsBackground = true };
            receiveThread_.Start();
            ConnectionStatusChanged?.Invoke(this, true);
        }
                
        return Task.CompletedTask;
    }

    private void WatchRx(object? obj)
    {
        byte[] buffer = new byte[512];
        while (receiving_)
        {
            try
            {
                // Read is only called when bytes are already waiting, so the loop does not block
                // inside Read.
                int toRead = port_.BytesToRead;
                if (toRead > 0)
                {
                    // At most 512 bytes are read per pass; any remainder is picked up on the next
                    // iteration.
                    int readLen = port_.Read(buffer, 0, buffer.Length);
                    if (readLen > 0)
                    {
                        byte[] data = new byte[readLen];
                        // Copies only the bytes read this pass, so if readLen is 3 the serializer
                        // gets a 3-byte array and none of the buffer's leftover bytes from earlier
                        // reads.
                        Buffer.BlockCopy(buffer, 0, data, 0, readLen);

                        // Ingest frames using AppendReceivedWithWireData
                        foreach (var (packet, wireData) in serializer_.AppendReceivedWithWireData(data))
                        {
                            PacketReceived?.Invoke(this, new PacketWithWireData<T>(packet, wireData));
                        }
                    }
                }
                Thread.Sleep(1); // Don't hog CPU
            }
            catch (InvalidOperationException)
            {
                // Reached when the port is closed, for example by DisconnectAsync, which raises
                // the status change itself.
                break;
            }
            catch (TimeoutException)
            {
            }
            catch (IOException)
            {
                // IOException is raised when the device goes away. Reception ends, the port is
                // closed so that a later connect opens it again, and the loss is reported.
                receiving_ = false;
                try
                {
                    port_.Close();
                }
                catch (IOException)
                {
                }
                ConnectionStatusChanged?.Invoke(this, false);
                break;
            }
            catch (Exception)
            {
                // An exception from a handler or the serializer drops that data and reception continues.
            }
        }
    }

    public Task DisconnectAsync()
    {
        if (port_.IsOpen)
        {
            receiving_ = false;
            port_.Close();
            // Waits at most one second for the receive thread to end, then reports the disconnect
            // anyway.
            if (receiveThread_ != null)
                receiveThread_.Join(1000);
            ConnectionStatusChanged?.Invoke(this, false);
        }
        return Task.CompletedTask;
    }

    public Task ChangeBaudRateAsync(int baud)
    {
        port_.BaudRate = baud;
        return Task.CompletedTask;
    }
    public byte[] Send(T data)
    {
        if (port_.IsOpen)
        {
            byte[] outData = serializer_.Serialize(data);
            port_.Write(outData, 0, outData.Length);
            // These bytes are what PacketTransactionEndpoint records via MarkSent as the request's
            // wire data.
            return outData;
        }
        return Array.Empty<byte>();
    }

    public void SendRaw(byte[] data)
    {
        if (port_.IsOpen)
            port_.Write(data, 0, data.Length);
    }

    public byte[] GetWireBufferSnapshot()
    {
        return serializer_.GetWireBufferSnapshot();
    }

    public byte[] FlushWireBuffer()
    {
        return serializer_.FlushWireBuffer();
    }
}
