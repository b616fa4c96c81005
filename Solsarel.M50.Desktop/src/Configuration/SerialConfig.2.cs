/*
 * Holds the serial port name and baud rate as an IApplicationConfig tagged with JsonBaseType under
 * its type name; GetOrder returns 100.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(SerialConfig))]
public class SerialConfig : IApplicationConfig
{
    public string PortName { get; set; } = string.Empty;
    public int Baud { get; set; }
    public int GetOrder() => 100;
}
