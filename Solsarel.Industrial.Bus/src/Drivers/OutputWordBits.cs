/*
 * Output word flags, one low bit each for extend, retract and motor.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum OutputWordBits : uint
{
    None = 0x00000000,
    ExtendOutput = 0x00000001,
    RetractOutput = 0x00000002,
    MotorOutput = 0x00000004,
}
