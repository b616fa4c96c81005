/*
 * One bit per selectable value, each named after a Cs9010ObjectIndex member, using bits 0 through
 * 9. Combine them with OR, so SpindlePosition | Inputs gives 0x5.
 */
using System;

namespace Solsarel.M50.Desktop.Drivers
{
    [Flags]
    public enum ProcessDataMaskBits : uint
    {
        None = 0x00000000,
        SpindlePosition = 0x00000001,    // 1
        PwmDutyCount = 0x00000002,       // 2
        Inputs = 0x00000004,             // 4
        Outputs = 0x00000008,            // 8
        OutputCurrent = 0x00000010,      // 16
        OutputTemperature = 0x00000020,  // 32
        InputPowerStatus = 0x00000040,   // 64
        EncoderPowerStatus = 0x00000080, // 128
        EncoderSensorPosition = 0x00000100,     // 256
        EncoderCalibrationOffset = 0x00000200,  // 512
    }
}
