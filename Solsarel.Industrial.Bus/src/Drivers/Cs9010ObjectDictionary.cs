/*
 * Holds one CS9010 actuator's parameters, process values and status as plain settable properties,
 * keeping only the latest value of each. UpdateObject is the path for raw 32-bit words keyed by
 * object index: it picks one property per index and stores the word either unchanged or
 * reinterpreted as a signed int. GetFirmwareVersionString only reads FirmwareVersion, which
 * UpdateObject or a direct set fills. No call order is required, and no locking is done around the
 * shared properties.
 */
namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// Represents the internal object dictionary of a CS9010 actuator, holding
/// control parameters, process data, and diagnostic state.
/// </summary>
public class Cs9010ObjectDictionary
{
    /// <summary>
    /// Every int-typed property here is filled by UpdateObject through a plain cast, so each keeps
    /// the same 32 bits the device sent.
    /// </summary>
    public int TargetTolerance { get; set; }
    public int Kp { get; set; }
    public int Ki { get; set; }
    public int Kd { get; set; }
    public int PwmControlBand { get; set; }
    /// <summary>
    /// Several property names differ from their index names, e.g. this property is set by the
    /// MotorOnDelay index, so search by index when tracing updates.
    /// </summary>
    public uint MotorOnDelayMs { get; set; }
    public uint MotorOffDelayMs { get; set; }
    public uint ValveInterlockDelayMs { get; set; }
    public uint MotorIdleOffDelayMs { get; set; }
    public int ProgramTarget { get; set; }
    public int EncoderSensorOffset { get; set; }
    public int EncoderCalibrationOffset { get; set; }
    public int SpindlePosition { get; set; }
    public int EncoderSensorPosition { get; set; }
    /// <summary>
    /// Max is declared before Min here but handled after it in UpdateObject, so property order and
    /// case order do not line up.
    /// </summary>
    public int SpindleModuloMax { get; set; }
    public int SpindleModuloMin { get; set; }
    public uint PwmMaximumDutyCount { get; set; }
    public uint PwmMinimumDutyCount { get; set; }
    public uint PwmDutyCount { get; set; }
    public int SpindleError { get; set; }
    public int SpindleErrorIntegral { get; set; }
    public int SpindleErrorDerivative { get; set; }
    public int SpindleErrorIntegralLimit { get; set; }
    public int SpindlePositionM1 { get; set; }
    public uint SpindleControlDt { get; set; }
    public uint ValveTimeConstantMs { get; set; }
    public uint Inputs { get; set; }
    public uint Outputs { get; set; }
    public uint OutputCurrent { get; set; }
    public uint OutputVoltage { get; set; }
    public uint OutputTemperature { get; set; }
    public uint MotorRunTimeSeconds { get; set; }
    public uint EncoderPowerStatus { get; set; }
    public uint InputPowerStatus { get; set; }
    /// <summary>
    /// Only writes made through UpdateObject drop bits 0 and 1; assigning this property directly
    /// stores any value unchanged.
    /// </summary>
    public uint ControlWord { get; set; }
    public uint StatusWord { get; set; }
    public uint RunTimeSeconds { get; set; }
    public uint BootCounter { get; set; }
    public uint ProcessDataMask { get; set; }
    /// <summary>
    /// GetFirmwareVersionString reads only bits 0 to 23, so the top byte is ignored, e.g.
    /// 0xFF010500 still formats as "1.5.0".
    /// </summary>
    public uint FirmwareVersion { get; set; }

    /// <summary>
    /// Returns the <see cref="FirmwareVersion"/> as a dotted string in MAJOR.MINOR.PATCH format.
    /// </summary>
    public string GetFirmwareVersionString()
    {
        // Reads bits 16..23 as major, 8..15 as minor and the low byte as patch, as the identify
        // reply of the simulator beside it (SimulatedPacketEndpoint.2.cs) encodes them, so
        // 0x00010500 reads as "1.5.0".
        uint major = (FirmwareVersion >> 16) & 0xFF;
        // For 0x00010500, shifting right by 8 gives 0x000105, and masking with 0xFF keeps 0x05, so
        // minor is 5.
        uint minor = (FirmwareVersion >> 8) & 0xFF;
        uint patch = FirmwareVersion & 0xFF;
        // Each part is printed in decimal with no padding, so 0x000A0C03 gives "10.12.3", and a
        // value of zero gives "0.0.0".
        return $"{major}.{minor}.{patch}";
    }

