/*
 * Shows a control point's geometry and dimension types as strings, read from ControlPoint on each
 * access.
 */
namespace Solsarel.M50.Desktop.Tech;

public class TubeControlPointSummaryVm
{
	public TubeControlPoint ControlPoint { get; set; } = null!;
	public string GeometryType => ControlPoint.GeometryType.ToString();
	public string DimensionType => ControlPoint.DimensionType.ToString();
}
