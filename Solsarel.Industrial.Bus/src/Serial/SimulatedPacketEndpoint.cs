using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Threading.Tasks;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Simulated packet endpoint for testing bus components without real hardware.
/// Emulates full communication lifecycle including response, timeout, and failure scenarios.
/// Stands in for the CS9010 drive only as far as the program needs: objects written read back, the
/// pump follows the motor on/off bits, the spindle steps to the program target while enabled with
/// the pump on (no hydraulics), the output word reports the motor, extend and retract outputs that
/// this makes, and an armed trace is recorded and read back as the file trace_log.
/// </summary>
public class SimulatedPacketEndpoint : IPacketEndpoint<ChecksumPacket>
{
    private const byte ObjectReadCommand = (byte)CakeMessageType.ReadObject;
    private const byte ObjectWriteCommand = (byte)CakeMessageType.WriteObject;
    private const byte ProcessDataCommand = (byte)CakeMessageType.ReadProcessData;
    private const byte FileOpenCommand = (byte)CakeMessageType.FileOpen;
    private const byte FileWriteCommand = (byte)CakeMessageType.FileWrite;
    private const byte FileReadCommand = (byte)CakeMessageType.FileRead;
    private const byte FileCloseCommand = (byte)CakeMessageType.FileClose;
    private const byte FileCrcCommand = (byte)CakeMessageType.FileCrc;
    private const byte ChangeStateCommand = (byte)CakeMessageType.ChangeState;
    private const byte CommunicationTestCommand = (byte)CakeMessageType.ComTest;

    /// <summary>
    /// Objects carried by process data, in the order of their mask bits (bit 0 first): spindle
    /// position, PWM duty, inputs, outputs, current, temperature, input power, encoder power,
    /// encoder sensor position, encoder calibration offset.
    /// </summary>
    private static readonly Cs9010ObjectIndex[] ProcessDataObjects = [Cs9010ObjectIndex.SpindlePosition, Cs9010ObjectIndex.PwmDutyCount,
        Cs9010ObjectIndex.Inputs, Cs9010ObjectIndex.Outputs, Cs9010ObjectIndex.OutputCurrent, Cs9010ObjectIndex.OutputTemperature,
        Cs9010ObjectIndex.InputPowerStatus, Cs9010ObjectIndex.EncoderPowerStatus, Cs9010ObjectIndex.EncoderSensorPosition,
        Cs9010ObjectIndex.EncoderCalibrationOffset];

    /// <summary>
    /// Objects of one trace_log record, in the order Cs9010TraceLogEntry reads them: tolerance, gains,
    /// PWM band, the four delays, program target, encoder offsets, spindle position and its previous
    /// value, modulo max and min, PWM max, min and duty, spindle error terms, control dt, valve time,
    /// inputs, outputs, current, voltage, temperature, power status, control word, status word (as
    /// process data reports it), boot count, firmware version (both as stored, so 0 unless written).
    /// </summary>
    private static readonly Cs9010ObjectIndex[] TraceLogObjects = [
        Cs9010ObjectIndex.TargetTolerance, Cs9010ObjectIndex.Kp, Cs9010ObjectIndex.Ki, Cs9010ObjectIndex.Kd,
        Cs9010ObjectIndex.PwmControlBand, Cs9010ObjectIndex.MotorOnDelay, Cs9010ObjectIndex.MotorOffDelay,
        Cs9010ObjectIndex.ValveInterlockDelay, Cs9010ObjectIndex.MotorIdleOffDelay, Cs9010ObjectIndex.ProgramTarget,
        Cs9010ObjectIndex.EncoderSensorOffset, Cs9010ObjectIndex.EncoderCalibrationOffset,
        Cs9010ObjectIndex.SpindlePosition, Cs9010ObjectIndex.SpindlePositionM1, Cs9010ObjectIndex.SpindleModuloMax,
        Cs9010ObjectIndex.SpindleModuloMin, Cs9010ObjectIndex.PwmMaxDutyCount, Cs9010ObjectIndex.PwmMinDutyCount,
        Cs9010ObjectIndex.PwmDutyCount, Cs9010ObjectIndex.SpindleError, Cs9010ObjectIndex.SpindleErrorIntegral,
        Cs9010ObjectIndex.SpindleErrorDerivative, Cs9010ObjectIndex.SpindleErrorIntegralLimit,
        Cs9010ObjectIndex.SpindleControlDt, Cs9010ObjectIndex.ValveTimeConstantMs, Cs9010ObjectIndex.Inputs,
        Cs9010ObjectIndex.Outputs, Cs9010ObjectIndex.OutputCurrent, Cs9010ObjectIndex.OutputVoltage,
        Cs9010ObjectIndex.OutputTemperature, Cs9010ObjectIndex.EncoderPowerStatus, Cs9010ObjectIndex.InputPowerStatus,
        Cs9010ObjectIndex.ControlWord, Cs9010ObjectIndex.StatusWord, Cs9010ObjectIndex.BootCount,
        Cs9010ObjectIndex.FirmwareVersion];

