/*
 * Copies stored settings records onto the object dictionary of a Cs9010Service, with one extension
 * method for each settings type: gain map, pump timing and spindle encoder offset. Each method
 * only assigns properties, one at a time; none reads values back or checks them.
 */
using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop.Machine;

public static class Cs9010ObjectDictionaryExtensions
{
	public static void AssignGainMap(this Cs9010Service service, SingleAxisCylinderGainMap gainMap)
	{
		service.ObjectDictionary.Kp = gainMap.Kp;
		service.ObjectDictionary.Ki = gainMap.Ki;
		service.ObjectDictionary.Kd = gainMap.Kd;
		service.ObjectDictionary.SpindleErrorIntegralLimit = gainMap.IntegralLimit;
		// PwmControlBand and TargetTolerance are already int on the gain map, so these casts leave
		// the values unchanged.
		service.ObjectDictionary.PwmControlBand = (int)gainMap.PwmControlBand;
		service.ObjectDictionary.TargetTolerance = (int)gainMap.TargetTolerance;
		// The gain map's minimum duty cycle is written unchanged into a field named as a duty
		// count.
		service.ObjectDictionary.PwmMinimumDutyCount = gainMap.PwmMinimumDutyCycle;
		service.ObjectDictionary.ValveTimeConstantMs = gainMap.ValveConstantMs;
	}

	public static void AssignPumpSettings(this Cs9010Service service, PumpSettings pumpSettings)
	{
		// All four pump delays are copied as they are, without unit conversion.
		service.ObjectDictionary.MotorOnDelayMs = pumpSettings.MotorOnDelay;
		service.ObjectDictionary.MotorOffDelayMs = pumpSettings.MotorOffDelay;
		service.ObjectDictionary.ValveInterlockDelayMs = pumpSettings.ValveInterlockDelay;
		service.ObjectDictionary.MotorIdleOffDelayMs = pumpSettings.MotorIdleOffDelay;
	}
	
	public static void AssignSpindleEncoderSettings(this Cs9010Service service, SpindleEncoderSettings spindleEncoderSettings)
	{
		service.ObjectDictionary.EncoderCalibrationOffset = spindleEncoderSettings.EncoderCalibrationOffsetCounts;
	}
}
