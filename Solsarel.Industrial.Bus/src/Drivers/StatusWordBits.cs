/*
 * Status word flags. Enabled, the three test ram bits and LogArmed sit at the same positions as
 * their ControlWordBits counterparts, and flash and logging flags fill the top five bits.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum StatusWordBits : uint
{
    None = 0x00000000,
    MoveDone = 0x00000001,
    MotorIsOn = 0x00000002,
    Enabled = 0x00000080,
    TestRamRetracting = 0x00004000,
    TestRamExtending = 0x00008000,
    TestRamEnabled = 0x00010000,
    ApplicationActiveFlashBank = 0x08000000,
    ApplicationFlashEraseError = 0x10000000,
    ApplicationCrcOkay = 0x20000000,
    Logging = 0x40000000,
    LogArmed = 0x80000000,
}
