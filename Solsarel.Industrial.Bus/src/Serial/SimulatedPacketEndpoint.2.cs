using Solsarel.Industrial.Bus.Serial;
using System.IO.Hashing;

namespace Solsarel.Industrial.Bus.Serial;

/// <summary>
/// Configurable profile controlling how the simulated endpoint responds to requests.
/// Use this to simulate a range of real-world hardware conditions.
/// </summary>
public class SimulationProfile
{
    /// <summary>Minimum response delay in milliseconds.</summary>
    public int MinResponseDelayMs { get; set; } = 5;

    /// <summary>Maximum response delay in milliseconds.</summary>
    public int MaxResponseDelayMs { get; set; } = 50;

    /// <summary>Probability (0–1) that a response is dropped, causing a timeout.</summary>
    public double TimeoutProbability { get; set; } = 0.0;

    /// <summary>Probability (0–1) that a response has a bad checksum.</summary>
    public double ChecksumErrorProbability { get; set; } = 0.0;

    /// <summary>
    /// Probability (0–1) that a response arrives after the nominal timeout but before <see cref="LateResponseDelayMs"/>.
    /// </summary>
    public double LateResponseProbability { get; set; } = 0.0;

    /// <summary>Duration in ms used when a late response is triggered.</summary>
    public int LateResponseDelayMs { get; set; } = 500;

    /// <summary>When true, random junk bytes are injected into the wire buffer before packets.</summary>
    public bool InjectNoise { get; set; } = false;

    /// <summary>Mean number of noise bytes injected (actual count is uniform around this value).</summary>
    public int NoiseBytesMean { get; set; } = 10;

    // ------------------------------------------------------------------ //
    // Predefined profiles
    // ------------------------------------------------------------------ //

    /// <summary>Perfect hardware: fast, no faults.</summary>
    public static SimulationProfile Reliable => new()
    {
        MinResponseDelayMs = 5,
        MaxResponseDelayMs = 20,
        TimeoutProbability = 0,
        ChecksumErrorProbability = 0,
        LateResponseProbability = 0,
        InjectNoise = false
    };

    /// <summary>Moderately noisy environment: occasional timeouts and checksum failures.</summary>
    public static SimulationProfile StressTest => new()
    {
        MinResponseDelayMs = 10,
        MaxResponseDelayMs = 100,
        TimeoutProbability = 0.05,
        ChecksumErrorProbability = 0.02,
        LateResponseProbability = 0.03,
        LateResponseDelayMs = 500,
        InjectNoise = true,
        NoiseBytesMean = 20
    };

    /// <summary>Very hostile environment: frequent faults, delays, and noise.</summary>
    public static SimulationProfile Chaos => new()
    {
        MinResponseDelayMs = 1,
        MaxResponseDelayMs = 200,
        TimeoutProbability = 0.15,
        ChecksumErrorProbability = 0.10,
        LateResponseProbability = 0.10,
        LateResponseDelayMs = 1000,
        InjectNoise = true,
        NoiseBytesMean = 50
    };
}

/// <summary>
/// A software-only packet endpoint that emulates a CAKE actuator controller.
/// 
/// Behaviour profile:
///   - Responds asynchronously after a configurable delay.
///   - Serialises a matching response packet using the same serializer
///     as the real hardware, so downstream parsing exercises the same code path.
///   - Configurable fault injection: timeouts, checksum errors, late responses.
///   - Can be configured with <see cref="SimulationProfile.Reliable"/>,
///     <see cref="SimulationProfile.StressTest"/>, or <see cref="SimulationProfile.Chaos"/>.
/// </summary>
public class SimulatedPacketEndpoint(IPacketSerializer<ChecksumPacket> serializer) : IPacketEndpoint<ChecksumPacket>
{
    /// <summary>
    /// Unseeded and shared by the caller thread and nothing else; every fault decision in Send is
    /// drawn here, so test runs are not reproducible from one run to the next.
    /// </summary>
    private readonly Random _random = new();
    private readonly IPacketSerializer<ChecksumPacket> _serializer = serializer;

    // Tracks whether a firmware write is in progress; cleared on firmware commit.
    private bool _firmwareWriteInProgress = false;
    // Simulates the active flash bank (false = Bank A, true = Bank B).
    private bool _activeFlashBank = false;
    // Accumulates firmware bytes received by handleFirmwareData (Cmd 0xA2).
    // Cleared when handleFirmwareBegin (Cmd 0xA1) is received.
    private readonly List<byte> _firmwareFileBytes = [];

