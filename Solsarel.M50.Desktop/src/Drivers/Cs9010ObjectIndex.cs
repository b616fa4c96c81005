/*
 * Numbers the device objects, each by a one-byte index, with Description strings as readable
 * labels. The indices fall in groups with gaps: 1–5, 10–13, 20, 30–35, 40–49, 60, 70–74, 80–81,
 * 100–102 and 253–255. A new member needs an unused number to stay distinct.
 */
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    public enum Cs9010ObjectIndex : byte
    {
        [Description("Target Tolerance")]
        TargetTolerance = 1,

        [Description("PID Kp")]
        Kp = 2,

        [Description("PID Ki")]
        Ki = 3,

        [Description("PID Kd")]
        Kd = 4,

        [Description("PWM Control band")]
        PwmControlBand = 5,

        [Description("Motor On Delay")]
        MotorOnDelay = 10,

        [Description("Motor Off Delay")]
        MotorOffDelay = 11,

        [Description("Valve interlock Delay")]
        ValveInterlockDelay = 12,

        [Description("Motor Idle Off Delay")]
        MotorIdleOffDelay = 13,

        [Description("Program Target Position")]
        ProgramTarget = 20,

        [Description("Encoder Sensor Offset")]
        EncoderSensorOffset = 30,

        [Description("Encoder Calibration Offset")]
        EncoderCalibrationOffset = 31,

        [Description("Spindle Position")]
        SpindlePosition = 32,

        [Description("Spindle Modulo Max")]
        SpindleModuloMax = 33,

        [Description("Spindle Modulo Min")]
        SpindleModuloMin = 34,

        [Description("Encoder Sensor Position")]
        EncoderSensorPosition = 35,

        [Description("Max PWM Duty Count Saved At Startup")]
        PwmMaxDutyCount = 40,

        [Description("Min PWM Duty Count Saved At Startup")]
        PwmMinDutyCount = 41,

        [Description("PWM Duty Count")]
        PwmDutyCount = 42,

        [Description("Spindle Error")]
        SpindleError = 43,

        [Description("Spindle Error Integral")]
        SpindleErrorIntegral = 44,

        [Description("Spindle Error Derivative")]
        SpindleErrorDerivative = 45,

        [Description("Spindle Error Integral Limit")]
        SpindleErrorIntegralLimit = 46,

        [Description("Current Spindle Position + 1")]
        SpindlePositionM1 = 47,

        [Description("Spindle Control Time Delta")]
        SpindleControlDt = 48,

        [Description("Valve Time Constant in Milliseconds")]
        ValveTimeConstantMs = 49,

        /// <summary>
        /// These bit positions match InputWordBits: ExtendInput is 0x2 (bit 1) and RetractInput is
        /// 0x4 (bit 2), while bit 0 (0x1) is MotorFault there.
        /// </summary>
        [Description("Application Inputs. Ext (bit 1)Ret (bit 2)")]
        Inputs = 60,

        /// <summary>
        /// Bits 0–2 match OutputWordBits: ExtendOutput is 0x1, RetractOutput 0x2 and MotorOutput
        /// 0x4. A value of 0x5, for example, sets the extend and motor bits.
        /// </summary>
        [Description("Application Ouputs.  Ext (bit 0) Ret (bit 1) Motor (bit 2)")]
        Outputs = 70,

        [Description("Motor Current mA (RMS Ampere)")]
        OutputCurrent = 71,

        [Description("Motor Voltage RMS")]
        OutputVoltage = 72,

        [Description("Motor Body Temperature C")]
        OutputTemperature = 73,

        [Description("Motor Run Time Seconds")]
        MotorRunTimeSeconds = 74,

        [Description("Encoder Power Status (0=Off, 1=On)")]
        EncoderPowerStatus = 80,

        [Description("Input Power Status (0=Off, 1=On)")]
        InputPowerStatus = 81,

        /// <summary>
        /// The bit names for the control and status words are listed in ControlWordBits and
        /// StatusWordBits.
        /// </summary>
        [Description("Control Word")]
        ControlWord = 100,
        
        [Description("Status Word")]
        StatusWord = 101,

        /// <summary>
        /// The mask bits are named in ProcessDataMaskBits, one per reportable object. A mask of
        /// 0x5, for example, selects SpindlePosition and Inputs.
        /// </summary>
        [Description("Process Data Mask: Selects which values to report each process data message.")]
        ProcessDataMask = 102,

        /// <summary>
        /// The top three indices, 253–255, sit at the end of the byte range, apart from the other
        /// objects.
        /// </summary>
        [Description("Application Run Time Seconds")]
        RunTimeSeconds = 253,

        [Description("Application Boot Count")]
        BootCount = 254,

        [Description("Firmware Version")]
        FirmwareVersion = 255
    }
}
