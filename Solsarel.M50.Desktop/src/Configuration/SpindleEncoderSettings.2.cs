/*
 * Holds a spindle encoder calibration offset in counts as an IApplicationConfig tagged with
 * JsonBaseType under its type name; GetOrder returns 50.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;
using System.Text.Json;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(SpindleEncoderSettings))]
public class SpindleEncoderSettings : IApplicationConfig
{
    public int EncoderCalibrationOffsetCounts { get; set; }

    public int GetOrder() => 50;
}
