/*
 * Keeps a local image of the CS-9010 object dictionary as plain properties and a decoded view of
 * process data. Cs9010ObjectDictionary.UpdateObject takes a raw 32-bit value and an object index,
 * and stores the value in the matching property, converting it to int for signed ones. Its helper
 * methods turn the firmware version and storage status words into display strings.
 * Cs9010ProcessData holds the status, input and output words, with flag properties that test
 * single bits, and passes spindle position samples through a MovingAverage. The two classes share
 * no state; a caller fills each one separately.
 */
using System.Collections.Generic;
using Solsarel.Industrial.Bus.Serial;
using Solsarel.Industrial.Bus.Utilities;

namespace Solsarel.Industrial.Bus.Drivers
{
    /// <summary>
    /// Holds the current plain-value dense-factor image of the locally supported CS-9010 object dictionary.
    /// </summary>
    public class Cs9010ObjectDictionary
    {
        /// <summary>
        /// Signed properties get their value through UpdateObject's (int) cast, which is unchecked
        /// by default. For example, 0xFFFFFFFF becomes -1 rather than throwing.
        /// </summary>
        public int TargetTolerance { get; set; }

        public int Kp { get; set; }

        public int Ki { get; set; }

        public int Kd { get; set; }

        public int PwmControlBand { get; set; }

        /// <summary>
        /// The delay properties stay uint, so UpdateObject copies the raw value without conversion.
        /// </summary>
        public uint MotorOnDelayMs { get; set; }

        public uint MotorOffDelayMs { get; set; }

        public uint ValveInterlockDelayMs { get; set; }

        public uint MotorIdleOffDelayMs { get; set; }

        public int ProgramTarget { get; set; }

        public int EncoderSensorOffset { get; set; }

        public int EncoderCalibrationOffset { get; set; }

        public int SpindlePosition { get; set; }

        public int EncoderSensorPosition { get; set; }

        public int SpindleModuloMax { get; set; }

        public int SpindleModuloMin { get; set; }

        public uint PwmMaximumDutyCount { get; set; }

        public uint PwmMinimumDutyCount { get; set; }

        public uint PwmDutyCount { get; set; }

        public int SpindleError { get; set; }

        public int SpindleErrorIntegral { get; set; }

        public int SpindleErrorDerivative { get; set; }

        public int SpindleErrorIntegralLimit { get; set; }

        public int SpindlePositionM1 { get; set; }

        public uint SpindleControlDt { get; set; }

        public uint ValveTimeConstantMs { get; set; }

        /// <summary>
        /// Inputs and Outputs keep the raw bit words here; only Cs9010ProcessData decodes them into
        /// flags.
        /// </summary>
        public uint Inputs { get; set; }

        public uint Outputs { get; set; }

        public uint OutputCurrent { get; set; }

        public uint OutputVoltage { get; set; }

        public uint OutputTemperature { get; set; }

        public uint MotorRunTimeSeconds { get; set; }

        public uint EncoderPowerStatus { get; set; }

        public uint InputPowerStatus { get; set; }

        /// <summary>
        /// UpdateObject strips the MotorOn and MotorOff bits before storing, so this property never
        /// holds either of them even when the device reports them.
        /// </summary>
        public uint ControlWord { get; set; }

        public uint StatusWord { get; set; }

        /// <summary>
        /// Both GetStorageStatusString and GetJournalStatusString decode this word.
        /// </summary>
        public uint StorageStatus { get; set; }

        public uint RunTimeSeconds { get; set; }

        public uint BootCounter { get; set; }

        public uint ProcessDataMask { get; set; }

        public uint FirmwareVersion { get; set; }


        /// <summary>
        /// Returns the firmware version as a human-readable M.N.B string (e.g. "1.5.0").
        /// Derived from bits [24:31] Major, [16:23] Minor, [0:15] Build of the raw FirmwareVersion uint32.
        /// </summary>
        public string GetFirmwareVersionString()
        {
            // The top byte is the major number. For 0x01050000 the shift leaves 0x01, giving major
            // 1.
            var major = (FirmwareVersion >> 24) & 0xFF;
            // The next byte is the minor number. For 0x01050000 this gives 0x05, so the string
            // reads "1.5.0".
            var minor = (FirmwareVersion >> 16) & 0xFF;
            // The low 16 bits are the build number, so builds up to 65535 fit without reaching the
            // minor byte.
            var build = FirmwareVersion & 0xFFFF;

            return $"{major}.{minor}.{build}";
        }

