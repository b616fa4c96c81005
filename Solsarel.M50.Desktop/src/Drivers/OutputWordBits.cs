/*
 * Flags for the output word. MotorOutput | ExtendOutput gives 0x5, and None (0) means every output
 * is off.
 */
using System;
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    [Flags]
    public enum OutputWordBits : uint
    {
        None = 0x00000000,

        [Description("0=Off 1=Extend")]
        ExtendOutput = 0x00000001,

        [Description("0=Off 1=Retract")]
        RetractOutput = 0x00000002,

        [Description("0=Off 1=On")]
        MotorOutput = 0x00000004
    }
}
