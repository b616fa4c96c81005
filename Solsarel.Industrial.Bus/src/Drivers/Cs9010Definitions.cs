/*
 * Defines the byte codes for message types and object indexes, and the 32-bit flag layouts for the
 * control, status, process-data mask, input and output words. It also defines connection and
 * test-ram cycle states as plain enums.
 */
namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// Byte-backed, so every code fits in 0x00–0xFF. Casting an unlisted byte to this type gives an
/// unnamed value and does not fail.
/// </summary>
public enum CakeMessageType : byte
{
    None = 0x00,
    ReadObject = 0x10,
    WriteObject = 0x11,
    NonvolatileSaveObjects = 0x15,
    ReadProcessData = 0x20,
    FileList = 0xA0,
    FileOpen = 0xA1,
    FileWrite = 0xA2,
    FileRead = 0xA3,
    FileClose = 0xA4,
    FileCrc = 0xA5,
    ChangeState = 0xEE,
    Reset = 0xF0,
    ComTest = 0xFF
}

/// <summary>
/// Also byte-backed, with sparse values such as 0x01–0x05 and 0x0A–0x0D. A byte cast to this type
/// may therefore match no named member.
/// </summary>
public enum Cs9010ObjectIndex : byte
{
    TargetTolerance = 0x01,
    Kp = 0x02,
    Ki = 0x03,
    Kd = 0x04,
    PwmControlBand = 0x05,
    MotorOnDelay = 0x0A,
    MotorOffDelay = 0x0B,
    ValveInterlockDelay = 0x0C,
    MotorIdleOffDelay = 0x0D,
    ProgramTarget = 0x14,
    EncoderSensorOffset = 0x1E,
    EncoderCalibrationOffset = 0x1F,
    SpindlePosition = 0x20,
    SpindleModuloMax = 0x21,
    SpindleModuloMin = 0x22,
    EncoderSensorPosition = 0x23,
    PwmMaxDutyCount = 0x28,
    PwmMinDutyCount = 0x29,
    PwmDutyCount = 0x2A,
    SpindleError = 0x2B,
    SpindleErrorIntegral = 0x2C,
    SpindleErrorDerivative = 0x2D,
    SpindleErrorIntegralLimit = 0x2E,
    SpindlePositionM1 = 0x2F,
    SpindleControlDt = 0x30,
    ValveTimeConstantMs = 0x31,
    Inputs = 0x3C,
    Outputs = 0x46,
    OutputCurrent = 0x47,
    OutputVoltage = 0x48,
    OutputTemperature = 0x49,
    MotorRunTimeSeconds = 0x4A,
    EncoderPowerStatus = 0x50,
    InputPowerStatus = 0x51,
    ControlWord = 0x64,
    StatusWord = 0x65,
    ProcessDataMask = 0x66,
    RunTimeSeconds = 0xFD,
    BootCount = 0xFE,
    FirmwareVersion = 0xFF
}

/// <summary>
/// Bits combine with bitwise OR. For example, MotorOn | Enable is 0x01 | 0x80 = 0x81.
/// </summary>
[Flags]
public enum ControlWordBits : uint
{
    None = 0,
    MotorOn = 1u << 0,
    MotorOff = 1u << 1,
    Enable = 1u << 7,
    TestRamRetract = 1u << 14,
    TestRamExtend = 1u << 15,
    TestRamEnable = 1u << 16,
    /// <summary>
    /// 1u &lt;&lt; 31 is 0x80000000, which needs the unsigned backing type.
    /// </summary>
    ArmLog = 1u << 31
}

/// <summary>
/// Bits 0, 1, 7, 14, 15, 16 and 31 sit at the same positions as in ControlWordBits. Bits 27 to 30
/// have no control-word counterpart.
/// </summary>
[Flags]
public enum StatusWordBits : uint
{
    None = 0,
    MoveDone = 1u << 0,
    MotorIsOn = 1u << 1,
    Enabled = 1u << 7,
    TestRamRetracting = 1u << 14,
    TestRamExtending = 1u << 15,
    TestRamEnabled = 1u << 16,
    ApplicationActiveFlashBank = 1u << 27,
    ApplicationFlashEraseError = 1u << 28,
    ApplicationCrcOkay = 1u << 29,
    Logging = 1u << 30,
    LogArmed = 1u << 31
}

/// <summary>
/// Uses the ten bits 0 through 9, so setting all of them gives 0x3FF.
/// </summary>
[Flags]
public enum ProcessDataMaskBits : uint
{
    None = 0,
    SpindlePosition = 1u << 0,
    PwmDutyCount = 1u << 1,
    Inputs = 1u << 2,
    Outputs = 1u << 3,
    OutputCurrent = 1u << 4,
    OutputTemperature = 1u << 5,
    InputPowerStatus = 1u << 6,
    EncoderPowerStatus = 1u << 7,
    EncoderSensorPosition = 1u << 8,
    EncoderCalibrationOffset = 1u << 9
}

[Flags]
public enum InputWordBits : uint
{
    None = 0,
    MotorFault = 1u << 0,
    ExtendInput = 1u << 1,
    RetractInput = 1u << 2
}

[Flags]
public enum OutputWordBits : uint
{
    None = 0,
    ExtendOutput = 1u << 0,
    RetractOutput = 1u << 1,
    MotorOutput = 1u << 2
}

/// <summary>
/// Members are numbered 0 to 5.
/// </summary>
public enum Cs9010ConnectionState
{
    Disconnected = 0,
    Connected = 1,
    Initializing = 2,
    Ready = 3,
    ExclusiveAccess = 4,
    FirmwareUpload = 5
}

public enum Cs9010TestRamCycleState
{
    Idle = 0,
    Loading = 1,
    Dwelling = 2
}
