/*
 * Three outcomes of a trigger check: none, armed, or advance requested.
 */
namespace Solsarel.M50.Desktop.Tech;

public enum AutoAdvanceBendTriggerResult
{
    None,
    Armed,
    AdvanceRequested
}
