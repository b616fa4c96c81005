/*
 * Shows a rectangular profile's width, height and wall thickness in three numeric entries and
 * builds a pattern string for finding matching profiles. When a profile arrives or the view is
 * activated, UpdateVms copies the profile's values into the entries while _blockVmUpdates is set.
 * When the user edits an entry, its callback parses the text and writes it back to the profile.
 * For type code "S", a width or height edit is copied to the other dimension. Both directions end
 * with OnProfileParametersChanged, and GetProfileFilter builds its pattern from the same profile
 * values.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core.Extensions;
using Solsarel.Core.Parsing;
using Solsarel.Domain.MaterialProfiles;
using Solsarel.Gui.Avalonia.Controls;
using Solsarel.Gui.Avalonia.VirtualKeyboard;

namespace Solsarel.M50.Desktop.ViewModels
{
    public partial class RectangularProfileParametersVm : ProfileParametersVm
    {
        /// <summary>
        /// Parses the text typed into the entries; when parsing fails, the handlers return and the
        /// profile is left unchanged.
        /// </summary>
        private readonly IStringValueParser _stringValueParser;

        /// <summary>
        /// Null when the base Profile is null or is not a RectangularProfile; UpdateVms, the filter
        /// and every handler check for this first.
        /// </summary>
        public RectangularProfile? RectangularProfile => Profile as RectangularProfile;
        public TitledTextBoxEntryVm WidthVm { get; }
        public TitledTextBoxEntryVm HeightVm { get; }
        public TitledTextBoxEntryVm WallThicknessVm { get; }
        /// <summary>
        /// Also true when no rectangular profile is set, because a null type code is not equal to
        /// "S".
        /// </summary>
        public bool IsHeightVisible => RectangularProfile?.ProfileTypeCode != "S";
        /// <summary>
        /// Set while UpdateVms writes entry text, so the ChangedCallbacks ignore those writes and
        /// don't parse formatted text back into the profile.
        /// </summary>
        private bool _blockVmUpdates;
        /// <summary>
        /// Bound as the generated DisplayColumns property: 2 when horizontal layout is preferred,
        /// otherwise 1.
        /// </summary>
        [ObservableProperty] private int _displayColumns;

        public RectangularProfileParametersVm(IStringValueParser stringValueParser)
        {
            _stringValueParser = stringValueParser;

            WidthVm = new TitledTextBoxEntryVm
            {
                Title = "Width",
                VirtualKeyboardTag = new VirtualKeyboardTag
                {
                    KeyboardType = VirtualKeyboardType.Numeric
                },
                ChangedCallback = OnWidthChanged
            };

            HeightVm = new TitledTextBoxEntryVm
            {
                Title = "Height",
                VirtualKeyboardTag = new VirtualKeyboardTag
                {
                    KeyboardType = VirtualKeyboardType.Numeric
                },
                ChangedCallback = OnHeightChanged
            };

            WallThicknessVm = new TitledTextBoxEntryVm
            {
                Title = "Wall Thickness",
                VirtualKeyboardTag = new VirtualKeyboardTag
                {
                    KeyboardType = VirtualKeyboardType.Numeric
                },
                ChangedCallback = OnWallThicknessChanged
            };
        }

        /// <summary>
        /// Replays the current layout preference and profile through the override hooks, so the
        /// columns and entries match the current state without waiting for a change notification.
        /// </summary>
        public override async Task OnActivatedAsync()
        {
            await base.OnActivatedAsync();

            OnBasePreferHorizontalChanged(PreferHorizontal);
            OnBaseProfileChanged(Profile);
        }

        protected override void OnBaseProfileChanged(IProfile? value)
        {
            UpdateVms();
        }

        protected override void OnBasePreferHorizontalChanged(bool value)
        {
            DisplayColumns = value ? 2 : 1;
        }

        private void UpdateVms()
        {
            _blockVmUpdates = true;

            // With no rectangular profile, all entries are cleared and the flag is reset before
            // the early return; this path does not raise OnProfileParametersChanged.
            if (RectangularProfile == null)
            {
                WidthVm.Value = string.Empty;
                HeightVm.Value = string.Empty;
                WallThicknessVm.Value = string.Empty;

                _blockVmUpdates = false;
                return;
            }

            // Negative or near-zero values (per FuzzyEquals) count as unset and show empty.
            // Otherwise the value is formatted in the current culture: 12 shows "12.0" and
            // 12.3456789 shows "12.345679".
            if (RectangularProfile.Width < 0 || RectangularProfile.Width.FuzzyEquals(0))
            {
                WidthVm.Value = string.Empty;
            }
            else
            {
                WidthVm.Value = RectangularProfile.Width.ToString("0.0#####");
            }

            if (RectangularProfile.Height < 0 || RectangularProfile.Height.FuzzyEquals(0))
            {
                HeightVm.Value = string.Empty;
            }
            else
            {
                HeightVm.Value = RectangularProfile.Height.ToString("0.0#####");
            }

            if (RectangularProfile.WallThickness < 0 || RectangularProfile.WallThickness.FuzzyEquals(0))
            {
                WallThicknessVm.Value = string.Empty;
            }
            else
            {
                WallThicknessVm.Value = RectangularProfile.WallThickness.ToString("0.0#####");
            }

            // The flag is cleared before notifying, so any entry writes caused by listeners still
            // reach the handlers.
            _blockVmUpdates = false;

            OnProfileParametersChanged();
        }

        /// <summary>
        /// Returns "M%" with no profile. Otherwise it joins type code, unit, then each dimension
        /// with a suffix, using "%" where a part is missing. For example, "S", "in", width 1.5 and
        /// wall 0.125 give "S_in_1.5W_0.125T". A non-"S" code "AB" with height 0 gives
        /// "AB_in_1.5W%H_0.125T".
        /// </summary>
        public override string GetProfileFilter()
        {
            if (RectangularProfile == null)
                return "M%";

            var sb = RectangularProfile.ProfileTypeCode ?? "";

            // An empty unit abbreviation becomes a bare "%" with no separator.
            if (RectangularProfile.ProfileLengthUnitAbbreviation != string.Empty)
            {
                sb += "_" + RectangularProfile.ProfileLengthUnitAbbreviation;
            }
            else
            {
                sb += "%";
            }

            // Positive values use invariant culture, so the separator is always "." whatever the
            // user's locale.
            if (RectangularProfile.Width > 0)
            {
                sb += "_" + RectangularProfile.Width.ToString("0.0#####", CultureInfo.InvariantCulture) + "W";
            }
            else
            {
                sb += "%W";
            }

            // Square codes leave out the height part entirely, because their height always mirrors
            // the width.
            if (RectangularProfile.ProfileTypeCode != "S")
            {
                if (RectangularProfile.Height > 0)
                {
                    sb += "_" + RectangularProfile.Height.ToString("0.0#####", CultureInfo.InvariantCulture) + "H";
                }
                else
                {
                    sb += "%H";
                }
            }

            if (RectangularProfile.WallThickness > 0)
            {
                sb += "_" + RectangularProfile.WallThickness.ToString("0.0#####", CultureInfo.InvariantCulture) + "T";
            }
            else
            {
                // A missing wall thickness adds "%" with no "T" suffix, unlike "%W" and "%H".
                sb += "%";
            }

            return sb;
        }

        /// <summary>
        /// Ignores null text, writes made by UpdateVms, a missing profile, and text that does not
        /// parse. HeightVm keeps its old text after a square's height is mirrored, until UpdateVms
        /// runs again.
        /// </summary>
        private void OnWidthChanged(string? obj)
        {
            if (obj == null || _blockVmUpdates)
                return;

            if (RectangularProfile == null)
                return;

            if (!_stringValueParser.TryParseDouble(obj, out var width))
                return;

            RectangularProfile.Width = width;

            if (RectangularProfile.ProfileTypeCode == "S")
            {
                RectangularProfile.Height = RectangularProfile.Width;
            }

            OnProfileParametersChanged();
        }

        /// <summary>
        /// Mirror of OnWidthChanged: for type "S", the parsed height is also copied into Width.
        /// </summary>
        private void OnHeightChanged(string? obj)
        {
            if (obj == null || _blockVmUpdates)
                return;

            if (RectangularProfile == null)
                return;

            if (!_stringValueParser.TryParseDouble(obj, out var height))
                return;

            RectangularProfile.Height = height;

            if (RectangularProfile.ProfileTypeCode == "S")
            {
                RectangularProfile.Width = RectangularProfile.Height;
            }

            OnProfileParametersChanged();
        }

        /// <summary>
        /// Wall thickness has no linked dimension, so only this one value is written before
        /// notifying.
        /// </summary>
        private void OnWallThicknessChanged(string? obj)
        {
            if (obj == null || _blockVmUpdates)
                return;

            if (RectangularProfile == null)
                return;

            if (!_stringValueParser.TryParseDouble(obj, out var wallThickness))
                return;

            RectangularProfile.WallThickness = wallThickness;

            OnProfileParametersChanged();
        }
    }
}
