/*
 * Test ram cycle states: Idle is 0, Loading is 1 and Dwelling is 2.
 */
namespace Solsarel.Industrial.Bus.Drivers;

public enum Cs9010TestRamCycleState
{
    Idle = 0,
    Loading,
    Dwelling,
}
