/*
 * Lists the one-byte message codes exchanged with the device. The byte base type keeps every code
 * within 0x00–0xFF, and the Description attributes give display text that can be read through
 * reflection.
 */
using System.ComponentModel;

namespace Solsarel.M50.Desktop.Drivers
{
    public enum CakeMessageType : byte
    {
        /// <summary>
        /// Zero is a named value, so a default-initialized field reads as None instead of as a real
        /// command.
        /// </summary>
        None = 0x00,
        [Description("CS9010 Read Object")]
        ReadObject = 0x10,              // 16
        [Description("CS9010 Write Object")]
        WriteObject = 0x11,             // 17
        [Description("CS9010 Write Object (non-volatile)")]
        NonvolatileSaveObjects = 0x15,  // 21
        [Description("CS9010 Spindle State (binary)")]
        ReadProcessData = 0x20,         // 32
        /// <summary>
        /// The file operations take one contiguous block of codes, 0xA0 through 0xA5.
        /// </summary>
        [Description("File List")]
        FileList = 0xA0,        // 160
        [Description("File Open")]
        FileOpen = 0xA1,        // 161
        [Description("File Write")]
        FileWrite = 0xA2,       // 162
        [Description("File Read")]
        FileRead = 0xA3,        // 163
        [Description("File Close")]
        FileClose = 0xA4,       // 164
        [Description("File CRC")]
        FileCrc = 0xA5,         // 165
        [Description("Change State")]
        ChangeState = 0xEE,
        [Description("Reset")]
        Reset = 0xF0,
        [Description("Communication Test")]
        ComTest = 0xFF,
    }
}
