/*
 * Shows a round profile's outside diameter and wall thickness in editable numeric entries, and its
 * inside diameter in a read-only entry. Unlike the rectangular view model, each edit handler ends
 * by calling UpdateVms. That call reformats all three entries from the profile, so the ID shown is
 * whatever the profile reports after the change. Blank input sets a value to 0, which UpdateVms
 * then shows as empty. GetProfileFilter builds its pattern from type code, unit, OD and wall
 * thickness only.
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
    public partial class RoundProfileParametersVm : ProfileParametersVm
    {
        private readonly IStringValueParser _stringValueParser;

        public RoundProfile? RoundProfile => Profile as RoundProfile;
        public TitledTextBoxEntryVm OdVm { get; }
        public TitledTextBoxEntryVm WallThicknessVm { get; }
        /// <summary>
        /// Has no ChangedCallback and is read-only; its text comes only from
        /// RoundProfile.InsideDiameter in UpdateVms.
        /// </summary>
        public TitledTextBoxEntryVm IdVm { get; }
        
        /// <summary>
        /// Needed here because the handlers call UpdateVms, which writes OdVm and WallThicknessVm.
        /// If those writes come back through ChangedCallback, the flag makes the handlers ignore
        /// them instead of re-entering.
        /// </summary>
        private bool _blockVmUpdates;

        [ObservableProperty] private int _displayColumns;

        public RoundProfileParametersVm(IStringValueParser stringValueParser)
        {
            _stringValueParser = stringValueParser;

            OdVm = new TitledTextBoxEntryVm
            {
                Title = "OD",
                VirtualKeyboardTag = new VirtualKeyboardTag
                {
                    KeyboardType = VirtualKeyboardType.Numeric
                },
                ChangedCallback = OnOdChanged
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

            IdVm = new TitledTextBoxEntryVm
            {
                Title = "ID",
                VirtualKeyboardTag = new VirtualKeyboardTag
                {
                    KeyboardType = VirtualKeyboardType.Numeric
                },
                IsReadOnly = true
            };
        }

        public override async Task OnActivatedAsync()
        {
            await base.OnActivatedAsync();

            // Brings the column count and entries up to date on activation, the same way as the
            // rectangular view model.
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

            // With no round profile, all three entries are cleared and no parameters-changed
            // notification is raised.
            if (RoundProfile == null)
            {
                OdVm.Value = string.Empty;
                IdVm.Value = string.Empty;
                WallThicknessVm.Value = string.Empty;

                _blockVmUpdates = false;
                return;
            }

            // A value of 0 or less shows empty, so clearing an entry sets the value to 0 and the
            // entry stays blank. 50 shows "50.0".
            if (RoundProfile.OutsideDiameter < 0 || RoundProfile.OutsideDiameter.FuzzyEquals(0))
            {
                OdVm.Value = string.Empty;
            }
            else
            {
                OdVm.Value = RoundProfile.OutsideDiameter.ToString("0.0#####");
            }

            if (RoundProfile.InsideDiameter < 0 || RoundProfile.InsideDiameter.FuzzyEquals(0))
            {
                IdVm.Value = string.Empty;
            }
            else
            {
                IdVm.Value = RoundProfile.InsideDiameter.ToString("0.0#####");
            }

            if (RoundProfile.WallThickness < 0 || RoundProfile.WallThickness.FuzzyEquals(0))
            {
                WallThicknessVm.Value = string.Empty;
            }
            else
            {
                WallThicknessVm.Value = RoundProfile.WallThickness.ToString("0.0#####");
            }

            _blockVmUpdates = false;

            OnProfileParametersChanged();
        }

        /// <summary>
        /// Returns "R%" with no profile. Type "AB", unit "mm", OD 25.4 and wall 1.5 give
        /// "AB_mm_25.4OD_1.5T". With OD 0 the result is "AB_mm%OD_1.5T". The inside diameter is
        /// never part of the pattern.
        /// </summary>
        public override string GetProfileFilter()
        {
            if (RoundProfile == null)
                return "R%";
            
            var sb = RoundProfile.ProfileTypeCode ?? "";

            if (RoundProfile.ProfileLengthUnitAbbreviation != string.Empty)
            {
                sb += "_" + RoundProfile.ProfileLengthUnitAbbreviation;
            }
            else
            {
                sb += "%";
            }

            if (RoundProfile.OutsideDiameter > 0)
            {
                sb += "_" + RoundProfile.OutsideDiameter.ToString("0.0#####", CultureInfo.InvariantCulture) + "OD";
            }
            else
            {
                sb += "%OD";
            }
            
            if (RoundProfile.WallThickness > 0)
            {
                sb += "_" + RoundProfile.WallThickness.ToString("0.0#####", CultureInfo.InvariantCulture) + "T";
            }
            else
            {
                sb += "%";
            }

            return sb;
        }

        private void OnOdChanged(string? obj)
        {
            if (obj == null || _blockVmUpdates)
                return;

            if (RoundProfile == null)
                return;

            // Blank or whitespace text resets OD to 0. Unparseable text returns before UpdateVms,
            // so the typed text stays and the profile is unchanged.
            if (string.IsNullOrWhiteSpace(obj))
            {
                RoundProfile.OutsideDiameter = 0;
            }
            else
            {
                if (!_stringValueParser.TryParseDouble(obj, out var outsideDiameter))
                    return;

                RoundProfile.OutsideDiameter = outsideDiameter;
            }

            // Replaces the typed text with its formatted form (for example "12" becomes "12.0"),
            // refreshes ID, and raises OnProfileParametersChanged.
            UpdateVms();
        }

        /// <summary>
        /// Same flow as OnOdChanged, applied to wall thickness.
        /// </summary>
        private void OnWallThicknessChanged(string? obj)
        {
            if (obj == null || _blockVmUpdates)
                return;

            if (RoundProfile == null)
                return;

            if (string.IsNullOrWhiteSpace(obj))
            {
                RoundProfile.WallThickness = 0;
            }
            else
            {
                if (!_stringValueParser.TryParseDouble(obj, out var wallThickness))
                    return;

                RoundProfile.WallThickness = wallThickness;
            }

            UpdateVms();
        }
    }
}
