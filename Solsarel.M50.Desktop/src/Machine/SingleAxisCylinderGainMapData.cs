/*
 * Defines the gain-map entity, which holds PID gains and PWM and tolerance settings for one
 * cylinder, together with a value comparison. It also provides the two built-in maps for the M50.
 * Control band and target tolerance are given in degrees and converted to encoder counts when the
 * defaults are built.
 */
using System;
using Solsarel.Core;
using Solsarel.M50.Desktop.Drivers;

namespace Solsarel.M50.Desktop.Machine;

public class SingleAxisCylinderGainMap : Entity
{
	public required string MapName { get; set; }
	
	public int Kp { get; set; }
	public int Ki { get; set; }
	public int Kd { get; set; }
	/// <summary>
	/// Starts at Int32.MaxValue when a map does not set it; both defaults override it, with 0 and
	/// 2500.
	/// </summary>
	public int IntegralLimit { get; set; } = Int32.MaxValue;
	public uint PwmMinimumDutyCycle { get; set; }
	public int PwmControlBand { get; set; }
	public int TargetTolerance { get; set; }
	public uint ValveConstantMs { get; set; }

	public bool ValueEquals(SingleAxisCylinderGainMap other)
	{
		if (other is null) return false;
		// Names match regardless of case, so "3 inch cylinder" equals "3 Inch Cylinder". Id is not
		// compared, so a stored copy with any Id still matches its default.
		return MapName.Equals(other.MapName, StringComparison.InvariantCultureIgnoreCase) &&
		       Kp == other.Kp &&
		       Ki == other.Ki &&
		       Kd == other.Kd &&
		       IntegralLimit == other.IntegralLimit &&
		       PwmMinimumDutyCycle == other.PwmMinimumDutyCycle &&
		       PwmControlBand == other.PwmControlBand &&
		       TargetTolerance == other.TargetTolerance &&
		       ValveConstantMs == other.ValveConstantMs;
	}
	
}

public static class SingleAxisCylinderGainMapData
{
	/// <summary>
	/// The two defaults differ only in Id, MapName and IntegralLimit.
	/// </summary>
	public static SingleAxisCylinderGainMap[] DefaultM50Data =
	[
		// Important note:
		// Kp of 5 holds pressure for over a second
		// but it takes no time for the valve to cycle
		// there's a faster system with 1000,0,10
		
		new ()
		{
			Id = 0,
			MapName = "3 Inch Cylinder",
			Kp = 1000,
			Ki = 0,
			Kd = 50,
			IntegralLimit = 0,
			PwmMinimumDutyCycle = 7500,
			PwmControlBand = M50Helpers.ConvertDegreesToEncoder(3.0),
			TargetTolerance = M50Helpers.ConvertDegreesToEncoder(0.2),
			ValveConstantMs = 40
		},
		new ()
		{
			Id = 1,
			MapName = "2 Inch Cylinder",
			Kp = 1000,
			Ki = 0,
			Kd = 50,
			IntegralLimit = 2500,
			PwmMinimumDutyCycle = 7500,
			PwmControlBand = M50Helpers.ConvertDegreesToEncoder(3.0),
			TargetTolerance = M50Helpers.ConvertDegreesToEncoder(0.2),
			ValveConstantMs = 40
		}
	];
}
