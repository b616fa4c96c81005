/*
 * Holds two decimal precisions for displaying a value and the fixed-point format strings that
 * match them.
 */
using System;

namespace Solsarel.Core.Units
{
    public class ValueFormat
    {
        #region Properties

        public string BaseFormatString { get; }
        public int BasePrecision { get; }
        public string FineFormatString { get; }
        public int FinePrecision { get; }

        #endregion Properties

        #region Construction

        public ValueFormat(int basePrecision, int finePrecision)
        {
            // Zero is allowed and formats with no decimal places; negative precisions throw.
            BasePrecision = basePrecision >= 0 ? basePrecision : throw new ArgumentOutOfRangeException(nameof(basePrecision));
            FinePrecision = finePrecision >= 0 ? finePrecision : throw new ArgumentOutOfRangeException(nameof(finePrecision));
            // Example: ValueFormat(3, 4) gives "F3" and "F4", which format 25.4 as "25.400" and
            // "25.4000".
            BaseFormatString = string.Format("F{0}", basePrecision);
            FineFormatString = string.Format("F{0}", finePrecision);
        }

        #endregion Construction
    }
}
