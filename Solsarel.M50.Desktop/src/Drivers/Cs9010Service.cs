/*
 * Talks to a device over a checksummed packet link by turning requests into short binary commands
 * and pairing each reply with its request. Every request becomes a CakeMessage on one queue. Only
 * the message at the head is on the wire. It leaves the queue when a reply with the same packet id
 * and command byte arrives, when the per-message timeout fires, or when the link is found
 * disconnected. Replies share one layout: id, command, a little-endian signed 16-bit status at
 * bytes 2–3, then a payload. Object reads and writes keep ObjectDictionary as a local mirror of
 * device values, polls refresh ProcessData, and the file commands are chained into upload and
 * download sequences around Boot and Run state changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Solsarel.M50.Desktop.Serial;

namespace Solsarel.M50.Desktop.Drivers;
/// <summary>
/// Callers may issue requests from several tasks at once; the queue sends them one at a time in the
/// order they were enqueued. Each Try method starts from -5 and keeps it when no reply arrives, the
/// checksum fails or the reply is too short to hold a status.
/// </summary>
public class Cs9010Service
{
    /// <summary>
    /// Cleared at the start of Initialize and set only when every one of its steps has passed, so a
    /// failed or running initialization reads as false.
    /// </summary>
    public bool Initialized { get; private set; }
    public event EventHandler<Cs9010ProcessData>? ProcessDataReceived;
    /// <summary>
    /// Period of the auto-poll timer in milliseconds; each tick requests process data once.
    /// </summary>
    private const int QueryIntervalMs = 30;
    /// <summary>
    /// Byte counter that wraps from 255 back to 0, so packet ids repeat every 256 requests.
    /// </summary>
    private byte _packetIdCounter;
    /// <summary>
    /// Set while an auto-poll read is outstanding, so that timer ticks arriving in the meantime
    /// return at once.
    /// </summary>
    private bool _polling;
    /// <summary>
    /// Guards the message queue and the sending and completing of its head message, shared by the
    /// caller, receive and timeout paths.
    /// </summary>
    private readonly object _queueLock = new();
    /// <summary>
    /// Pending requests in send order; the head is the one awaiting a reply, and every later entry
    /// waits until the head is completed.
    /// </summary>
    private readonly Queue<CakeMessage> _messageQueue = new();
    private readonly System.Timers.Timer _autoPollTimer = new(QueryIntervalMs);
    /// <summary>
    /// Per-request reply timeout; its interval is set from each message just before sending.
    /// AutoReset is left at its default of true, so the elapsed handler stops it itself.
    /// </summary>
    private readonly System.Timers.Timer _timeoutTimer = new();
    /// <summary>
    /// Separate from the queue lock so that allocating an id never waits on queue traffic.
    /// </summary>
    private readonly object _packetCounterLock = new();

    public event EventHandler<Cs9010ObjectDictionary>? ObjectDictionaryChanged;

    public bool Connected => _endpoint.Connected;
    public bool AutoPolling => _autoPollTimer.Enabled;
    /// <summary>
    /// Last known device values; the control-word helpers build their new word from the cached
    /// ControlWord rather than reading the device first.
    /// </summary>
    public Cs9010ObjectDictionary ObjectDictionary { get; } = new();
    /// <summary>
    /// One instance that is overwritten in place by each successful poll and passed to
    /// ProcessDataReceived, so handlers see the same object every time.
    /// </summary>
    public Cs9010ProcessData ProcessData { get; private set; } = new();

    private readonly IPacketEndpoint<ChecksumPacket> _endpoint;
    /// <summary>
    /// Only wires up handlers; no packet is sent and neither timer runs until a request or
    /// StartAutoPoll.
    /// </summary>
    public Cs9010Service(IPacketEndpoint<ChecksumPacket> packetEndpoint)
    {
        _endpoint = packetEndpoint;
        _autoPollTimer.AutoReset=true;
        _autoPollTimer.Elapsed+=AutoPollTimerOnElapsed;

        _endpoint.PacketReceived+=_endpoint_PacketReceived;
        _endpoint.ConnectionStatusChanged+=_endpoint_ConnectionStatusChanged;
        _timeoutTimer.Elapsed += TimeoutTimeoutTimerElapsed;
    }
    /// <summary>
    /// Runs on a thread-pool thread every 30 ms. The 60 ms read timeout spans two ticks, and the
    /// skipped ticks keep at most one poll in the queue from this timer.
    /// </summary>
    private async void AutoPollTimerOnElapsed(object? sender, ElapsedEventArgs e)
    {
        //Prevents overlapping poll events, just incase the delay is sent past when the next poll event should be fired
        if (_polling) return;
        _polling = true;
        await TryReadProcessDataAsync(60);
        _polling = false;
    }
    /// <summary>
    /// Checking Enabled first makes repeated calls harmless.
    /// </summary>
    public void StartAutoPoll()
    {
        if(!_autoPollTimer.Enabled) _autoPollTimer.Start();
    }

    /// <summary>
    /// Stops new ticks only; a poll already queued still runs to completion.
    /// </summary>
    public void StopAutoPoll()
    {
        _autoPollTimer.Stop();
    }
    
    /// <summary>
    /// Sets PWM related gains to what is set in this service. Only releveant if Cake PWM loop is turned on.
    /// </summary>
    public async Task<bool> Initialize()
    {
        // Pushes the cached configuration values to the device, then reads back positions, gains,
        // I/O, status and device info into ObjectDictionary. Each step is awaited in order, and
        // the first negative code returns false at once and leaves the later objects untouched.
        // Positive or zero codes let the sequence go on.
        Initialized = false;
        //Write Control word with Disable Spindle
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, ObjectDictionary.ControlWord)<0) return false;
        //PID gain values
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.TargetTolerance, ObjectDictionary.TargetTolerance)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.Kp, ObjectDictionary.Kp)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.Ki, ObjectDictionary.Ki)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.Kd, ObjectDictionary.Kd)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.PwmControlBand, ObjectDictionary.PwmControlBand)<0) return false;
        
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.ValveTimeConstantMs, ObjectDictionary.ValveTimeConstantMs)<0) return false;
        
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.MotorOnDelayMs, ObjectDictionary.MotorOnDelayMs)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.MotorOffDelayMs, ObjectDictionary.MotorOffDelayMs)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.ValveInterlockDelayMs, ObjectDictionary.ValveInterlockDelayMs)<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.MotorIdleOffDelayMs, ObjectDictionary.MotorIdleOffDelayMs)<0) return false;
        //Read set position then: Target, EncOffset, SpindlePos, SpindleM1, ModuloMax, ModuloMin, EncPos, Gains
        if((await TryReadObjectAsync(Cs9010ObjectIndex.ProgramTarget)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.EncoderSensorOffset)).Item1<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.EncoderCalibrationOffset, ObjectDictionary.EncoderCalibrationOffset)<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindlePosition)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindlePositionM1)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleModuloMax)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleModuloMin)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.EncoderSensorPosition)).Item1<0) return false;
        // The gain block is read and written by UpdateGainObjects so that the same step can be
        // repeated on its own later.
        if(!await UpdateGainObjects()) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.Inputs)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.Outputs)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.OutputCurrent)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.OutputVoltage)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.OutputTemperature)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.MotorRunTimeSeconds)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.EncoderPowerStatus)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.InputPowerStatus)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.StatusWord)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.ProcessDataMask)).Item1<0) return false;
        //Device info objects
        if((await TryReadObjectAsync(Cs9010ObjectIndex.RunTimeSeconds)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.BootCount)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.FirmwareVersion)).Item1<0) return false;

        // Reached only when all writes and reads above returned a non-negative code.
        Initialized = true;
        return true;
    }

    /// <summary>
    /// Reads the current duty-count and error-term objects and writes the two values held locally
    /// (minimum duty count and integral limit), stopping at the first negative code. Each read also
    /// refreshes ObjectDictionary and raises ObjectDictionaryChanged.
    /// </summary>
    public async Task<bool> UpdateGainObjects()
    {
        if ((await TryReadObjectAsync(Cs9010ObjectIndex.PwmMaxDutyCount)).Item1<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.PwmMinimumDutyCount, ObjectDictionary.PwmMinimumDutyCount)<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleError)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleErrorIntegral)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleErrorDerivative)).Item1<0) return false;
        if((await TryReadObjectAsync(Cs9010ObjectIndex.SpindleControlDt)).Item1<0) return false;
        if(await TryWriteObjectAsync(Cs9010ObjectIndex.SpindleErrorIntegralLimit, ObjectDictionary.SpindleErrorIntegralLimit)<0) return false;
        return true;
    }

    private void _endpoint_ConnectionStatusChanged(object? sender, bool e)
    {
    }

    /// <summary>
    /// Completes the head request when a matching reply arrives, then sends the next queued
    /// message. Runs on whatever thread the endpoint raises its event on.
    /// </summary>
    private void _endpoint_PacketReceived(object? sender, ChecksumPacket e)
    {
        lock(_queueLock)
        {
            // With nothing outstanding, an unsolicited or late packet is dropped.
            if(_messageQueue.Count==0) return;
            var messageAtQueueHead = _messageQueue.Peek();
            // The device echoes the request's id and command byte. Comparing both lowers the
            // chance that a stale reply whose id has wrapped around is taken for the current one.
            if(e.PacketData.Length>1
               &&e.PacketData[0]==messageAtQueueHead.Data[0]
               &&e.PacketData[1]==messageAtQueueHead.Data[1])
            {
                // Stopped before completing the task so the timeout handler cannot also dequeue
                // this message.
                _timeoutTimer.Stop();
                var dequeuedMessage = _messageQueue.Dequeue();
                dequeuedMessage.TaskCompletionSource.SetResult(e);
            }
            
        }
        // Called outside the lock, but it takes the same lock itself. If the packet did not match,
        // the head has already been sent, so this call sends nothing.
        SendNextQueuedMessage(true);
    }

    /// <summary>
    /// Reads and increments under a lock so two callers never get the same id from one increment.
    /// </summary>
    private byte GetPacketId()
    {
        byte id;
        lock(_packetCounterLock)
            id = _packetIdCounter++;

        return id;
    }

    public Task<int> TrySetMotorState(bool state)
    {
        // Turning the motor on sets bit 0 and turning it off sets bit 1. Each branch clears the
        // other bit, so only one of the two is ever sent.
        var newControlWord = state ? (ObjectDictionary.ControlWord & ~(1u<<1)) |1u<<0:  (ObjectDictionary.ControlWord & ~(1u<<0)) |1u<<1;
        return TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, newControlWord);
    }
    /// <summary>
    /// Bit 7 is set or cleared on the cached control word, and every other bit is sent as cached.
    /// The cache changes only when TryWriteObjectAsync sees its value echoed back.
    /// </summary>
    public Task<int> TryWriteEnable(bool enable)
    {
        var newControlWord = enable ? ObjectDictionary.ControlWord |1u<<7:  ObjectDictionary.ControlWord & ~(1u<<7);
        return TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, newControlWord);
    }
    /// <summary>
    /// Same pattern as TryWriteEnable, on bit 16.
    /// </summary>
    public Task<int> TryWriteRamTestEnable(bool enable)
    {
        var newControlWord = enable ? ObjectDictionary.ControlWord |1u<<16:  ObjectDictionary.ControlWord & ~(1u<<16);
        return TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, newControlWord);
    }
    /// <summary>
    /// For use with RamTav, sets or resets the extend and retract bis in the control word
    /// </summary>
    public Task<int> TryWriteRamTestExtendRetract(bool extend, bool retract)
    {
        // Both bits are handled independently: extend drives bit 15 and retract drives bit 14.
        // Passing true for both sets both, and passing false for both clears both.
        var newControlWord = extend ? ObjectDictionary.ControlWord |1u<<15:  ObjectDictionary.ControlWord & ~(1u<<15);
        newControlWord = retract ? newControlWord | 1u << 14 : newControlWord & ~(1u << 14);
        return TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, newControlWord);
    }

    /// <summary>
    /// Reads two little-endian bytes and reinterprets them as a signed 16-bit value, so negative
    /// device codes come through. For example, bytes FB FF give 0xFFFB, which becomes -5.
    /// </summary>
    private int GetIntErrorCodeFromUInt16(byte[] buffer, int offset)
    {
        var span = new Span<byte>(buffer);
        var uErrCode = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(offset, 2));
        return (short)uErrCode;
    }

    /// <summary>
    /// Sets bit 31 on top of the cached control word; this method never clears it.
    /// </summary>
    public Task<int> TryArmLog()
    {
        return TryWriteObjectAsync(Cs9010ObjectIndex.ControlWord, ObjectDictionary.ControlWord | 1u<<31);
    }

    /// <summary>
    /// Two-byte request with a 20-second timeout. The result is the device status, or -5 when the
    /// reply is missing, has a bad checksum or holds no status.
    /// </summary>
    public async Task<int> TryNonvolatileSaveGains()
    {
        var id = GetPacketId();
        var packet = new byte[] {id, 0x15 }; //0x15: Nonvolatile save gains
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(packet, 20000));
        var result = -5;
        if (response != null && response.ChecksumOk)
        {
            if (response.PacketData.Length > 3)
            {
                result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
            }
        }
        return result;
    }
    /// <summary>
    /// Requests one process-data block and unpacks it into ProcessData and ObjectDictionary, then
    /// raises ProcessDataReceived. The returned code is 0 after a successful parse, -1 when the
    /// reply is shorter than the check requires, and otherwise -5.
    /// </summary>
    public async Task<int> TryReadProcessDataAsync(int timeoutMs)
    {
        var id = GetPacketId();
        var packet = new byte[] {id, 0x20 }; //0x20: Read process data
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(packet, timeoutMs));
        var result = -5;
        if (response is {ChecksumOk: true})
        {
            if (response.PacketData.Length > 3)
            {
                result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
            }

            // The length needed is derived from the device status just read, so the threshold
            // moves with that status value.
            if (response.PacketData.Length >= result+12)
            {
                //Set spindle position from start of message, will need to convert to degrees, even though that will need cake unit conversion
                var span = new Span<byte>(response.PacketData);
                // Bytes 4–7 hold the status word and bytes 8–11 the mask. Each field whose mask
                // bit is set follows as 4 bytes, in the fixed order of the checks below, and
                // absent fields take no space. For example, with only SpindlePosition and Inputs
                // set, the position sits at 12 and the inputs at 16.
                var i = 4;
                ProcessData.StatusWord = (StatusWordBits)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));i+= 4;
                ProcessData.ProcessDataMask = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));i+= 4;
                var mask = (ProcessDataMaskBits)ProcessData.ProcessDataMask;

                if (mask.HasFlag(ProcessDataMaskBits.SpindlePosition))
                {
                    var position = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(i, 4));
                    // Counts are scaled at 4096 per full turn: 1024 counts gives 1024 × 360 / 4096
                    // = 90 degrees, and -2048 gives -180.
                    ProcessData.UpdateSpindlePosition(position * 360d / 4096);
                    // The signed count is stored as its raw 32-bit pattern, so -1 is kept as
                    // 0xFFFFFFFF.
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.SpindlePosition, (uint)position);
                    i+= 4;
                }
                if (mask.HasFlag(ProcessDataMaskBits.PwmDutyCount))
                {
                    ProcessData.PwmDutyCycle = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.PwmDutyCount, ProcessData.PwmDutyCycle);
                    i+= 4;
                }
                //InputWordBits
                if (mask.HasFlag(ProcessDataMaskBits.Inputs))
                {
                    ProcessData.Inputs = (InputWordBits) BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.Inputs, (uint)ProcessData.Inputs);
                    i+= 4;
                }
                //ulOutputStatusWord
                if (mask.HasFlag(ProcessDataMaskBits.Outputs))
                {
                    ProcessData.Outputs = (OutputWordBits)BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.Outputs, (uint)ProcessData.Outputs);
                    i+= 4;
                }
                //ulOutputCurrentRMS
                if (mask.HasFlag(ProcessDataMaskBits.OutputCurrent))
                {
                    ProcessData.OutputCurrent = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.OutputCurrent, ProcessData.OutputCurrent);
                    i+= 4;
                }
                //ulOutputTemperature
                if (mask.HasFlag(ProcessDataMaskBits.OutputTemperature))
                {
                    ProcessData.OutputTemperature = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.OutputTemperature, ProcessData.OutputTemperature);
                    i+= 4;
                }
                //PowerStatus
                if (mask.HasFlag(ProcessDataMaskBits.InputPowerStatus))
                {
                    ProcessData.InputPowerStatusWord = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.InputPowerStatus, ProcessData.InputPowerStatusWord);
                    i+= 4;
                }
                //EncoderPowerStatus
                if (mask.HasFlag(ProcessDataMaskBits.EncoderPowerStatus))
                {
                    ProcessData.EncoderPowerStatusWord = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderPowerStatus, ProcessData.EncoderPowerStatusWord);
                    i+= 4;
                }
                //uint_EncoderSensorPosition_0
                if (mask.HasFlag(ProcessDataMaskBits.EncoderSensorPosition))
                {
                    ProcessData.EncoderSensorPositionCounts = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderSensorPosition, (uint)ProcessData.EncoderSensorPositionCounts);
                    i+= 4;
                }
                //EncoderCalibrationOffset
                if (mask.HasFlag(ProcessDataMaskBits.EncoderCalibrationOffset))
                {
                    // Last field in the layout, so the offset is not advanced afterwards.
                    ProcessData.EncoderCalibrationOffsetCounts = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(i, 4));
                    ObjectDictionary.UpdateObject(Cs9010ObjectIndex.EncoderCalibrationOffset, (uint)ProcessData.EncoderCalibrationOffsetCounts);
                }

                // A successful parse returns 0 whatever status the device reported in bytes 2–3.
                result = 0;
                ProcessDataReceived?.Invoke(this,ProcessData);
            }
            else
            {
                // The reply passed its checksum but was shorter than the length check requires;
                // nothing is updated and no event is raised.
                result = -1;
            }
        }

        return result;
    }

    /// <returns>Error Code and result, Result is invalid if error is &lt;0</returns>
    public async Task<(int,uint)> TryReadObjectAsync(Cs9010ObjectIndex objectIndex)
    {
        // Request is id, 0x10 and the one-byte object index, with a 1-second timeout.
        var id = GetPacketId();
        var packet = new byte[] {id, 0x10, (byte)objectIndex}; //0x10: Read object
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(packet,1000));
        uint value = 0;
        var result = -5;
        if (response == null || !response.ChecksumOk) return (result, value);

        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        // Value is read from bytes 5–8. Whenever the reply carries it, the dictionary is updated
        // and the event raised, even if the status code is non-zero.
        if (response.PacketDataLength > 8)
        {
            var status = response.PacketData[4];
            var span = new Span<byte>(response.PacketData);
            value = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(5, 4));
            ObjectDictionary.UpdateObject(objectIndex, value);
            ObjectDictionaryChanged?.Invoke(this, ObjectDictionary);
        }

        return (result, value);
    }

    /// <summary>
    /// Sends the int's two's-complement bit pattern, so -1 goes out as 0xFFFFFFFF.
    /// </summary>
    public Task<int> TryWriteObjectAsync(Cs9010ObjectIndex objectIndex, int value)
    {
        return TryWriteObjectAsync(objectIndex, (uint)value);
    }
    /// <returns>Error code</returns>
    public async Task<int> TryWriteObjectAsync(Cs9010ObjectIndex objectIndex, uint value)
    {
        // Seven-byte request: id, 0x11, object index, then the value as 4 little-endian bytes at
        // 3–6.
        var packet = new byte[7];
        var span = new Span<byte>(packet);

        packet[0] = GetPacketId();
        packet[1] = 0x11; //0x11: Write object
        packet[2] = (byte)objectIndex;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(3, 4), value);
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(packet, 250));
        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        // The reply echoes the value the device now holds at bytes 5–8, which is compared with
        // what was sent.
        if (response.PacketDataLength > 7)
        {
            var status = response.PacketData[4];
            var span2 = new Span<byte>(response.PacketData);
            var returnedValue = BinaryPrimitives.ReadUInt32LittleEndian(span2.Slice(5, 4));

            if (returnedValue != value)
            {
                // A differing echo with a zero status is turned into -5 so the caller sees a
                // failure. A non-zero status is returned unchanged, and in either case the
                // dictionary keeps its old value.
                if (result == 0) return -5;
            }
            else
            {
                //Only update dictionary if write successful
                ObjectDictionary.UpdateObject(objectIndex, value);
                ObjectDictionaryChanged?.Invoke(this, ObjectDictionary);
            }
        }

        return result;
    }
    /// <summary>
    /// Seven bytes are sent, but only the id and the 0xF0 command are set and the remaining five
    /// stay zero. Result is the device status.
    /// </summary>
    public async Task<int> TryResetAsync()
    {
        var packet = new byte[7];
        var span = new Span<byte>(packet);

        packet[0] = GetPacketId();
        packet[1] = 0xF0; //0xF0: Request reset
        
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(packet, 250));
        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }

        return result;
    }
    /// <summary>
    /// Three-byte request: id, 0xEE and the state value. The upload and download sequences need a
    /// result of exactly 0 to go on.
    /// </summary>
    private async Task<int> TryChangeStateAsync(CakeAppState newstate)
    {
        var message = new CakeMessage(new byte[] { GetPacketId(), 0xEE, (byte)newstate }, 1000);
        var response = await SendMessageAndWaitForResponseAsync(message);
        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        return result;
    }
    /// <summary>
    /// File commands
    /// </summary>
    private async Task<int> TryOpenFileAsync(string fileName, uint password, bool readOnly)
    {
        // Size is name length + 9. Layout: id, 0xA1, read-only flag, name length, password at
        // bytes 4–7, name from byte 8, then a zero terminator. For example, a 5-character name
        // gives 14 bytes, with the name at 8–12 and the zero at 13.
        var sizeOfPacket = 4 + 1 + 2 + 1 + fileName.Length + 1;
        var buffer = new byte[sizeOfPacket];
        var span = new Span<byte>(buffer);


        buffer[0] = GetPacketId();
        buffer[1] = 0xA1;//File open
        buffer[2] = (byte)(readOnly ? 1 : 0);//Read only;
        buffer[3] = (byte)fileName.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4,4), password); //File password
        // Encoding.ASCII writes one byte per character, replacing non-ASCII characters with '?',
        // so the copied length matches the length byte.
        var namebuffer = Encoding.ASCII.GetBytes(fileName);
        namebuffer.CopyTo(span.Slice(8, namebuffer.Length));
        buffer[sizeOfPacket - 1] = (byte)0;//EOF

        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(buffer, 5000));

        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        return result;
    }
    private async Task<int> TryCloseFileAsync(string fileName, uint password)
    {
        // Size is name length + 8. Layout: id, 0xA4, name length, password at bytes 3–6, name from
        // byte 7, zero terminator last. It has no read-only flag, so each field sits one byte
        // earlier than in the open request.
        var sizeOfPacket = 4 + 1 + 2 + fileName.Length + 1;
        var buffer = new byte[sizeOfPacket];
        var span = new Span<byte>(buffer);


        buffer[0] = GetPacketId();
        buffer[1] = 0xA4;//File close
        buffer[2] = (byte)fileName.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(3,4), password); //File password
        var namebuffer = Encoding.ASCII.GetBytes(fileName);
        namebuffer.CopyTo(span.Slice(7, namebuffer.Length));
        buffer[sizeOfPacket - 1] = (byte)0;//EOF

        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(buffer, 10000));
        
        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        return result;
    }
    private async Task<int> TryWriteFileAsync(byte[] dataToWrite)
    {
        // Layout: id, 0xA2, chunk length as little-endian uint16 at bytes 2–3, data from byte 4.
        // UploadFileAsync expects the status to equal the number of bytes written.
        var sizeOfPacket = 4 + dataToWrite.Length;
        var buffer = new byte[sizeOfPacket];
        var span = new Span<byte>(buffer);
        buffer[0] = GetPacketId();
        buffer[1] = 0xA2;//File write
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2,2), (ushort)dataToWrite.Length); //Data length
        dataToWrite.CopyTo(span.Slice(4, dataToWrite.Length));

        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(buffer,30000));
        var result = -5;
        if (response == null || !response.ChecksumOk) return result;
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }
        return result;
    }
    /// <param name="maxLength">MsgSize+BytesToRead must be less than 300</param>
    private async Task<(int, byte[]?)> TryReadFileAsync(ushort maxLength)
    {
        // Four-byte request: id, 0xA3, and the largest chunk wanted as uint16. The reply carries
        // the chunk length at bytes 4–5 and the data from byte 6.
        var buffer = new byte[4];
        var span = new Span<byte>(buffer);
        buffer[0] = GetPacketId();
        buffer[1] = 0xA3;//File read
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2,2), maxLength); 
        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(buffer,30000));
        var result = -5;
        byte[]? returnData = null;
        if (response == null || !response.ChecksumOk) return (result, returnData);
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }

        if (response.PacketDataLength > 5)
        {
            var span2 = new Span<byte>(response.PacketData);
            var currentLengthOfRead = BinaryPrimitives.ReadUInt16LittleEndian(span2.Slice(4, 2));
            // Data is returned only when the whole announced chunk is present; a truncated reply
            // yields null data with whatever status was read.
            if (response.PacketDataLength >= 6 + currentLengthOfRead)
            {
                returnData = new byte[currentLengthOfRead];
                
                Buffer.BlockCopy(response.PacketData, 6, returnData, 0, currentLengthOfRead);
            }
        }
        return (result, returnData);
    }

    /// <summary>
    /// Same layout as the close request with command 0xA5, and a 15-second timeout. The CRC comes
    /// back at bytes 5–8 and stays 0 when the reply is shorter.
    /// </summary>
    public async Task<(int, uint)> TryGetFileCrcAsync(string fileName, uint password)
    {
        var sizeOfPacket = 4 + 1 + 2 + fileName.Length + 1;
        var buffer = new byte[sizeOfPacket];
        var span = new Span<byte>(buffer);


        buffer[0] = GetPacketId();
        buffer[1] = 0xA5;//File get checksum
        buffer[2] = (byte)fileName.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(3,4), password); //File password
        var namebuffer = Encoding.ASCII.GetBytes(fileName);
        namebuffer.CopyTo(span.Slice(7, namebuffer.Length));
        buffer[sizeOfPacket - 1] = (byte)0;//EOF

        var response = await SendMessageAndWaitForResponseAsync(new CakeMessage(buffer, 15000));
        
        var result = -5;
        uint crc = 0;
        if (response == null || !response.ChecksumOk) return (result, crc);
        if (response.PacketDataLength > 3)
        {
            result = GetIntErrorCodeFromUInt16(response.PacketData, 2);
        }

        if (response.PacketDataLength > 8)
        {
            var span2 = new Span<byte>(response.PacketData);
            var status = response.PacketData[4];
            crc = BinaryPrimitives.ReadUInt32LittleEndian(span2.Slice(5, 4));
        }
        return (result, crc);
    }

    /// <summary>
    /// The task completes with the matching reply, or with null on timeout or disconnect. It never
    /// faults from here, so callers only need to check for null.
    /// </summary>
    private Task<ChecksumPacket?> SendMessageAndWaitForResponseAsync(CakeMessage message)
    {
        EnqueueMessage(message);
        return message.TaskCompletionSource.Task;
    }

    /// <summary>
    /// Upload file to the remote file name
    /// </summary>
    public async Task<(int, string)> UploadFileAsync(string localfilepath, string remotefilename, IProgress<int>? progress)
    {

        // The same password is sent with the open, close and CRC requests.
        uint password = 9010;
        if (string.IsNullOrEmpty(localfilepath) || string.IsNullOrEmpty(remotefilename))
        {
            return (-5, "File paths must be specified");
        }

        // The name length goes into one byte of the request, so the limit keeps it from wrapping.
        if (remotefilename.Length > 254)
        {
            return (-91,"Remote file name must be shorter than 254 characters");
        }

        if (!File.Exists(localfilepath))
        {
            return (-5, "File not found: " + localfilepath);
        }

        byte[] fileContents;
        try
        {
            fileContents = await File.ReadAllBytesAsync(localfilepath);
        }
        catch
        {
            return (-5, "Unable to read file: " + localfilepath);
        }

        {
            // The device is switched to Boot before the file is opened; if this fails, nothing is
            // opened.
            var result = await TryChangeStateAsync(CakeAppState.Boot);
            if (result != 0) return (result, "Unable to change state to BOOT");
        }
        {
            
            var result = await TryOpenFileAsync(remotefilename, password, false);
            if (result != 0) return (result, $"Unable to open file: {result}");
        }
        var writeError = 0;
        var writeMessage = "File write successful";
        var bytesWritten = 0;
        // Sends at most 256 bytes per request. For a 600-byte file the chunks are 256, 256 and 88,
        // and progress reports 42, 85 and 100 percent, using integer division.
        while (bytesWritten < fileContents.Length)
        {
            var sendLength = fileContents.Length - bytesWritten > 256 ? 256 : fileContents.Length - bytesWritten;
            var result = await TryWriteFileAsync(fileContents.AsSpan(bytesWritten, sendLength).ToArray());
            // A chunk counts as written only when the status equals its length, so a short write
            // stops the loop just like a negative code.
            if (result < 0 || result != sendLength)
            {
                writeError = result;
                writeMessage = $"Failed to write to file {writeError}";
                break;
            }

            bytesWritten += sendLength;
            progress?.Report(bytesWritten*100/fileContents.Length);
        }
        {
            // The file is closed even after a failed write, and a close failure is reported
            // instead of the write failure.
            var result = await TryCloseFileAsync(remotefilename, password);
            if (result != 0) return (result, $"Unable to close file: {result}");
        }
        //Return here
        if (writeError < 0)
            return (writeError, writeMessage);
        {
            
            var result = await TryGetFileCrcAsync(remotefilename, password);
            if (result.Item1 < 0) return (result.Item1, $"Unable to read file CRC: {result.Item1}");
            // Crc32 is computed over the whole local file and compared with the CRC the device
            // reports for the remote file.
            var calc = new Crc32();
            calc.Append(fileContents);
            var localCrc = BitConverter.ToUInt32(calc.GetHashAndReset());

            //The value that is returned is already reversed, so no reason to reverse it again
            if (localCrc != result.Item2)
                return (-5, $"CRC mismatch after upload Expected: {localCrc:x} Received: {result.Item2:x} ");
        }

        {
            // Reached only after a matching CRC; a zero result here is the only path to success.
            var result = await TryChangeStateAsync(CakeAppState.Run);
            if (result != 0) return (result, "Unable to change state to RUN");
        }
        return (0, "File write successful");
    }

    /// <returns>Result, error message, file contents</returns>
    public async Task<(int, string, byte[]?)> DownloadFileAsync(string remotefilename, bool useBootState, IProgress<int>? progress)
    {
        uint password = 9010;
        if (string.IsNullOrEmpty(remotefilename))
        {
            return (-5, "Remote file path must be specified", null);
        }

        if (remotefilename.Length > 254)
        {
            return (-91, "Remote file name must be shorter than 254 characters", null);
        }

        // Boot is entered only on request, and Run is restored below only under the same flag.
        if (useBootState)
        {
            var result = await TryChangeStateAsync(CakeAppState.Boot);
            if (result != 0) return (result, "Unable to change state to BOOT", null);
        }

        {
            var result = await TryOpenFileAsync(remotefilename, password, true);
            if (result != 0) return (result, $"Unable to open file: {result}", null);
        }

        byte[] fileContents;
        int readError;
        using (var memoryStream = new MemoryStream())
        {
            var readBytes = 0;
            readError = 0;
            while (true)
            {
                // Progress reports the milliseconds each chunk took, not a percentage.
                var sw = Stopwatch.StartNew();
                var fileResult = await TryReadFileAsync(256);
                var resultCode = fileResult.Item1;
                var fileChunk = fileResult.Item2;
                // Reading ends when the status is 0 or negative, so a positive status is the byte
                // count of the chunk. An error while reading still falls through to close, and
                // is then returned without the data.
                if (resultCode < 0) { readError = resultCode; break; }
                if (resultCode == 0) break;
                // An empty or truncated chunk also ends the loop, keeping the bytes gathered so
                // far.
                if (fileChunk == null || fileChunk.Length == 0) break;
                memoryStream.Write(fileChunk, 0, fileChunk.Length);
                readBytes += fileChunk.Length;
                sw.Stop();
                progress?.Report((int)sw.ElapsedMilliseconds);
            }

            fileContents = memoryStream.ToArray();
        }
        {
            // Close runs even after a read error.
            var result = await TryCloseFileAsync(remotefilename, password);
            if (result != 0) return (result, $"Unable to close file: {result}", null);
        }
        if (useBootState)
        {
            var result = await TryChangeStateAsync(CakeAppState.Run);
            if (result != 0) return (result, "Unable to change state to RUN", null);
        }
        // A read error is returned only after close and the Run change have succeeded, so the
        // device state is restored first.
        if (readError < 0) return (readError, $"Failed to read file {readError}", null);
        return (0, "File read successful", fileContents);
    }


    /// <summary>
    /// Adds a request and, if the queue was empty, sends it at once. Otherwise the receive or
    /// timeout handler sends it when everything ahead of it has been completed.
    /// </summary>
    private void EnqueueMessage(CakeMessage message)
    {
        int queueCount;
        lock(_queueLock)
        {
            _messageQueue.Enqueue(message);
            queueCount = _messageQueue.Count;
        }

        // A count of 1 means this message is the only one queued, so nothing else is awaiting a
        // reply.
        if(queueCount==1)
        {
            SendNextQueuedMessage(true);
        }
    }

    /// <summary>
    /// Sends the head message and starts its timeout. All three callers pass true, so a message
    /// that has already been sent is never sent twice.
    /// </summary>
    private void SendNextQueuedMessage(bool onlyIfNeverSent)
    {
        lock(_queueLock)
        {
            // While disconnected, queued messages are cleared and completed with null, which
            // callers treat as an error.
            if(!_endpoint.Connected)
            {
                var dropped = _messageQueue.ToArray();
                _messageQueue.Clear();
                foreach (var droppedMessage in dropped)
                    droppedMessage.TaskCompletionSource.TrySetResult(null);
                return;
            }
            if(_messageQueue.Count==0) return;
            
            var message = _messageQueue.Peek();
            // Stops a second send of a head that is already awaiting a reply, for example when an
            // unmatched packet arrives.
            if(onlyIfNeverSent && message.SentCount!=0) return;

            message.SentCount++;
            // Each message carries its own timeout, ranging from 60 ms for a poll to 30 s for a
            // file chunk.
            _timeoutTimer.Interval = message.TimeoutMs;
            _timeoutTimer.Start();
            _endpoint.Send(new ChecksumPacket(message.Data, false));
        }
        
    }

    /// <summary>
    /// Fires when the head message got no reply in time. It completes that message with null, which
    /// callers report as -5, and moves on to the next message.
    /// </summary>
    private void TimeoutTimeoutTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        _timeoutTimer.Stop();
        lock(_queueLock)
        {
            if(_messageQueue.Count==0) return;
            // The message is removed for good, so a reply arriving later finds a different head
            // and is dropped by the id and command check.
            var message = _messageQueue.Dequeue();
            message.TaskCompletionSource.SetResult(null);
        }
        
        SendNextQueuedMessage(true);
    }
}
