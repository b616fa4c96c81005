/*
 * Single-bit flags of a 32-bit control word that combine with bitwise OR, e.g. MotorOn | Enable
 * gives 0x81.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum ControlWordBits : uint
{
    None = 0x00000000,
    MotorOn = 0x00000001,
    MotorOff = 0x00000002,
    Enable = 0x00000080,
    TestRamRetract = 0x00004000,
    TestRamExtend = 0x00008000,
    TestRamEnable = 0x00010000,
    ArmLog = 0x80000000,
}