    /// <summary>Spindle counts (4096 a turn) moved toward the program target each process-data exchange.</summary>
    private const int SpindleStepCounts = 8;

    private readonly System.Random _random = new();
    private readonly IPacketSerializer<ChecksumPacket> _serializer;
    private readonly List<byte> _firmwareFileBytes = new();
    private bool _firmwareWriteInProgress;
    private bool _activeFlashBank;

    /// <summary>Set by the control word's one-shot motor-on bit (bit 0), cleared by its motor-off bit (bit 1).</summary>
    private bool _motorOn;

    // The trace: armed by the control word's arm bit (bit 31), logging from the first exchange
    // that moves the spindle until the one after it stops, one record an exchange, read back as trace_log.
    private bool _logArmed;
    private bool _logging;
    private readonly List<byte> _traceLog = new();
    private int _traceReadOffset;

    /// <summary>
    /// Values written with object writes, returned by later reads and in process data. Unwritten
    /// objects read 0; the process data mask starts with every process-data field.
    /// </summary>
    private readonly Dictionary<Cs9010ObjectIndex, uint> _objects = new() { [Cs9010ObjectIndex.ProcessDataMask] = 0x3FFu };

    /// <inheritdoc/>
    public event EventHandler<PacketWithWireData<ChecksumPacket>>? PacketReceived;

    /// <inheritdoc/>
    public event EventHandler<bool>? ConnectionStatusChanged;

    /// <inheritdoc/>
    public bool Connected { get; private set; }

    /// <inheritdoc/>
    public bool WireBufferEnabled
    {
        // Only forwarded to the serializer. GetWireBufferSnapshot and FlushWireBuffer return empty
        // arrays whatever this is set to.
        get => _serializer.WireBufferEnabled;
        set => _serializer.WireBufferEnabled = value;
    }

    /// <summary>Gets or sets the simulation profile controlling response behavior and failure injection.</summary>
    public SimulationProfile Profile { get; set; } = SimulationProfile.Reliable;

    /// <summary>Gets or sets the firmware version string reported by the simulator.</summary>
    public string SimulatedFirmwareVersion { get; set; } = "1.5.0";

    /// <summary>Gets or sets the storage status value reported by the simulator.</summary>
    public uint SimulatedStorageStatus { get; set; } = 1u;

    /// <summary>Gets or sets whether to simulate firmware update failure.</summary>
    public bool SimulateFirmwareUpdateFailure { get; set; }

    /// <summary>Gets or sets whether random timeouts should be simulated.</summary>
    public bool SimulateTimeout
    {
        // Reports true only for a probability of 1.0 or more, so 0.05 reads as false. The setter
        // writes into the current Profile object, so any other holder of that instance sees the
        // change.
        get => Profile.TimeoutProbability >= 1.0;
        set => Profile.TimeoutProbability = value ? 1.0 : 0.0;
    }

    /// <summary>Gets or sets whether random checksum errors should be simulated.</summary>
    public bool SimulateChecksumFailure
    {
        get => Profile.ChecksumErrorProbability >= 1.0;
        set => Profile.ChecksumErrorProbability = value ? 1.0 : 0.0;
    }

    /// <summary>
    /// Initializes a new instance of the SimulatedPacketEndpoint class.
    /// </summary>
    /// <param name="serializer">The packet serializer to use for response generation.</param>
    public SimulatedPacketEndpoint(IPacketSerializer<ChecksumPacket> serializer)
    {
        _serializer = serializer;
    }

