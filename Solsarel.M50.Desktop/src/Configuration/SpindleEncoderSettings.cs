/*
 * Settings section with one signed integer, EncoderCalibrationOffsetCounts, tagged for JSON under
 * IApplicationConfig.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(SpindleEncoderSettings))]
public class SpindleEncoderSettings : IApplicationConfig
{
    public int EncoderCalibrationOffsetCounts { get; set; }
    public int GetOrder()
    {
        return 50;
    }
}
