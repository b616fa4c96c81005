using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core.Parsing;
using Solsarel.Domain.Bender;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// One row of a springback grid (Adjust dialog, die-set stock parameters): the entry and its
/// angles formatted for display. The Set*Degrees methods write a keypad entry back to the entry.
/// </summary>
public partial class SpringBackNode : ObservableObject
{
    [ObservableProperty] private string _bendAngleDegrees = string.Empty;
    [ObservableProperty] private string _springBackAngleDegrees = string.Empty;
    [ObservableProperty] private SpringBackEntry? _springBackEntry;

    public void SetSpringBack(SpringBackEntry value, IStringFormatter formatter)
    {
        BendAngleDegrees = formatter.FormatAngle(value.BendAngle);
        SpringBackAngleDegrees = formatter.FormatAngle(value.SpringAngle);
        SpringBackEntry = value;
    }

    /// <summary>An entry that does not parse leaves the angle as it was.</summary>
    public void SetBendAngleDegrees(string? entry, IStringValueParser parser, IStringFormatter formatter)
    {
        if (!parser.TryParseDouble(entry, out var angle))
        {
            return;
        }
        SpringBackEntry!.BendAngle = angle;
        BendAngleDegrees = formatter.FormatAngle(angle);
    }

    /// <summary>An entry that does not parse leaves the angle as it was.</summary>
    public void SetSpringBackAngleDegrees(string? entry, IStringValueParser parser, IStringFormatter formatter)
    {
        if (!parser.TryParseDouble(entry, out var angle))
        {
            return;
        }
        SpringBackEntry!.SpringAngle = angle;
        SpringBackAngleDegrees = formatter.FormatAngle(angle);
    }
}