    // ------------------------------------------------------------------ //
    // IPacketEndpoint<ChecksumPacket> implementation
    // ------------------------------------------------------------------ //

    public bool Connected { get; private set; } = false;

    /// <summary>
    /// Mirrors the real endpoint: when true, <see cref="Send"/> populates
    /// <c>PacketWithWireData.WireData</c> with the fully-serialized frame.
    /// Has no functional effect on the simulation itself.
    /// </summary>
    public bool WireBufferEnabled
    {
        // Both accessors forward to the serializer, so the flag is shared with any other user of
        // the same serializer instance.
        get => _serializer.WireBufferEnabled;
        set => _serializer.WireBufferEnabled = value;
    }

    public event EventHandler<PacketWithWireData<ChecksumPacket>>? PacketReceived;
    public event EventHandler<bool>? ConnectionStatusChanged;

    // ------------------------------------------------------------------ //
    // Backward-compat convenience shims kept for existing callers
    // ------------------------------------------------------------------ //

    /// <summary>Shortcut: 100 % timeout probability.</summary>
    public bool SimulateTimeout
    {
        // Reads as true only at probability 1.0 or above; a profile with, say, 0.5 reports false
        // here even though half the replies are dropped.
        get => Profile.TimeoutProbability >= 1.0;
        // Setting false writes 0.0, discarding whatever fractional probability the profile held
        // before.
        set => Profile.TimeoutProbability = value ? 1.0 : 0.0;
    }

    /// <summary>Shortcut: 100 % checksum error probability.</summary>
    public bool SimulateChecksumFailure
    {
        get => Profile.ChecksumErrorProbability >= 1.0;
        // Same rule as SimulateTimeout: clearing the shortcut zeroes any fractional checksum error
        // probability in the profile.
        set => Profile.ChecksumErrorProbability = value ? 1.0 : 0.0;
    }

    /// <summary>
    /// When true, firmware-data responses (Cmd 0xA2) report a byte count of 0xFFFF and
    /// the verify response (Cmd 0xA5) reports a CRC of zero.
    /// </summary>
    public bool SimulateFirmwareUpdateFailure { get; set; } = false;

    /// <summary>Full simulation profile. Defaults to <see cref="SimulationProfile.Reliable"/>.</summary>
    public SimulationProfile Profile { get; set; } = SimulationProfile.Reliable;

    /// <summary>
    /// Firmware version reported in the Identify (Cmd 0xFF) response, formatted as "MAJOR.MINOR.PATCH".
    /// </summary>
    public string SimulatedFirmwareVersion { get; set; } = "1.5.0";

    // ------------------------------------------------------------------ //
    // Lifecycle
    // ------------------------------------------------------------------ //

