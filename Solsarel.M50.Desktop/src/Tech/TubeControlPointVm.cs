/*
 * View model that offers the string descriptions of the control geometry types and dimension types
 * as choice lists, with observable properties for the selected strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;

namespace Solsarel.M50.Desktop.Tech;

public partial class TubeControlPointVm : ViewModelBase
{
	public string[] AvailableGeometryTypes { get; init; }
	/// <summary>
	/// ObservableProperty generates a public SelectedGeometryTypeString property from this field
	/// that raises change notification.
	/// </summary>
	[ObservableProperty] private string _selectedGeometryTypeString = null!;

	public string[] AvailableControlPointDimensionTypes { get; init; }
	[ObservableProperty] private string _selectedDimensionTypeString = null!;

	public TubeControlPointVm()
	{
		// Lists four geometry choices in the order Start, BendInside, BendOutside, End, and each
		// entry is the type's description rather than the enum value.
		AvailableGeometryTypes =
		[
			ControlGeometryType.Start.GetStringDescription(),
			ControlGeometryType.BendInside.GetStringDescription(),
			ControlGeometryType.BendOutside.GetStringDescription(),
			ControlGeometryType.End.GetStringDescription(),
		];

		// Lists three dimension choices, Absolute, Relative and LengthAngle, each as its string
		// description.
		AvailableControlPointDimensionTypes =
		[
			ControlPointDimensionType.Absolute.GetStringDescription(),
			ControlPointDimensionType.Relative.GetStringDescription(),
			ControlPointDimensionType.LengthAngle.GetStringDescription(),
		];
	}
}
