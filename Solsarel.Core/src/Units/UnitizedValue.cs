/*
 * Pairs a value of any type with the unit it is expressed in; units are required, and the value is
 * not checked.
 */
using System;

namespace Solsarel.Core.Units
{
    public class UnitizedValue<T>
    {
        #region Properties

        public T Value { get; }
        public UnitDetail Units { get; }

        #endregion Properties

        #region Construction

        public UnitizedValue(UnitDetail units, T value)
        {
            Units = units ?? throw new ArgumentNullException(nameof(units));
            Value = value;
        }

        #endregion Construction
    }
}
