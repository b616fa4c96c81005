/*
 * Settings section holding the last update-check time and the ignored versions. JsonBaseType
 * registers it under the UpdateConfig name for IApplicationConfig serialization.
 */
using System;
using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.Core.Updates;

[JsonBaseType(typeof(IApplicationConfig), "UpdateConfig")]
public class UpdateConfig : IApplicationConfig
{
    public DateTime LastChecked { get; set; }
    public int GetOrder() => 500;
    public string[] IgnoredVersions { get; set; } = Array.Empty<string>();
    public UpdateDescription[] AvailableUpdateDescriptions { get; set; } = Array.Empty<UpdateDescription>();
}
