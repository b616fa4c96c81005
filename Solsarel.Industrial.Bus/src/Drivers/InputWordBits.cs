/*
 * Input word flags, each using one of the three lowest bits.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum InputWordBits : uint
{
    None = 0x00000000,
    MotorFault = 0x00000001,
    ExtendInput = 0x00000002,
    RetractInput = 0x00000004,
}