        /// <summary>
        /// Builds a "; "-joined list of labels followed by the raw word in hex. The first label
        /// always comes from the low two bits, which select one of four values (0 to 3), so the
        /// list is never empty. Flag labels follow in the fixed order of the AddIfSet calls.
        /// </summary>
        public string GetStorageStatusString()
        {
            var values = new List<string>();
            values.Add((Cs9010JournalState)(StorageStatus & 0x03) switch
            {
                Cs9010JournalState.None => "No Journal",
                Cs9010JournalState.Healthy => "Journal Healthy",
                Cs9010JournalState.Degraded => "Journal Degraded",
                Cs9010JournalState.Unavailable => "Journal Unavailable",
                _ => "Journal Unknown"
            });

            // The whole word is cast to the flags enum, and each AddIfSet call then tests one
            // member against it.
            var flags = (Cs9010StorageStatusBits)StorageStatus;
            AddIfSet(values, flags, Cs9010StorageStatusBits.LegacyCountersActive, "Legacy Counters");
            AddIfSet(values, flags, Cs9010StorageStatusBits.MigrationPending, "Migration Pending");
            AddIfSet(values, flags, Cs9010StorageStatusBits.FileSystemUnavailable, "File System Unavailable");
            AddIfSet(values, flags, Cs9010StorageStatusBits.JournalConflict, "Journal Conflict");
            AddIfSet(values, flags, Cs9010StorageStatusBits.JournalUnsupported, "Journal Unsupported");
            AddIfSet(values, flags, Cs9010StorageStatusBits.CounterDataPartial, "Counter Data Partial");
            AddIfSet(values, flags, Cs9010StorageStatusBits.LastSaveFailed, "Last Save Failed");
            AddIfSet(values, flags, Cs9010StorageStatusBits.MaintenanceFailed, "Maintenance Failed");
            AddIfSet(values, flags, Cs9010StorageStatusBits.FirmwareRejected, "Firmware Rejected");
            AddIfSet(values, flags, Cs9010StorageStatusBits.DowngradeRejected, "Downgrade Rejected");

            // "X8" prints the word as eight upper-case hex digits, padded with zeros. For example,
            // 1 prints as "(0x00000001)".
            return $"{string.Join("; ", values)} (0x{StorageStatus:X8})";
        }

        /// <summary>
        /// Gives a three-way summary of the low two bits. Every state other than Healthy and
        /// Degraded, including None, Unavailable and any unnamed value, yields "Fail".
        /// </summary>
        public string GetJournalStatusString()
        {
            return (Cs9010JournalState)(StorageStatus & 0x03) switch
            {
                Cs9010JournalState.Healthy => "Healthy",
                Cs9010JournalState.Degraded => "Degraded",
                _ => "Fail"
            };
        }

        /// <summary>
        /// The test passes if any bit of the given flag is set in status. For single-bit flags this
        /// means the flag is present.
        /// </summary>
        private static void AddIfSet(List<string> values, Cs9010StorageStatusBits status, Cs9010StorageStatusBits bit, string label)
        {
            // Labels are appended, so the order of calls sets the order of the output text.
            if ((status & bit) != 0) values.Add(label);
        }

