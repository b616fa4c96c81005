/*
 * Byte codes for Cake message kinds: object read, write and save at 0x1x, process data at 0x20,
 * file operations at 0xAx, and control codes near the top.
 */
namespace Solsarel.Industrial.Bus.Drivers;

public enum CakeMessageType : byte
{
    None = 0x00,
    ReadObject = 0x10,
    WriteObject = 0x11,
    NonvolatileSaveObjects = 0x15,
    ReadProcessData = 0x20,
    FileList = 0xA0,
    FileOpen = 0xA1,
    FileWrite = 0xA2,
    FileRead = 0xA3,
    FileClose = 0xA4,
    FileCrc = 0xA5,
    ChangeState = 0xEE,
    Reset = 0xF0,
    ComTest = 0xFF,
}
