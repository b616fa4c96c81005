/*
 * Holds the four pump delay values, which PumpSettingsVm stores in milliseconds, as an
 * IApplicationConfig that is tagged with JsonBaseType under its own type name; GetOrder returns
 * 75.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;
using System.Text.Json;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(PumpSettings))]
public class PumpSettings : IApplicationConfig
{
    public uint MotorOnDelay { get; set; }
    public uint MotorOffDelay { get; set; }
    public uint ValveInterlockDelay { get; set; }
    public uint MotorIdleOffDelay { get; set; }

    public int GetOrder() => 75;
}
