/*
 * Coarse packet categories, where Unknown is 0 so an unset value reads as Unknown.
 */
namespace Solsarel.Industrial.Bus.Serial;

public enum PacketType
{
    Unknown,
    ReadObject,
    WriteObject,
    ReadProcessData,
    FirmwareOperation,
    Other,
}
