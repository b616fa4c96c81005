/*
 * Lists bender motion states: idle, extending, retracting, stopped.
 */
namespace Solsarel.M50.Desktop.ViewModels
{
    public enum BenderMotionState
    {
        Idle,
        Extending,
        Retracting,
        Stopped,
    }
}
