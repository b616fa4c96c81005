/*
 * Formats lengths and angles for display, reading the user configuration from the application
 * settings on each length call and caching the decimal format string until the configured number
 * of places changes.
 */
using System;
using Solsarel.Core.Configuration;
using Solsarel.Core.Extensions;
using Solsarel.M50.Desktop.Configuration;

namespace Solsarel.M50.Desktop;

public class M50StringFormatter(ApplicationSettings appSettings) : IStringFormatter
{
    private string? _lengthFormat;
    private int _lengthFormatDecimals;

    private string GetLengthFormat(UserConfig userConfig)
    {
        // Builds "0.0" plus one "#" per place beyond the first, so 3 places gives "0.0##" (at
        // least one, at most three decimals), while 0 or 1 gives "0.0".
        if (_lengthFormat is null || userConfig.LengthDecimalPlaces != _lengthFormatDecimals)
        {
            _lengthFormat = "0.0";

            for (var i = 1; i < userConfig.LengthDecimalPlaces; i++)
            {
                _lengthFormat += "#";
            }

            _lengthFormatDecimals = userConfig.LengthDecimalPlaces;
        }

        return _lengthFormat!;
    }

    private UserConfig? GetUserConfig()
    {
        return appSettings.Get<UserConfig>();
    }
    
    /// <inheritdoc />
    public string FormatLength(double length)
    {
        var userConfig = GetUserConfig();

        // Fractional output needs a positive base; otherwise it falls back to decimal formatting.
        if (userConfig is not null && userConfig.UseFractionalLength && userConfig.FractionalBase > 0)
        {
            return length
                   .RoundToFraction(userConfig.FractionalBase)
                   .ToUsFractionalLength(GetLengthFormat(userConfig));
        }
        
        return length.ToString(userConfig is null ? "0.0" : GetLengthFormat(userConfig));
    }

    /// <inheritdoc />
    public string FormatAngle(double angle)
    {
        // F1 keeps a trailing zero, so 12.04 prints "12.0".
        return Math.Round(angle, 1).ToString("F1");
    }
}
