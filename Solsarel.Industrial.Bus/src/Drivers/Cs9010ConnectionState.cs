/*
 * Link stages: Disconnected is 0, and the later members count up from 1 to 5.
 */
namespace Solsarel.Industrial.Bus.Drivers;

public enum Cs9010ConnectionState
{
    Disconnected = 0,
    Connected,
    Initializing,
    Ready,
    ExclusiveAccess,
    FirmwareUpload,
}
