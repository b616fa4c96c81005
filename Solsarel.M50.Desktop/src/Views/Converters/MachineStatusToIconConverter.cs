/*
 * Converts a BenderMotionState into icon stream data for display. Extending, Retracting and
 * Stopped each map to an icon, while Idle, any other value and input that is not a
 * BenderMotionState give null, so no icon is shown. Converting back is not supported and throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Solsarel.M50.Desktop.ViewModels;

namespace Solsarel.M50.Desktop.Views.Converters;

public class MachineStatusToIconConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not BenderMotionState state)
            return null;

        return state switch
        {
            BenderMotionState.Extending => Icons.ArrowUpBoldIconStreamData,
            BenderMotionState.Retracting => Icons.ArrowDownBoldIconStreamData,
            BenderMotionState.Stopped => Icons.StopOctagonHandIconStreamData,
            BenderMotionState.Idle => null,
            _ => null,
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
