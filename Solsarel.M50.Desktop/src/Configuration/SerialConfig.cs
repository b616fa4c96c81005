/*
 * Serial port settings section, the port name and an integer baud, tagged for JSON under
 * IApplicationConfig.
 */
using System.ComponentModel.DataAnnotations;
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.M50.Desktop.Configuration;

[JsonBaseType(typeof(IApplicationConfig), nameof(SerialConfig))]
public class SerialConfig : IApplicationConfig
{
    [Required] public string PortName { get; set; } = string.Empty;
    public int Baud { get; set; }
    
    public int GetOrder()
    {
        return 100;
    }
}
