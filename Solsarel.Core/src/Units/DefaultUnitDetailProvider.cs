/*
 * Supplies a fixed catalog of units with display formats, plus the user's chosen unit for each
 * unit type. Each catalog entry pairs a UnitDetail with its ValueFormat. GetUserUnit returns the
 * assigned unit, or the first catalog unit of that type. AssignUserUnit looks the given unit up by
 * abbreviation and raises UserUnitsChanged. The lookups by value or by abbreviation return null
 * when nothing matches.
 */
using Solsarel.Core.Numeric;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solsarel.Core.Units
{
    public class DefaultUnitDetailProvider : IUnitDetailProvider, IValueFormatProvider<UnitDetail>
    {
        /// <summary>
        /// Keeps a unit and its formatting together, so one lookup yields both.
        /// </summary>
        private class UnitDetailProxy
        {
            public UnitDetail UnitDetail
            {
                get;
                set;
            }

            public ValueFormat ValueFormat
            {
                get;
                set;
            }

            public UnitDetailProxy(UnitDetail unitDetail, ValueFormat valueFormat)
            {
                this.UnitDetail = unitDetail;
                this.ValueFormat = valueFormat;
            }
        }

        #region Members

        /// <summary>
        /// Stores catalog entries, not the objects callers pass in; a type with no entry here falls
        /// back to the catalog default.
        /// </summary>
        private Dictionary<UnitDetailType, UnitDetailProxy> userUnits_ = new Dictionary<UnitDetailType, UnitDetailProxy>();

        /// <summary>
        /// Conversions are relative to the unit of each type whose value is 1.0: millimeter,
        /// degree, millimeter/second. Examples: 1 in/min is 25.4 / 60 ≈ 0.4233 mm/s, 1 grad is 360
        /// / 400 = 0.9 degrees, and 1 radian is 57.2958 degrees.
        /// </summary>
        private readonly List<UnitDetailProxy> availableUnits_ = new List<UnitDetailProxy>()
        {
            new UnitDetailProxy(new UnitDetail(1, 0, UnitDetailType.Linear, "inch", "in", 25.4), new ValueFormat(3, 4)),
            new UnitDetailProxy(new UnitDetail(2, 0, UnitDetailType.Linear, "centimeter", "cm", 10.0), new ValueFormat(3,3)),
            new UnitDetailProxy(new UnitDetail(3, 0, UnitDetailType.Linear, "millimeter", "mm", 1.0), new ValueFormat(2, 3)),
            new UnitDetailProxy(new UnitDetail(4, 0, UnitDetailType.Angular, "degree", "deg", 1.0), new ValueFormat(2, 3)),
            new UnitDetailProxy(new UnitDetail(5, 0, UnitDetailType.Angular, "radian", "rad", 57.29577951308232), new ValueFormat(6, 6)),
            new UnitDetailProxy(new UnitDetail(6, 0, UnitDetailType.Angular, "gradian", "grad", 360 / 400.0), new ValueFormat(6, 6)),
            new UnitDetailProxy(new UnitDetail(7, 0, UnitDetailType.Voltage, "volts", "V", 1.0), new ValueFormat(0, 1)),
            new UnitDetailProxy(new UnitDetail(8, 0, UnitDetailType.Amperage, "amps", "A", 1.0), new ValueFormat(0, 0)),
            new UnitDetailProxy(new UnitDetail(9, 0, UnitDetailType.Time, "seconds", "s", 1.0), new ValueFormat(0,1)),
            new UnitDetailProxy(new UnitDetail(10, 0, UnitDetailType.LinearVelocity, "inch/minute", "in/min",  25.4 / 60.0), new ValueFormat(3, 3)),
            new UnitDetailProxy(new UnitDetail(11, 0, UnitDetailType.LinearVelocity, "inch/second", "in/s", 25.4), new ValueFormat(3, 3)),
            new UnitDetailProxy(new UnitDetail(12, 0, UnitDetailType.LinearVelocity, "millimeter/minute", "mm/min", 1.0 / 60.0), new ValueFormat(2, 3)),
            new UnitDetailProxy(new UnitDetail(13, 0, UnitDetailType.LinearVelocity, "millimeter/second", "mm/s", 1.0), new ValueFormat(2, 3)),
        };

        #endregion Members

        #region Construction

        public DefaultUnitDetailProvider()
        { }

        #endregion Construction

        #region IValueFormatProvider

        public ValueFormat GetValueFormat(UnitDetail value)
        {
            // The == operator calls UnitDetail.Equals, which compares Id, Revision, Name,
            // Abbreviation and UnitType. A unit with a matching abbreviation but a different Id
            // therefore gets null.
            var detail = availableUnits_.FirstOrDefault((x) => x.UnitDetail == value);

            return detail != null ? detail.ValueFormat : null;
        }

        #endregion IValueFormatProvider

        #region IUnitDetailProvider

        public event EventHandler UserUnitsChanged;

        public IEnumerable<UnitDetail> GetAvailableUnits()
        { return availableUnits_.Select((x) => x.UnitDetail); }

        public virtual UnitDetail GetUserUnit(UnitDetailType unitType)
        {
            if (userUnits_.ContainsKey(unitType))
            {
                // Null when the assigned abbreviation matched no catalog entry.
                return userUnits_[unitType]?.UnitDetail;
            }
            else
            {
                // The default is the first listed unit of the type: inch, degree, volts, amps,
                // seconds or inch/minute. First throws InvalidOperationException for a type with
                // no catalog entry.
                return availableUnits_.First((x) => x.UnitDetail.UnitType == unitType).UnitDetail;
            }
        }

        public void AssignUserUnit(UnitDetailType unitType, UnitDetail unit)
        {
            if (unit == null)
            { throw new ArgumentNullException(nameof(unit)); }

            // The abbreviation match ignores case, so "MM" selects the catalog millimeter. With no
            // match, available is null, and that null is stored.
            var available = availableUnits_.FirstOrDefault((x) => x.UnitDetail.Abbreviation.ToUpperInvariant() == unit.Abbreviation.ToUpperInvariant());

            if (userUnits_.ContainsKey(unitType))
            { userUnits_[unitType] = available; }
            else
            { userUnits_.Add(unitType, available); }

            // Raised on every call, even when the choice is unchanged, with null event args.
            UserUnitsChanged?.Invoke(this, null);
        }

        public UnitDetail GetUnitByAbbreviation(string abbr)
        {
            // Ignores case and returns null when nothing matches.
            return availableUnits_.FirstOrDefault((x) => x.UnitDetail.Abbreviation.ToUpperInvariant() == abbr.ToUpperInvariant())?.UnitDetail;
        }

        #endregion IUnitDetailProvider
    }
}
