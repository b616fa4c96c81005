using System;
using System.Collections.Generic;

namespace Solsarel.Core.Units
{
    /// <summary>
    /// The units the user works in, per kind of quantity, and how their values are formatted.
    /// </summary>
    public interface IUnitDetailProvider
    {
        event EventHandler UserUnitsChanged;

        IEnumerable<UnitDetail> GetAvailableUnits();

        UnitDetail GetUserUnit(UnitDetailType unitType);

        void AssignUserUnit(UnitDetailType unitType, UnitDetail unit);

        UnitDetail GetUnitByAbbreviation(string abbr);

        ValueFormat GetValueFormat(UnitDetail value);
    }

    public interface IValueFormatProvider<in T>
    {
        ValueFormat GetValueFormat(T value);
    }

    public enum UnitDetailType
    {
        Linear,
        Angular,
        LinearVelocity,
        Time,
        Voltage,
        Amperage
    }
}