        /// <summary>
        /// Update one dictionary index without interpreting payload architecture.
        /// </summary>
        public void UpdateObject(Cs9010ObjectIndex index, uint value)
        {
            // An index with no case here, such as one outside the supported dictionary, is ignored
            // silently. No property changes and no error is raised.
            switch (index)
            {
                case Cs9010ObjectIndex.TargetTolerance:
                    // With the default unchecked cast, a negative tolerance sent as two's
                    // complement comes back out as the same negative int.
                    TargetTolerance = (int)value;
                    break;

                case Cs9010ObjectIndex.Kp:
                    Kp = (int)value;
                    break;

                case Cs9010ObjectIndex.Ki:
                    Ki = (int)value;
                    break;

                case Cs9010ObjectIndex.Kd:
                    Kd = (int)value;
                    break;

                case Cs9010ObjectIndex.PwmControlBand:
                    PwmControlBand = (int)value;
                    break;

                case Cs9010ObjectIndex.MotorOnDelay:
                    MotorOnDelayMs = value;
                    break;

                case Cs9010ObjectIndex.MotorOffDelay:
                    MotorOffDelayMs = value;
                    break;

                case Cs9010ObjectIndex.ValveInterlockDelay:
                    ValveInterlockDelayMs = value;
                    break;

                case Cs9010ObjectIndex.MotorIdleOffDelay:
                    MotorIdleOffDelayMs = value;
                    break;

                case Cs9010ObjectIndex.ProgramTarget:
                    ProgramTarget = (int)value;
                    break;

                case Cs9010ObjectIndex.EncoderSensorOffset:
                    EncoderSensorOffset = (int)value;
                    break;

                case Cs9010ObjectIndex.EncoderCalibrationOffset:
                    EncoderCalibrationOffset = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindlePosition:
                    SpindlePosition = (int)value;
                    break;

                case Cs9010ObjectIndex.EncoderSensorPosition:
                    EncoderSensorPosition = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleModuloMax:
                    SpindleModuloMax = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleModuloMin:
                    SpindleModuloMin = (int)value;
                    break;

                case Cs9010ObjectIndex.PwmMaxDutyCount:
                    PwmMaximumDutyCount = value;
                    break;

                case Cs9010ObjectIndex.PwmMinDutyCount:
                    PwmMinimumDutyCount = value;
                    break;

                case Cs9010ObjectIndex.PwmDutyCount:
                    PwmDutyCount = value;
                    break;

                case Cs9010ObjectIndex.SpindleError:
                    SpindleError = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleErrorIntegral:
                    SpindleErrorIntegral = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleErrorDerivative:
                    SpindleErrorDerivative = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleErrorIntegralLimit:
                    SpindleErrorIntegralLimit = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindlePositionM1:
                    SpindlePositionM1 = (int)value;
                    break;

                case Cs9010ObjectIndex.SpindleControlDt:
                    SpindleControlDt = value;
                    break;

                case Cs9010ObjectIndex.ValveTimeConstantMs:
                    ValveTimeConstantMs = value;
                    break;

                case Cs9010ObjectIndex.Inputs:
                    Inputs = value;
                    break;

                case Cs9010ObjectIndex.Outputs:
                    Outputs = value;
                    break;

                case Cs9010ObjectIndex.OutputCurrent:
                    OutputCurrent = value;
                    break;

                case Cs9010ObjectIndex.OutputVoltage:
                    OutputVoltage = value;
                    break;

                case Cs9010ObjectIndex.OutputTemperature:
                    OutputTemperature = value;
                    break;

                case Cs9010ObjectIndex.MotorRunTimeSeconds:
                    MotorRunTimeSeconds = value;
                    break;

                case Cs9010ObjectIndex.EncoderPowerStatus:
                    EncoderPowerStatus = value;
                    break;

                case Cs9010ObjectIndex.InputPowerStatus:
                    InputPowerStatus = value;
                    break;

                case Cs9010ObjectIndex.ControlWord:
                    // Clears the two motor bits and keeps every other bit as received. This lets
                    // the image hold the persistent part of the control word without those bits.
                    ControlWord = value & ~(uint)(ControlWordBits.MotorOn | ControlWordBits.MotorOff);
                    break;

                case Cs9010ObjectIndex.StatusWord:
                    StatusWord = value;
                    break;

                case Cs9010ObjectIndex.StorageStatus:
                    StorageStatus = value;
                    break;
                case Cs9010ObjectIndex.RunTimeSeconds:
                    RunTimeSeconds = value;
                    break;
                // The index is named BootCount but its value goes into the BootCounter property.
                case Cs9010ObjectIndex.BootCount:
                    BootCounter = value;
                    break;

                case Cs9010ObjectIndex.ProcessDataMask:
                    ProcessDataMask = value;
                    break;
                case Cs9010ObjectIndex.FirmwareVersion:
                    FirmwareVersion = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Decoded view of the process-data payload.
    /// </summary>
    public class Cs9010ProcessData
    {
        /// <summary>
        /// Contains eight process-data flags. It leaves out encoder sensor position and encoder
        /// calibration offset, so those are not requested unless a caller widens the mask.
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

        /// <summary>
        /// This is the only store of spindle position in this class. The raw samples are not kept,
        /// and only UpdateSpindlePosition feeds it.
        /// </summary>
        private MovingAverage _spindlePositionMovingAverage = new MovingAverage(8);

        /// <summary>
        /// Every bool property from MoveDone through MotorOn is computed from this word on each
        /// read. Setting StatusWord updates all of them at once.
        /// </summary>
        public StatusWordBits StatusWord

        {
            get; set;

        }

        /// <summary>
        /// Held as a plain uint, not as ProcessDataMaskBits, so bits outside the named flags are
        /// kept.
        /// </summary>
        public uint ProcessDataMask

        {
            get; set;

        }

        public InputWordBits Inputs

        {
            get; set;

        }

        public OutputWordBits Outputs

        {
            get; set;

        }

        public uint OutputCurrent

        {
            get; set;

        }

        public uint OutputTemperature

        {
            get; set;

        }

        /// <summary>
        /// This word and EncoderPowerStatusWord are raw words that no member here decodes.
        /// </summary>
        public uint InputPowerStatusWord

        {
            get; set;

        }

        public uint EncoderPowerStatusWord

        {
            get; set;

        }

        /// <summary>
        /// Gets the filtered (moving average) spindle position.
        /// </summary>
        public double SpindlePosition
        {
            // Returns the filter's AverageValue. It is read-only, since there is no setter; new
            // samples arrive only through UpdateSpindlePosition.
            get             
            {
                return _spindlePositionMovingAverage.AverageValue;
            }
        }
        /// <summary>
        /// Gets the latest measured spindle position in binary position counts.
        /// </summary>
        public int EncoderSensorPositionCounts

        {
            // Unlike SpindlePosition, this is stored as set, with no filtering.
            get; set;

        }
        /// <summary>
        /// Gets the eccentricity from the sensor origin to the spindle origin in counts
        /// </summary>
        public int EncoderCalibrationOffsetCounts

        {
            get; set;

        }

        /// <summary>
        /// Gets the PWM duty cycle. 
        /// </summary>
        public uint PwmDutyCycle

        {
            get; set;

        }


        /// <summary>
        /// HasFlag tests every bit of the flag passed in, so for the single-bit flags used here it
        /// matches a plain bit test on the input word.
        /// </summary>
        public bool ExtendInput
        {
            get
            {
                return Inputs.HasFlag(InputWordBits.ExtendInput);
            }

        }

        public bool ExtendOutput
        {
            get
            {
                return Outputs.HasFlag(OutputWordBits.ExtendOutput);
            }

        }

        public bool RetractInput
        {
            get
            {
                return Inputs.HasFlag(InputWordBits.RetractInput);
            }

        }

        public bool RetractOutput
        {
            get
            {
                return Outputs.HasFlag(OutputWordBits.RetractOutput);
            }

        }

        /// <summary>
        /// This reads the output word. MotorOn below reads the status word instead, so the two can
        /// differ if those words are not updated together.
        /// </summary>
        public bool MotorOutput
        {
            get
            {
                return Outputs.HasFlag(OutputWordBits.MotorOutput);
            }
        }

        /// <summary>
        /// The remaining flags all read StatusWord, so they reflect whatever status word was last
        /// assigned.
        /// </summary>
        public bool MoveDone
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.MoveDone);
            }
        }

        public bool TestRamEnabled
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.TestRamEnabled);
            }
        }

        public bool TestRamExtending
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.TestRamExtending);

            }

        }
        public bool TestRamRetracting
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.TestRamRetracting);

            }

        }

        public bool Logging
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.Logging);
            }
        }

        public bool Enabled
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.Enabled);
            }
        }

        /// <summary>
        /// This tests the MotorIsOn status bit, not the MotorOutput bit of the output word.
        /// </summary>
        public bool MotorOn
        {
            get
            {
                return StatusWord.HasFlag(StatusWordBits.MotorIsOn);
            }
        }

        /// <summary>
        /// Adds one sample to the moving average. SpindlePosition changes only through calls to
        /// this method, which must therefore be made for each new position reading.
        /// </summary>
        public void UpdateSpindlePosition(double newValue)
        {
            _spindlePositionMovingAverage.In(newValue);
        }
        
    }
}
