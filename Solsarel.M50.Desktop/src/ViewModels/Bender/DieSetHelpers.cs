/*
 * Checks whether a die set and a material profile describe the same cross-section, optionally
 * asking the user whether to continue when they differ. Both encoded profiles are decoded through
 * the profile factory, and their shape type codes are compared first. Then, for rectangular or
 * round shapes, the dimensions are compared after rounding to the material profile's unit
 * precision and within a unit-scaled tolerance.
 */
using System;
using System.Threading.Tasks;
using Solsarel.Core.Dialog;
using Solsarel.Core.Extensions;
using Solsarel.Domain.Bender;
using Solsarel.Domain.Common;
using Solsarel.Domain.MaterialProfiles;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

public class DieSetHelpers
{
    /// <summary>
    /// Rounds to three decimals for "IN" and two for "MM", matched case-sensitively, so ("IN",
    /// 1.23456) gives 1.235; any other unit, including null, returns the value unrounded.
    /// </summary>
    public static double GetRoundedValue(string units, double value)
    {
        if (string.Equals(units, "IN"))
            return Math.Round(value, 3);

        if (string.Equals(units, "MM"))
            return Math.Round(value, 2);

        return value;
    }

    /// <summary>
    /// Both values are rounded the same way before FuzzyEquals, so digits beyond the unit's
    /// precision cannot cause a mismatch.
    /// </summary>
    public static bool RoundAndCompare(string units, double value1, double value2, double tolerance)
    {
        double value1rounded = GetRoundedValue(units, value1);
        double value2rounded = GetRoundedValue(units, value2);

        return value1rounded.FuzzyEquals(value2rounded, tolerance);
    }

    /// <summary>
    /// Returns (true, false) for missing, undecodable or matching profiles; on a mismatch it
    /// returns (false, false) if the user picks Cancel, otherwise (false, true), including when
    /// showDialogs is false.
    /// </summary>
    public static async Task<(bool, bool)> DieSetAndMaterialAreCompatible(IDialogService dialogService, IProfileFactory profileFactory,
        DieSet dieSet, MaterialProfileEntity? materialProfile, bool showDialogs)
    {
        if (materialProfile == null || dieSet == null)
            return (true, false);

        IProfile? p1 = profileFactory.Create(materialProfile.EncodedProfile);
        IProfile? p2 = profileFactory.Create(dieSet.EncodedProfile);

        if (p1 == null || p2 == null)
            return (true, false);

        // Type codes compare case-insensitively, and a shape mismatch returns before any dimension
        // is checked.
        if (!string.Equals(p1.ProfileTypeCode, p2.ProfileTypeCode, StringComparison.OrdinalIgnoreCase))
        {
            if (showDialogs)
            {
                if ((MessageBoxDialogResult)await dialogService.ShowMessage
                (
                    "Invalid Combination",
                    "Die set profile shape does not match material profile\r\n\r\nContinue?",
                    "Okay", "Cancel", true
                )
                == MessageBoxDialogResult.Cancel)
                {
                    return (false, false);
                }
            }

            return (false, true);
        }

        // The tolerance is scaled by 25.4 only when the material profile's unit is "MM", so 0.002
        // becomes 0.0508; the die set's unit is not read.
        double tolerance = 0.002;
        if (p1.ProfileLengthUnitAbbreviation == "MM")
            tolerance *= 25.4D;

        // Rectangular profiles must agree on both width and height.
        if (p1 is RectangularProfile rp1 && p2 is RectangularProfile rp2)
        {
            if (
                !RoundAndCompare(p1.ProfileLengthUnitAbbreviation, rp2.Width, rp1.Width, tolerance) ||
                !RoundAndCompare(p1.ProfileLengthUnitAbbreviation, rp2.Height, rp1.Height, tolerance))
            {
                if (showDialogs)
                {
                    if ((MessageBoxDialogResult)await dialogService.ShowMessage
                    (
                        "Invalid Combination",
                        "Die set dimensions do not match material profile\r\n\r\nContinue?",
                        "Okay", "Cancel", true
                    )
                    == MessageBoxDialogResult.Cancel)
                    {
                        return (false, false);
                    }
                }

                return (false, true);
            }
        }
        else if (p1 is RoundProfile rd1 && p2 is RoundProfile rd2)
        {
            // Round profiles are compared only by outside diameter.
            if (!RoundAndCompare(p1.ProfileLengthUnitAbbreviation, rd2.OutsideDiameter, rd1.OutsideDiameter, tolerance))
            {
                if (showDialogs)
                {
                    if ((MessageBoxDialogResult)await dialogService.ShowMessage
                    (
                        "Invalid Combination",
                        "Die set dimensions do not match material profile\r\n\r\nContinue?",
                        "Okay", "Cancel", true
                    )
                    == MessageBoxDialogResult.Cancel)
                    {
                        return (false, false);
                    }
                }

                return (false, true);
            }
        }

        // Profiles with matching type codes that are neither both rectangular nor both round pass
        // without any dimension check.
        return (true, false);
    }
}
