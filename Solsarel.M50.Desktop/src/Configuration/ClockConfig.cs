/*
 * Holds the last time the clock was seen, registered as a polymorphic IApplicationConfig under the
 * name ClockConfig, with order 600.
 */
namespace Solsarel.M50.Desktop.Configuration;

using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

[JsonBaseType(typeof(IApplicationConfig), nameof(ClockConfig))]
public class ClockConfig : IApplicationConfig
{
    public DateTimeOffset? LastSeen { get; set; }
    
    public int GetOrder() => 600;
}
