/*
 * Journal condition codes held as uint and numbered 0 through 3.
 */
namespace Solsarel.Industrial.Bus.Drivers;

public enum Cs9010JournalState : uint
{
    None = 0,
    Healthy = 1,
    Degraded = 2,
    Unavailable = 3,
}
