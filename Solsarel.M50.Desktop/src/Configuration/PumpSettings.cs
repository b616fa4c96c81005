/*
 * Holds the four pump delays as unsigned milliseconds, the unit PumpSettingsVm stores, in a
 * settings section tagged for JSON under IApplicationConfig.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(PumpSettings))]
public class PumpSettings : IApplicationConfig
{
    public uint MotorOnDelay { get; set; }
    public uint MotorOffDelay { get; set; }
    public uint ValveInterlockDelay { get; set; }
    public uint MotorIdleOffDelay { get; set; }
    
    public int GetOrder()
    {
        return 75;
    }
}