    /// <inheritdoc/>
    public Task ConnectAsync(int mstimeout)
    {
        // The timeout argument is ignored, and the event is raised on every call, even when
        // already connected.
        Connected = true;
        ConnectionStatusChanged?.Invoke(this, true);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task DisconnectAsync()
    {
        Connected = false;
        ConnectionStatusChanged?.Invoke(this, false);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public byte[] Send(ChecksumPacket packet)
    {
        // NextDouble returns values in [0, 1), so a probability of 0 never drops the reply and 1.0
        // always does. The request bytes are returned in both cases.
        var requestBytes = _serializer.Serialize(packet);

        // Check for timeout
        if (_random.NextDouble() < Profile.TimeoutProbability)
            return requestBytes; // No response

        // Byte 0 is the packet id echoed in the reply. An empty payload echoes 0.
        var packetId = packet.PacketData.Length >= 1 ? packet.PacketData[0] : (byte)0;
        
        // Determine response delay
        int delay;
        // A late reply takes LateResponseDelayMs plus 0 to 99 ms, so 500 gives 500 to 599 ms.
        if (_random.NextDouble() < Profile.LateResponseProbability)
        {
            delay = Profile.LateResponseDelayMs + _random.Next(0, 100);
        }
        else
        {
            // The upper bound of Random.Next is exclusive, hence the +1, so Reliable (5, 20)
            // yields 5 to 20 ms. A MinResponseDelayMs above MaxResponseDelayMs + 1 makes
            // Random.Next throw here, inside Send.
            delay = _random.Next(Profile.MinResponseDelayMs, Profile.MaxResponseDelayMs + 1);
        }

        // Drawn before the task starts, so every Random call for a request happens on the calling
        // thread.
        var checksumFail = _random.NextDouble() < Profile.ChecksumErrorProbability;

        // Generate response on background thread
        _ = Task.Run(async () =>
        {
            // The reply arrives on a thread-pool thread after Send has returned. Each request
            // draws its own delay, so two requests sent close together can be answered in either
            // order.
            await Task.Delay(delay);
            
            // Image and flash-bank state changes here, when the delayed reply is built, not when
            // Send is called.
            var response = GenerateResponse(packetId, packet, checksumFail);
            // A request shorter than two bytes raises no event, which the receiver sees as a
            // timeout.
            if (response != null)
            {
                var wireBytes = _serializer.Serialize(response);
                PacketReceived?.Invoke(this, new PacketWithWireData<ChecksumPacket>(response, wireBytes));
            }
        });

        return requestBytes;
    }

    /// <inheritdoc/>
    public void SendRaw(byte[] data)
    {
        // Accepted silently in simulation mode.
    }

    /// <inheritdoc/>
    public byte[] GetWireBufferSnapshot() => [];

    /// <inheritdoc/>
    public byte[] FlushWireBuffer() => [];

    /// <summary>
    /// Generates a simulated response based on the request command.
    /// </summary>
    /// <param name="packetId">The packet ID from the request.</param>
    /// <param name="request">The original request packet.</param>
    /// <param name="checksumFail">Whether to simulate checksum failure.</param>
    /// <returns>A simulated response packet.</returns>
    private ChecksumPacket GenerateResponse(byte packetId, ChecksumPacket request, bool checksumFail)
    {
        if (request.PacketData.Length < 2)
            return null;

        var command = request.PacketData.Length > 1 ? request.PacketData[1] : (byte)0;

        byte[] responseData;

        // Object read replies are 13 bytes: packet id, command, error code, reserved, object
        // index, a little-endian value in bytes 5 to 8, then the placeholder in bytes 9 to 12.
        if (command == ObjectReadCommand)
        {
            // Object read response: echo packetId, command, errorCode=0, reserved, object index, then 4-byte value
            var objIdx = (Cs9010ObjectIndex)(request.PacketData.Length > 2 ? request.PacketData[2] : 0);

            if (objIdx == Cs9010ObjectIndex.StatusWord)
            {
                // Report active flash bank bit after a completed firmware write
                responseData = new byte[13]; // 4 header + object index + 4 value + 4 CRC
                responseData[0] = packetId;
                responseData[1] = command;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)objIdx;
                // After an odd number of completed image writes the word is 0x28000000, sent as 00
                // 00 00 28.
                uint statusWord = GetStatusWord();
                responseData[5] = (byte)(statusWord & 0xFF);
                responseData[6] = (byte)((statusWord >> 8) & 0xFF);
                responseData[7] = (byte)((statusWord >> 16) & 0xFF);
                responseData[8] = (byte)((statusWord >> 24) & 0xFF);
            }
            else if (objIdx == Cs9010ObjectIndex.StorageStatus)
            {
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = command;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)objIdx;
                responseData[5] = (byte)(SimulatedStorageStatus & 0xFF);
                responseData[6] = (byte)((SimulatedStorageStatus >> 8) & 0xFF);
                responseData[7] = (byte)((SimulatedStorageStatus >> 16) & 0xFF);
                responseData[8] = (byte)((SimulatedStorageStatus >> 24) & 0xFF);
            }
            else if (objIdx == Cs9010ObjectIndex.FirmwareVersion)
            {
                // Report the simulated firmware version (M.N.B)
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = command;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)objIdx;
                // "1.5.0" packs to 0x01050000 (major << 24, minor << 16, build in the low 16
                // bits, as the object dictionary decodes it) and is sent as 00 00 05 01. A part
                // that fails to parse adds nothing, and a minor above 255 spills into the next field.
                uint fwWord = 0;
                var fwParts = SimulatedFirmwareVersion.Split('.');
                if (fwParts.Length >= 1 && uint.TryParse(fwParts[0], out var fwMajor)) fwWord |= fwMajor << 24;
                if (fwParts.Length >= 2 && uint.TryParse(fwParts[1], out var fwMinor)) fwWord |= fwMinor << 16;
                if (fwParts.Length >= 3 && uint.TryParse(fwParts[2], out var fwBuild)) fwWord |= fwBuild;
                responseData[5] = (byte)(fwWord & 0xFF);
                responseData[6] = (byte)((fwWord >> 8) & 0xFF);
                responseData[7] = (byte)((fwWord >> 16) & 0xFF);
                responseData[8] = (byte)((fwWord >> 24) & 0xFF);
            }
            else
            {
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = command;
                responseData[2] = 0; // error code
                responseData[3] = 0; // reserved
                responseData[4] = (byte)objIdx;
                // Value bytes [5..8]: the last value written to this object, or 0
                BinaryPrimitives.WriteUInt32LittleEndian(responseData.AsSpan(5, 4), GetObject(objIdx));
            }
        }
        else if (command == ObjectWriteCommand && request.PacketData.Length >= 7)
        {
            // Stores the value and echoes it like the device: id, command, error code, reserved,
            // object index, value in bytes 5 to 8, then the placeholder.
            var objIdx = (Cs9010ObjectIndex)request.PacketData[2];
            var value = BinaryPrimitives.ReadUInt32LittleEndian(request.PacketData.AsSpan(3, 4));
            lock (_objects) _objects[objIdx] = value;

            // Motor on and off are one-shot bits: the pump stays as the last of them left it. The
            // arm bit arms the trace unless one is being logged.
            if (objIdx == Cs9010ObjectIndex.ControlWord)
            {
                lock (_objects)
                {
                    var bits = (ControlWordBits)value;
                    if (bits.HasFlag(ControlWordBits.MotorOn)) _motorOn = true;
                    if (bits.HasFlag(ControlWordBits.MotorOff)) _motorOn = false;
                    if (bits.HasFlag(ControlWordBits.ArmLog) && !_logging) _logArmed = true;
                }
            }

            responseData = new byte[13];
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[4] = (byte)objIdx;
            BinaryPrimitives.WriteUInt32LittleEndian(responseData.AsSpan(5, 4), value);
        }
        else if (command == CommunicationTestCommand)
        {
            // Echoes the request unchanged; the 4 extra bytes take the placeholder.
            responseData = new byte[request.PacketData.Length + 4];
            request.PacketData.CopyTo(responseData, 0);
        }
        else if (command == FileOpenCommand)
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[2] = 0; // error code = 0 (success in real device)
            responseData[3] = 0; // reserved
            _firmwareFileBytes.Clear(); // Start a fresh accumulation for this upload session
            _traceReadOffset = 0; // File reads start at the beginning of the trace
        }
        else if (command == FileWriteCommand)
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = command;

            // A failed write keeps no bytes and leaves _firmwareWriteInProgress untouched, so a
            // following close does not switch banks.
            if (SimulateFirmwareUpdateFailure)
            {
                // Return 0xFF, 0xFF to indicate failure when SimulateFirmwareUpdateFailure is true
                responseData[2] = 0xFF;
                responseData[3] = 0xFF;
                // Data bytes (payload after 4-byte header) are not accumulated on failure
            }
            else
            {
                // Echo the actual accepted byte count: payload bytes are in PacketData[4..end]
                var acceptedBytes = 0;
                if (request.PacketData.Length > 3)
                {
                    // Bytes 2 and 3 hold the requested count, low byte first. A count of 300 with
                    // 256 payload bytes accepts 256 and answers 00 01.
                    var maxCount = (request.PacketData[2] & 0xFF) | ((request.PacketData[3] & 0xFF) << 8);
                    var payloadOffset = 4;
                    var availableBytes = request.PacketData.Length - payloadOffset;
                    var copyCount = Math.Min(maxCount, availableBytes);

                    for (int i = 0; i < copyCount; i++)
                        _firmwareFileBytes.Add(request.PacketData[payloadOffset + i]);

                    acceptedBytes = copyCount;
                }
                responseData[2] = (byte)(acceptedBytes & 0xFF);
                responseData[3] = (byte)((acceptedBytes >> 8) & 0xFF);
                // Set even when zero bytes were accepted, so a write with an empty payload still
                // makes the next close switch banks.
                _firmwareWriteInProgress = true;
            }
        }
        else if (command == FileCloseCommand)
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[2] = 0; // error code = success
            responseData[3] = 0; // error code = success
            // The bank switches once per run of successful writes. A second close with no write in
            // between changes nothing.
            if (_firmwareWriteInProgress)
            {
                _activeFlashBank = !_activeFlashBank;
                _firmwareWriteInProgress = false;
            }
        }
        else if (command == FileReadCommand)
        {
            // id, command, count read as the status, count again, then up to the requested number
            // of trace bytes from where the last read stopped. A count of 0 ends the download.
            var maxCount = request.PacketData.Length > 3 ? BinaryPrimitives.ReadUInt16LittleEndian(request.PacketData.AsSpan(2, 2)) : 0;
            lock (_objects)
            {
                var count = Math.Min(maxCount, _traceLog.Count - _traceReadOffset);
                responseData = new byte[6 + count + 4];
                responseData[0] = packetId;
                responseData[1] = command;
                BinaryPrimitives.WriteUInt16LittleEndian(responseData.AsSpan(2, 2), (ushort)count);
                BinaryPrimitives.WriteUInt16LittleEndian(responseData.AsSpan(4, 2), (ushort)count);
                _traceLog.CopyTo(_traceReadOffset, responseData, 6, count);
                _traceReadOffset += count;
            }
        }
        else if (command == FileCrcCommand)
        {
            responseData = new byte[13]; // header(4) + result(1) + crc32(4) + checksum placeholder
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[2] = 0; // error code = success
            responseData[3] = 0; // error code = success
            responseData[4] = 0; // result = no error
            // CRC32 of accumulated bytes, little-endian
            var crc = 0u;
            // The CRC covers the bytes kept since the last image open. It is 0 when none were kept
            // or failure simulation is on.
            if (!SimulateFirmwareUpdateFailure && _firmwareFileBytes.Count > 0)
            {
                var crcCalc = new Crc32();
                crcCalc.Append(_firmwareFileBytes.ToArray());
                crc = BitConverter.ToUInt32(crcCalc.GetHashAndReset());
            }
            responseData[5] = (byte)(crc & 0xFF);
            responseData[6] = (byte)((crc >> 8) & 0xFF);
            responseData[7] = (byte)((crc >> 16) & 0xFF);
            responseData[8] = (byte)((crc >> 24) & 0xFF);
        }
        else if (command == ProcessDataCommand)
        {
            // id, command, error code 0, reserved, status word, mask, then one 4-byte value for
            // each set mask bit in ProcessDataObjects order, then the placeholder.
            StepSpindle();
            var mask = GetObject(Cs9010ObjectIndex.ProcessDataMask);
            var reply = new List<byte> { packetId, command, 0, 0 };
            reply.AddRange(BitConverter.GetBytes(GetStatusWord()));
            reply.AddRange(BitConverter.GetBytes(mask));
            for (int bit = 0; bit < ProcessDataObjects.Length; bit++)
            {
                if ((mask & (1u << bit)) != 0)
                    reply.AddRange(BitConverter.GetBytes(GetObject(ProcessDataObjects[bit])));
            }
            reply.AddRange(new byte[4]);
            responseData = reply.ToArray();
        }
        else if (command == ChangeStateCommand)
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[2] = 0;
            responseData[3] = 0;
        }
        else
        {
            // Generic response for unknown commands
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = command;
            responseData[2] = 0;
            responseData[3] = 0;
        }

        // Fill the CRC field (last 4 bytes) with a placeholder pattern.
        if (responseData.Length >= 4)
        {
            // The placeholder overwrites the last four bytes of every reply, for example bytes 4
            // to 7 of the eight-byte replies.
            responseData[responseData.Length - 4] = 0xAA;
            responseData[responseData.Length - 3] = 0xBB;
            responseData[responseData.Length - 2] = 0xCC;
            responseData[responseData.Length - 1] = 0xDD;
        }

        // The second argument is the inverse of the drawn failure flag. The reply bytes are
        // identical either way.
        return new ChecksumPacket(responseData, !checksumFail);
    }

    /// <summary>
    /// Application CRC OK (bit 29) always; active flash bank (bit 27) after an odd number of
    /// completed image writes; motor is on (bit 1) from a motor-on bit until a motor-off bit; move
    /// done (bit 0) while enabled (control word bit 7) at the program target; log armed (bit 31),
    /// then logging (bit 30).
    /// </summary>
    private uint GetStatusWord() => (uint)(StatusWordBits.ApplicationCrcOkay
        | (_activeFlashBank ? StatusWordBits.ApplicationActiveFlashBank : 0) | (_motorOn ? StatusWordBits.MotorIsOn : 0)
        | (((ControlWordBits)GetObject(Cs9010ObjectIndex.ControlWord)).HasFlag(ControlWordBits.Enable)
            && GetObject(Cs9010ObjectIndex.SpindlePosition) == GetObject(Cs9010ObjectIndex.ProgramTarget) ? StatusWordBits.MoveDone : 0)
        | (_logArmed ? StatusWordBits.LogArmed : 0) | (_logging ? StatusWordBits.Logging : 0));

    /// <summary>
    /// One process-data exchange of the spindle: while enabled with the motor on it moves up to
    /// SpindleStepCounts toward the program target (0x14), and the spindle error (0x2B) is the
    /// distance left. An armed trace starts logging when the spindle moves; while logging, each
    /// exchange appends one record, and the first exchange with no move ends the log.
    /// </summary>
    private void StepSpindle()
    {
        lock (_objects)
        {
            var position = (int)GetObject(Cs9010ObjectIndex.SpindlePosition);
            var target = (int)GetObject(Cs9010ObjectIndex.ProgramTarget);
            var moving = ((ControlWordBits)GetObject(Cs9010ObjectIndex.ControlWord)).HasFlag(ControlWordBits.Enable) && _motorOn && position != target;
            // The output word reports the drive's own outputs: motor (bit 2) while the pump is on,
            // extend (bit 0) or retract (bit 1) while this exchange moves the spindle up or down.
            _objects[Cs9010ObjectIndex.Outputs] = (uint)((_motorOn ? OutputWordBits.MotorOutput : 0)
                | (!moving ? 0 : target > position ? OutputWordBits.ExtendOutput : OutputWordBits.RetractOutput));
            if (moving)
                position += Math.Clamp(target - position, -SpindleStepCounts, SpindleStepCounts);
            _objects[Cs9010ObjectIndex.SpindlePosition] = (uint)position;
            _objects[Cs9010ObjectIndex.SpindleError] = (uint)(target - position);

            if (_logArmed && moving)
            {
                _logArmed = false;
                _logging = true;
                _traceLog.Clear();
            }
            if (_logging)
            {
                foreach (var index in TraceLogObjects)
                    _traceLog.AddRange(BitConverter.GetBytes(index == Cs9010ObjectIndex.StatusWord ? GetStatusWord() : GetObject(index)));
                _logging = moving;
            }
        }
    }

    private uint GetObject(Cs9010ObjectIndex index)
    {
        lock (_objects) return _objects.TryGetValue(index, out var value) ? value : 0u;
    }
}
