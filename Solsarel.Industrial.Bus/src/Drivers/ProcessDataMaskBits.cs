/*
 * Process-data mask with one bit per field across the low ten bits, e.g. SpindlePosition | Inputs
 * | Outputs gives 0xD.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum ProcessDataMaskBits : uint
{
    None = 0x00000000,
    SpindlePosition = 0x00000001,
    PwmDutyCount = 0x00000002,
    Inputs = 0x00000004,
    Outputs = 0x00000008,
    OutputCurrent = 0x00000010,
    OutputTemperature = 0x00000020,
    InputPowerStatus = 0x00000040,
    EncoderPowerStatus = 0x00000080,
    EncoderSensorPosition = 0x00000100,
    EncoderCalibrationOffset = 0x00000200,
}
