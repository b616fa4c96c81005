/*
 * Flags for the status word. Several states can be set at once, so test a single bit with a
 * bitwise AND. Enabled (0x80) and the test RAM bits 0x4000–0x10000 have the same positions as bits
 * in ControlWordBits, and LogArmed matches ArmLog at 0x80000000.
 */
using System;
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    [Flags]
    public enum StatusWordBits : uint
    {
        None = 0x00000000,

        [Description("Last Move Done")]
        MoveDone = 0x00000001,

        [Description("Motor on")]
        MotorIsOn = 0x00000002,
        
        [Description("Control Enabled")]
        Enabled = 0x00000080,

        [Description("Test RAM Cycle to Mid is Active")]
        TestRamRetracting = 0x00004000,

        [Description("Test RAM Cycle to Stop is Active")]
        TestRamExtending = 0x00008000,
        
        [Description("Test RAM Enabled")]
        TestRamEnabled = 0x00010000,
        
        /// <summary>
        /// The application flags fill the top five bits, 0x08000000 through 0x80000000.
        /// </summary>
        [Description("Currently Running Flash Bank Number")]
        ApplicationActiveFlashBank = 0x08000000,

        [Description("Flash Erase Error")]
        ApplicationFlashEraseError = 0x10000000,

        [Description("Application CRC Good")]
        ApplicationCrcOkay = 0x20000000,

        [Description("Logging (binary streaming mode output)")]
        Logging = 0x40000000,

        [Description("Log Armed")]
        LogArmed = 0x80000000
    }
}
