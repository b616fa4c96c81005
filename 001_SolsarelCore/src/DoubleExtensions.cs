using System;
namespace Solsarel.Core
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// Equal when the difference times scaledVariance is below 1. For example, with 1000,
        /// 0.0009 counts as equal but 0.001 does not.
        /// </summary>
        public static bool IsEqual(this double d1, double d2, double scaledVariance)
        {
            var d = d1 > d2 ? d1 - d2 : d2 - d1;
            int i = (int)Math.Truncate(d * scaledVariance);
            return i == 0;
        }
    }
}
