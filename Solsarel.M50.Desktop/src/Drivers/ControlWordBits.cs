/*
 * Bit flags for the control word. Flags lets values combine with bitwise OR, so MotorOn | Enable
 * gives 0x00000081. Enable and the test RAM bits have the same positions as bits in
 * StatusWordBits, and so does ArmLog with LogArmed.
 */
using System;
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    [Flags]
    public enum ControlWordBits : uint
    {
        None = 0x00000000,

        [Description("Motor On")]
        MotorOn = 0x00000001,

        [Description("Motor Off")]
        MotorOff = 0x00000002,
        
        [Description("Enable Control")]
        Enable = 0x00000080,

        [Description("Command to Test RAM Cycle to retract")]
        TestRamRetract = 0x00004000,

        [Description("Command to Test RAM Cycle to extend")]
        TestRamExtend = 0x00008000,

        [Description("Test RAM Enable")]
        TestRamEnable = 0x00010000,

        [Description("Arm Logging (logs will output via streaming binary protocol)")]
        ArmLog = 0x80000000
    }
}