    public Task ConnectAsync(int mstimeout)
    {
        // Raises the event even when already connected, and the timeout argument is ignored.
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

    // ------------------------------------------------------------------ //
    // Send
    // ------------------------------------------------------------------ //

    public byte[] Send(ChecksumPacket packet)
    {
        // The request is serialized before any fault draw, so the caller always gets its frame
        // bytes back, even when the reply is dropped.
        byte[] packetBytes = _serializer.Serialize(packet);

        // A dropped reply means no background task is started and PacketReceived never fires for
        // this request.
        if (_random.NextDouble() < Profile.TimeoutProbability)
        {
            return packetBytes;
        }

        // Requests shorter than two bytes still pass here, but GenerateResponse returns null for
        // them, so they behave like a timeout.
        byte packetId = packet.PacketData.Length >= 1 ? packet.PacketData[0] : (byte)0;

        int delay;
        if (_random.NextDouble() < Profile.LateResponseProbability)
        {
            // Late replies land between LateResponseDelayMs and LateResponseDelayMs + 99 ms, e.g.
            // 500..599 with the default profile.
            delay = Profile.LateResponseDelayMs + _random.Next(0, 100);
        }
        else
        {
            // The upper bound is exclusive, hence the +1 so MaxResponseDelayMs itself can occur;
            // Random.Next throws if Min exceeds Max + 1.
            delay = _random.Next(Profile.MinResponseDelayMs, Profile.MaxResponseDelayMs + 1);
        }

        // Drawn on the caller thread so all random decisions stay off the background task.
        bool checksumFail = _random.NextDouble() < Profile.ChecksumErrorProbability;

        // Fire-and-forget: the reply is raised on a thread-pool thread, and with random delays
        // replies to back-to-back requests can arrive out of order.
        _ = Task.Run(async () =>
        {
            await Task.Delay(delay);

            // Runs on the pool thread, so firmware state fields are mutated without a lock;
            // concurrent Sends can interleave these updates.
            ChecksumPacket? responsePacket = GenerateResponse(packetId, packet, checksumFail);
            if (responsePacket == null)
            {
                return;
            }

            byte[] wireData = _serializer.Serialize(responsePacket);
            PacketReceived?.Invoke(this, new PacketWithWireData<ChecksumPacket>(responsePacket, wireData));
        });

        return packetBytes;
    }

    /// <summary>No-op for the simulated endpoint — there is no physical wire.</summary>
    public void SendRaw(byte[] data) { }

    /// <summary>Returns an empty array; the simulated endpoint has no physical wire buffer.</summary>
    public byte[] GetWireBufferSnapshot() => [];

    /// <summary>Returns an empty array; the simulated endpoint has no physical wire buffer to flush.</summary>
    public byte[] FlushWireBuffer() => [];

    // ------------------------------------------------------------------ //
    // Response generation
    // ------------------------------------------------------------------ //

    private ChecksumPacket? GenerateResponse(byte packetId, ChecksumPacket request, bool checksumFail)
    {
        // Byte 0 is the packet id and byte 1 the command; anything shorter gets no reply at all.
        if (request.PacketData.Length < 2)
        {
            return null;
        }

        byte cmd = request.PacketData.Length > 1 ? request.PacketData[1] : (byte)0;
        byte[] responseData;

        if (cmd == 0x10)
        {
            byte subCmd = request.PacketData.Length > 2 ? request.PacketData[2] : (byte)0;

            if (subCmd == 0x65) // flash bank select
            {
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = cmd;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)subCmd;
                // Bank B is reported as 0x8000000, little-endian in bytes 5..8 (00 00 00 08); bank
                // A as all zeros.
                uint bankVal = _activeFlashBank ? 0x8000000u : 0u;
                responseData[5] = (byte)(bankVal & 0xFF);
                responseData[6] = (byte)((bankVal >> 8) & 0xFF);
                responseData[7] = (byte)((bankVal >> 16) & 0xFF);
                responseData[8] = (byte)((bankVal >> 24) & 0xFF);
            }
            else if (subCmd == 0xFF) // version identify – 16-bit value response
            {
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = cmd;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)subCmd;

                // Encode SimulatedFirmwareVersion as (MAJOR << 16) | (MINOR << 8) | PATCH.
                uint versionVal = 0;
                // "1.5.0" encodes to 0x00010500, sent as bytes 00 05 01 00.
                string[] vparts = SimulatedFirmwareVersion.Split('.');
                if (vparts.Length >= 1 && uint.TryParse(vparts[0], out uint vMajor))
                {
                    versionVal |= (vMajor << 16);
                }

                if (vparts.Length >= 2 && uint.TryParse(vparts[1], out uint vMinor))
                {
                    versionVal |= (vMinor << 8);
                }

                if (vparts.Length >= 3 && uint.TryParse(vparts[2], out uint vPatch))
                {
                    versionVal |= vPatch;
                }

                responseData[5] = (byte)(versionVal & 0xFF);
                responseData[6] = (byte)((versionVal >> 8) & 0xFF);
                responseData[7] = (byte)((versionVal >> 16) & 0xFF);
                responseData[8] = (byte)((versionVal >> 24) & 0xFF);
            }
            else
            {
                responseData = new byte[13];
                responseData[0] = packetId;
                responseData[1] = cmd;
                responseData[2] = 0;
                responseData[3] = 0;
                responseData[4] = (byte)subCmd;
            }
        }
        else if (cmd == 0xA1) // handleFirmwareBegin: discard buffered firmware bytes
        {
            // Clearing the buffer resets the CRC reported by 0xA5 but does not clear
            // _firmwareWriteInProgress.
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = cmd;
            responseData[2] = 0;
            responseData[3] = 0;
            _firmwareFileBytes.Clear(); // discard any previously buffered bytes
        }
        else if (cmd == 0xA2) // handleFirmwareData: write chunk to firmware memory
        {
            // Echoes the byte count received in bytes [2:3] (uint16_t).
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = cmd;
            if (SimulateFirmwareUpdateFailure)
            {
                // Failure mode reports 0xFFFF and skips buffering and the in-progress flag, so a
                // later commit does not swap banks.
                responseData[2] = 0xFF;
                responseData[3] = 0xFF;
            }
            else
            {
                int byteCountReceived = 0;
                if (request.PacketData.Length > 3)
                {
                    // Byte count is at PacketData[2:3] for Cmd 0xA2.
                    // Extract chunk bytes from PacketData[4:] for reconstruction.
                    byteCountReceived = request.PacketData[2] | (request.PacketData[3] << 8);
                    int chunkStartIndex = 4;
                    int availableDataBytes = request.PacketData.Length - chunkStartIndex;
                    int extractCount = Math.Min(byteCountReceived, availableDataBytes);
                    for (int i = 0; i < extractCount; i++)
                    {
                        _firmwareFileBytes.Add(request.PacketData[chunkStartIndex + i]);
                    }
                    byteCountReceived = extractCount;
                }
                responseData[2] = (byte)(byteCountReceived & 0xFF);
                responseData[3] = (byte)((byteCountReceived >> 8) & 0xFF);
                // Set even when the request carried no payload bytes, so a bare 0xA2 arms the next
                // commit.
                _firmwareWriteInProgress = true;
            }
        }
        else if (cmd == 0xA4) // handleCommitFirmware: mark write complete and swap flash bank
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = cmd;
            responseData[2] = 0;
            responseData[3] = 0;
            if (_firmwareWriteInProgress)
            {
                // Only a commit preceded by at least one successful data chunk toggles the bank;
                // repeated commits without data leave it unchanged.
                _activeFlashBank = !_activeFlashBank;
                _firmwareWriteInProgress = false;
            }
        }
        else if (cmd == 0xA5) // handleFinishTransferAndVerify: return CRC32 of received bytes
        {
            responseData = new byte[13];
            responseData[0] = packetId;
            responseData[1] = cmd;
            responseData[2] = 0;
            responseData[3] = 0;
            responseData[4] = 0;
            uint crc = 0;
            // An empty buffer or failure mode reports CRC 0, so a real CRC of 0 cannot be told
            // apart from these cases.
            if (!SimulateFirmwareUpdateFailure && _firmwareFileBytes.Count > 0)
            {
                Crc32 crc32Algo = new();
                crc32Algo.Append([.. _firmwareFileBytes]);
                // GetHashAndReset yields the CRC little-endian, so ToUInt32 recovers the value on
                // little-endian hosts and bytes 5..8 repeat that order.
                crc = BitConverter.ToUInt32(crc32Algo.GetHashAndReset());
            }
            responseData[5] = (byte)(crc & 0xFF);
            responseData[6] = (byte)((crc >> 8) & 0xFF);
            responseData[7] = (byte)((crc >> 16) & 0xFF);
            responseData[8] = (byte)((crc >> 24) & 0xFF);
        }
        else if (cmd == 0x20)
        {
            responseData = new byte[16];
            responseData[0] = packetId;
            responseData[1] = cmd;
            // Byte 2 announces 8 payload bytes; bytes 3..11 stay zero and bytes 12..15 are
            // overwritten by the marker below.
            responseData[2] = 8;
            responseData[3] = 0;
            responseData[4] = 0;
            responseData[5] = 0;
            responseData[6] = 0;
            responseData[7] = 0;
            responseData[8] = 0;
            responseData[9] = 0;
            responseData[10] = 0;
            responseData[11] = 0;
        }
        else if (cmd == 0xEE)
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = cmd;
            responseData[2] = 0;
            responseData[3] = 0;
        }
        else
        {
            responseData = new byte[8];
            responseData[0] = packetId;
            responseData[1] = cmd;
            responseData[2] = 0;
            responseData[3] = 0;
        }

        // Inject simulated event-time counter into the last 4 bytes.
        if (responseData.Length >= 4)
        {
            // On 13-byte replies this writes bytes 9..12, after the value bytes 5..8.
            responseData[^4] = 170;
            responseData[^3] = 187;
            responseData[^2] = 204;
            responseData[^1] = 221;
        }

        // The second argument is false for an injected checksum error; the replies are otherwise
        // identical.
        return new ChecksumPacket(responseData, !checksumFail);
    }
}
