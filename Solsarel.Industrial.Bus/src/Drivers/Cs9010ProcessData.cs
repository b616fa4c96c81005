using Solsarel.Industrial.Bus.Utilities;

namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// Represents the default scaling factors and masks applied to raw process
/// data received from a CS9010 actuator.
/// </summary>
public class Cs9010ProcessData
{
    /// <summary>
    /// This combination is fixed at compile time; ProcessDataMask below starts at 0 and is not
    /// initialised from it.
    /// </summary>
    public const ProcessDataMaskBits DefaultProcessDataMask =
            ProcessDataMaskBits.SpindlePosition |
            ProcessDataMaskBits.PwmDutyCount |
            ProcessDataMaskBits.Inputs |
            ProcessDataMaskBits.Outputs |
            ProcessDataMaskBits.OutputCurrent |
            ProcessDataMaskBits.OutputTemperature |
            ProcessDataMaskBits.InputPowerStatus |
            ProcessDataMaskBits.EncoderPowerStatus;

    public StatusWordBits StatusWord { get; set; }
    public uint ProcessDataMask { get; set; }

    public InputWordBits Inputs { get; set; }
    public OutputWordBits Outputs { get; set; }
    public uint OutputCurrent { get; set; }
    public uint OutputTemperature { get; set; }
    public uint InputPowerStatusWord { get; set; }
    public uint EncoderPowerStatusWord { get; set; }
    /// <summary>
    /// Eight-sample window, so SpindlePosition lags raw readings and reflects fewer samples until
    /// eight have arrived.
    /// </summary>
    private MovingAverage _spindlePositionMovingAverage = new(8);
    public double SpindlePosition => _spindlePositionMovingAverage.AverageValue;
    public int EncoderSensorPositionCounts { get; set; }
    public int EncoderCalibrationOffsetCounts { get; set; }
    public uint PwmDutyCycle { get; set; }

    public bool ExtendInput => Inputs.HasFlag(InputWordBits.ExtendInput);
    public bool ExtendOutput => Outputs.HasFlag(OutputWordBits.ExtendOutput);
    public bool RetractInput => Inputs.HasFlag(InputWordBits.RetractInput);
    public bool RetractOutput => Outputs.HasFlag(OutputWordBits.RetractOutput);
    public bool MotorOutput => Outputs.HasFlag(OutputWordBits.MotorOutput);
    public bool MoveDone => StatusWord.HasFlag(StatusWordBits.MoveDone);
    public bool TestRamEnabled => StatusWord.HasFlag(StatusWordBits.TestRamEnabled);
    /// <summary>
    /// Tests the drive's own TestRamExtending or TestRamRetracting status bit, so the direction of
    /// travel can be told apart.
    /// </summary>
    public bool TestRamExtending => StatusWord.HasFlag(StatusWordBits.TestRamExtending);
    public bool TestRamRetracting => StatusWord.HasFlag(StatusWordBits.TestRamRetracting);
    public bool Logging => StatusWord.HasFlag(StatusWordBits.Logging);
    public bool Enabled => StatusWord.HasFlag(StatusWordBits.Enabled);
    public bool MotorOn => StatusWord.HasFlag(StatusWordBits.MotorIsOn);

    /// <summary>
    /// Updates the spindle position value with a new reading.
    /// </summary>
    public void UpdateSpindlePosition(double newValue) => _spindlePositionMovingAverage.In(newValue);
}
