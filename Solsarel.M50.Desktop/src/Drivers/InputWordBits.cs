/*
 * Flags for the input word. Bits combine, so 0x6 means the extend and retract inputs are both
 * active, and None means all inputs are normal.
 */
using System;
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    [Flags]
    public enum InputWordBits : uint
    {
        None = 0x00000000,

        [Description("0=Normal 1=Motor Fault")]
        MotorFault = 0x00000001,
        
        [Description("0=Normal 1=Extend Button/Switch Active")]
        ExtendInput = 0x00000002,

        [Description("0=Normal 1=Retract Button/Switch Active")]
        RetractInput = 0x00000004
    }
}
