/*
 * Collects a tube with its optional bend, material, profile and die set data, load and spring
 * angles with override flags, pressure screw positions, a target angle and unresolved references,
 * all set only at initialization.
 */
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.Tech;

public class TubeControllerState
{
	public Tube Tube { get; init; } = null!;
	public TubeBend? Bend { get; init; }
	public Material? Material { get; init; }
	public MaterialProfileEntity? Profile { get; init; }
	public DieSet? DefaultDieSet { get; init; }
	public DieSet? BendDieSet { get; init; }
	public DieSetMaterialProfileParameters? DefaultDieSetMaterialProfileParameters { get; init; }
	public DieSetMaterialProfileParameters? BendDieSetMaterialProfileParameters { get; init; }
	public double LoadAngle { get; init; }
	public bool OverrideLoadAngle { get; init; }
	public double SpringAngle { get; init; }
	public bool OverrideSpringAngle { get; init; }
	public double PressureScrewPosition { get; init; }
	public int PressureScrewNutPosition { get; init; }
	public double TargetAngle { get; init; }

	/// <summary>
	/// Defaults to an empty list rather than null, so callers can enumerate it without a null
	/// check.
	/// </summary>
	public IReadOnlyList<UnresolvedReference> UnresolvedReferences { get; init; } =
		Array.Empty<UnresolvedReference>();
}
