namespace Solsarel.M50.Desktop;

/// <summary>
/// Formats lengths and angles for display, following the user's unit settings (M50StringFormatter).
/// </summary>
public interface IStringFormatter
{
    string FormatLength(double length);

    string FormatAngle(double angle);
}
