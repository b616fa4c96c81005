/*
 * Latches machine inputs sampled on each call: it arms when an extend move finishes with the
 * spindle past zero, then requests one advance once both inputs drop and the bend angle is near
 * zero.
 */
namespace Solsarel.M50.Desktop.Tech;

public sealed class AutoAdvanceBendTrigger
{
    private AutoAdvanceBendTriggerState _state;

    /// <summary>
    /// True while armed or pending, so the indicator stays lit until Reset.
    /// </summary>
    public bool ShowAdvanceIndicator => _state != AutoAdvanceBendTriggerState.Idle;

    public const double BendAngleZeroToleranceDegrees = 0.05;

    public AutoAdvanceBendTriggerResult Observe(
        bool extendInput,
        bool retractInput,
        bool moveDone,
        double spindlePosition,
        double bendAngle)
    {
        if (_state == AutoAdvanceBendTriggerState.Idle
            && extendInput
            && moveDone
            && spindlePosition > 0)
        {
            _state = AutoAdvanceBendTriggerState.Armed;
            return AutoAdvanceBendTriggerResult.Armed;
        }

        // Only reachable from Armed, so one arming yields at most one request until Reset.
        if (_state == AutoAdvanceBendTriggerState.Armed
            && !extendInput
            && !retractInput
            && bendAngle <= BendAngleZeroToleranceDegrees)
        {
            _state = AutoAdvanceBendTriggerState.AdvancePending;
            return AutoAdvanceBendTriggerResult.AdvanceRequested;
        }

        // AdvancePending matches neither branch and ignores all input.
        return AutoAdvanceBendTriggerResult.None;
    }

    public void Reset()
    {
        _state = AutoAdvanceBendTriggerState.Idle;
    }

    private enum AutoAdvanceBendTriggerState
    {
        Idle,
        Armed,
        AdvancePending
    }
}
