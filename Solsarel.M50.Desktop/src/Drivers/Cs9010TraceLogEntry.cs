/*
 * Decodes a byte buffer of fixed-size binary trace records into typed entries.
 * ParseEntriesFromFile walks the buffer in steps of GetLogEntryLength (144 bytes) and hands each
 * slice to ParseEntryFromBytes. That method reads 36 consecutive little-endian 32-bit values into
 * the properties, in the same order they are declared. The three members must agree on the field
 * list and order: a field added to one but not the others shifts every later value.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Solsarel.M50.Desktop.Drivers;

/// <summary>
/// A record, so two entries compare equal when all 36 property values match. Property order mirrors
/// the byte layout but is not what drives parsing; the explicit read sequence in
/// ParseEntryFromBytes is.
/// </summary>
public record Cs9010TraceLogEntry
{
    /// <summary>
    /// Signed fields are read with ReadInt32LittleEndian and unsigned ones with
    /// ReadUInt32LittleEndian. For example, the raw bytes FF FF FF FF become -1 here but 4294967295
    /// in a uint field such as MotorOnDelayMs.
    /// </summary>
    public int Tolerance { get; set; }
    public int Kp { get; set; }
    public int Ki { get; set; }
    public int Kd { get; set; }
    public int PwmBand { get; set; }
    public uint MotorOnDelayMs { get; set; }
    public uint MotorOffDelayMs { get; set; }
    public uint ValveInterlockDelayMs { get; set; }
    public uint MotorIdleOffDelayMs { get; set; }
    public int ProgramTarget { get; set; }
    public int EncoderSensorOffset { get; set; }
    public int EncoderCalibrationOffset { get; set; }
    public int SpindlePosition { get; set; }
    public int SpindlePositionMinus1 { get; set; }
    public int SpindleModMax { get; set; }
    public int SpindleModMin { get; set; }
    public uint MaxPwmCount { get; set; }
    public uint MinPwmDutyCount { get; set; }
    public uint PwmDutyCount { get; set; }
    public int SpindleError { get; set; }
    public int SpindleErrorIntegral { get; set; }
    public int SpindleErrorDerivative { get; set; }
    public int SpindleErrorIntegralLimit { get; set; }
    public uint SpindleControlDt { get; set; }
    public uint ValveTimeConstantMs { get; set; }
    /// <summary>
    /// Inputs, Outputs, the status values, ControlWord and StatusWord are kept as raw 32-bit words;
    /// no bits are decoded here.
    /// </summary>
    public uint Inputs { get; set; }
    public uint Outputs { get; set; }
    public uint OutputCurrent { get; set; }
    public uint OutputVoltage { get; set; }
    public uint OutputTemperature { get; set; }
    public uint EncoderPowerStatus { get; set; }
    public uint InputPowerStatus { get; set; }
    public uint ControlWord { get; set; }
    public uint StatusWord { get; set; }
    public uint BootCount { get; set; }
    public uint FirmwareVersion { get; set; }

    /// <summary>
    /// Returns 144: 36 fields of 4 bytes each, packed with no header or padding, as listed below.
    /// Both parsers use this value, so it must change whenever a field is added to or removed from
    /// the read sequence.
    /// </summary>
    public static int GetLogEntryLength()
    {
        // 4 byte signed tolerance
        // 4 byte signed kp
        // 4 byte signed ki
        // 4 byte signed kd
        // 4 byte signed pwm_band
        // 4 byte unsigned motor_on_delay_ms
        // 4 byte unsigned motor_off_delay_ms
        // 4 byte unsigned valve_interlock_delay_ms
        // 4 byte unsigned motor_idle_off_delay_ms
        // 4 byte signed program_target
        // 4 byte signed encoder_sensor_offset
        // 4 byte signed encoder_calibration_offset
        // 4 byte signed spindle_position
        // 4 byte signed spindle_position_minus1
        // 4 byte signed spindle_mod_max
        // 4 byte signed spindle_mod_min
        // 4 byte unsigned max_pwm_count
        // 4 byte unsigned min_pwm_duty_count
        // 4 byte unsigned pwm_duty_count
        // 4 byte signed spindle_error
        // 4 byte signed spindle_error_integral
        // 4 byte signed spindle_error_derivative
        // 4 byte signed spindle_error_integral_limit
        // 4 byte unsigned spindle_control_dt
        // 4 byte unsigned valve_time_constant_ms
        // 4 byte unsigned inputs
        // 4 byte unsigned outputs
        // 4 byte unsigned output_current
        // 4 byte unsigned output_voltage
        // 4 byte unsigned output_temperature
        // 4 byte unsigned encoder_power_status
        // 4 byte unsigned input_power_status
        // 4 byte unsigned control_word
        // 4 byte unsigned status_word
        // 4 byte unsigned boot_count
        // 4 byte unsigned firmware_version
        return 4 * 36;
    }

    /// <summary>
    /// Fills a new entry from the first 144 bytes of the span, reading each field at a running
    /// offset. Bytes beyond 144 are ignored.
    /// </summary>
    public static Cs9010TraceLogEntry ParseEntryFromBytes(ReadOnlySpan<byte> bytes)
    {
        var entry = new Cs9010TraceLogEntry();

        // Input shorter than one record does not throw. It yields an entry whose properties are
        // all zero, which a caller cannot tell apart from a real record of zeros.
        if (bytes.Length < GetLogEntryLength())
        {
            return entry;
        }

        // Offset grows by 4 after each read, so the n-th field (counting from 0) starts at byte
        // 4·n; for example, FirmwareVersion, the 36th field, starts at 140.
        int offset = 0;

        // Little-endian is fixed by the call, so the result does not depend on the byte order of
        // the host CPU.
        entry.Tolerance = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.Kp = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.Ki = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.Kd = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.PwmBand = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.MotorOnDelayMs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.MotorOffDelayMs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.ValveInterlockDelayMs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.MotorIdleOffDelayMs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.ProgramTarget = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.EncoderSensorOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.EncoderCalibrationOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindlePosition = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindlePositionMinus1 = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleModMax = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleModMin = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.MaxPwmCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.MinPwmDutyCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.PwmDutyCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleError = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleErrorIntegral = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleErrorDerivative = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleErrorIntegralLimit = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.SpindleControlDt = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.ValveTimeConstantMs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.Inputs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.Outputs = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.OutputCurrent = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.OutputVoltage = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.OutputTemperature = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.EncoderPowerStatus = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.InputPowerStatus = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.ControlWord = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.StatusWord = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        entry.BootCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        // After this read, offset reaches 144, which equals GetLogEntryLength().
        entry.FirmwareVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        offset += 4;

        return entry;
    }

    /// <summary>
    /// Splits the buffer into consecutive 144-byte records and parses each one in order. The
    /// returned list keeps the same order as the records in the file.
    /// </summary>
    public static List<Cs9010TraceLogEntry> ParseEntriesFromFile(ReadOnlySpan<byte> fileContents)
    {
        var entries = new List<Cs9010TraceLogEntry>();

        // The condition stops before any partial record. For a 300-byte buffer: i=0 passes
        // (144≤300), i=144 passes (288≤300), and i=288 fails (432>300). That gives 2 entries, and
        // the last 12 bytes are dropped. An empty or short buffer gives an empty list.
        for (var i = 0; i + GetLogEntryLength() <= fileContents.Length; i += GetLogEntryLength())
        {
            // Each slice is exactly one record long, so the short-input branch in
            // ParseEntryFromBytes is never taken from here.
            var entry = ParseEntryFromBytes(fileContents.Slice(i, GetLogEntryLength()));
            entries.Add(entry);
        }

        return entries;
    }
}
