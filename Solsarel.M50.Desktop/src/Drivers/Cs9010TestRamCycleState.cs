/*
 * States take implicit values 0–2 in declaration order, so reordering changes them.
 */
namespace Solsarel.M50.Desktop.Drivers
{
    public enum Cs9010TestRamCycleState : int
    {
        Idle,            // 0
        Loading,         // 1
        Dwelling         // 2
    }
}
