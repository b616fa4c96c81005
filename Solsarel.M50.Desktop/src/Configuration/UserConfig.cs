using Solsarel.Core.Configuration;
using Solsarel.Core.Serialize;

namespace Solsarel.M50.Desktop.Configuration;

/// <summary>
/// Registers this type under its class name for polymorphic JSON serialization of
/// IApplicationConfig.
/// </summary>
[JsonBaseType(typeof(IApplicationConfig), nameof(UserConfig))]
public class UserConfig : IApplicationConfig
{
    public string DefaultLengthUnitsAbbreviation { get; set; } = "IN";
    
    public int LengthDecimalPlaces { get; set; }
    public bool UseFractionalLength { get; set; }
    public int FractionalBase { get; set; }
    public bool AutomaticallyAdvanceBend { get; set; }
    public double LockRequiredAngle { get; set; }
    /// <summary>
    /// Order value for this config among IApplicationConfig entries.
    /// </summary>
    public int GetOrder() => 100;

    public string[] RecentParts { get; set; } = [];
    public string CylinderSizeMap { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the enum member name text, with Last as the default.
    /// (MenuGroupNode.NavigationTarget is not in the repository; its "Last" member name is written out.)
    /// </summary>
    public string SelectedNavigationTarget { get; set; } = "Last";
    public string LastNavigatedTargetUrl { get; set; } = string.Empty;
    public int LcdBrightnessPercentage { get; set; } = 80;
}