    /// <summary>
    /// Updates a dictionary entry by index, preserving mapping stability as new firmware
    /// values are received.
    /// </summary>
    public void UpdateObject(Cs9010ObjectIndex index, uint value)
    {
        // Indexes not listed are ignored without error.
        switch (index)
        {
            // Signed fields take the raw 32 bits reinterpreted, e.g. 0xFFFFFFFF becomes -1 rather
            // than a large positive value.
            case Cs9010ObjectIndex.TargetTolerance: TargetTolerance = (int)value; break;
            // Gains are stored as the raw integers received, with no scaling or range check
            // applied here.
            case Cs9010ObjectIndex.Kp: Kp = (int)value; break;
            case Cs9010ObjectIndex.Ki: Ki = (int)value; break;
            case Cs9010ObjectIndex.Kd: Kd = (int)value; break;
            case Cs9010ObjectIndex.PwmControlBand: PwmControlBand = (int)value; break;
            case Cs9010ObjectIndex.MotorOnDelay: MotorOnDelayMs = value; break;
            case Cs9010ObjectIndex.MotorOffDelay: MotorOffDelayMs = value; break;
            case Cs9010ObjectIndex.ValveInterlockDelay: ValveInterlockDelayMs = value; break;
            case Cs9010ObjectIndex.MotorIdleOffDelay: MotorIdleOffDelayMs = value; break;
            case Cs9010ObjectIndex.ProgramTarget: ProgramTarget = (int)value; break;
            case Cs9010ObjectIndex.EncoderSensorOffset: EncoderSensorOffset = (int)value; break;
            case Cs9010ObjectIndex.EncoderCalibrationOffset: EncoderCalibrationOffset = (int)value; break;
            case Cs9010ObjectIndex.SpindlePosition: SpindlePosition = (int)value; break;
            case Cs9010ObjectIndex.EncoderSensorPosition: EncoderSensorPosition = (int)value; break;
            case Cs9010ObjectIndex.SpindleModuloMin: SpindleModuloMin = (int)value; break;
            case Cs9010ObjectIndex.SpindleModuloMax: SpindleModuloMax = (int)value; break;
            // This index is named PwmMaxDutyCount but fills PwmMaximumDutyCount, and the next case
            // does the same for the minimum.
            case Cs9010ObjectIndex.PwmMaxDutyCount: PwmMaximumDutyCount = value; break;
            case Cs9010ObjectIndex.PwmMinDutyCount: PwmMinimumDutyCount = value; break;
            case Cs9010ObjectIndex.PwmDutyCount: PwmDutyCount = value; break;
            case Cs9010ObjectIndex.SpindleError: SpindleError = (int)value; break;
            case Cs9010ObjectIndex.SpindleErrorIntegral: SpindleErrorIntegral = (int)value; break;
            case Cs9010ObjectIndex.SpindleErrorDerivative: SpindleErrorDerivative = (int)value; break;
            case Cs9010ObjectIndex.SpindleErrorIntegralLimit: SpindleErrorIntegralLimit = (int)value; break;
            case Cs9010ObjectIndex.SpindlePositionM1: SpindlePositionM1 = (int)value; break;
            // Unsigned fields such as this one take the word unchanged, so 0xFFFFFFFF stays
            // 4294967295.
            case Cs9010ObjectIndex.SpindleControlDt: SpindleControlDt = value; break;
            case Cs9010ObjectIndex.ValveTimeConstantMs: ValveTimeConstantMs = value; break;
            case Cs9010ObjectIndex.Inputs: Inputs = value; break;
            case Cs9010ObjectIndex.Outputs: Outputs = value; break;
            case Cs9010ObjectIndex.OutputCurrent: OutputCurrent = value; break;
            case Cs9010ObjectIndex.OutputVoltage: OutputVoltage = value; break;
            case Cs9010ObjectIndex.OutputTemperature: OutputTemperature = value; break;
            case Cs9010ObjectIndex.MotorRunTimeSeconds: MotorRunTimeSeconds = value; break;
            case Cs9010ObjectIndex.EncoderPowerStatus: EncoderPowerStatus = value; break;
            case Cs9010ObjectIndex.InputPowerStatus: InputPowerStatus = value; break;
            // The two lowest bits are always cleared before storing, so ControlWord never holds
            // bits 0 or 1 set.
            case Cs9010ObjectIndex.ControlWord: ControlWord = value & ~3u; break;
            case Cs9010ObjectIndex.StatusWord: StatusWord = value; break;
            case Cs9010ObjectIndex.RunTimeSeconds: RunTimeSeconds = value; break;
            // The index BootCount writes to the property BootCounter.
            case Cs9010ObjectIndex.BootCount: BootCounter = value; break;
            case Cs9010ObjectIndex.ProcessDataMask: ProcessDataMask = value; break;
            // A repeated update for the same index overwrites the earlier value, so the last write
            // wins and no history is kept.
            case Cs9010ObjectIndex.FirmwareVersion: FirmwareVersion = value; break;
        }
    }
}
