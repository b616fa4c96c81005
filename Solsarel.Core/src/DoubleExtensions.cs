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

namespace Solsarel.Core.Extensions
{
    public static class DoubleExtensions
    {
        /// <summary>
        /// Equal when the two values lie within an absolute tolerance of each other.
        /// </summary>
        public static bool FuzzyEquals(this double a, double b, double tolerance = 1e-6)
        {
            return Math.Abs(a - b) <= tolerance;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 1/denominator, for example 2.4 with 6 gives 2 2/6.
        /// </summary>
        public static double RoundToFraction(this double value, int denominator)
        {
            return Math.Round(value * denominator) / denominator;
        }

        /// <summary>
        /// Writes the value as a whole part and a fraction over the given denominator, without
        /// reducing it: 2.5 with 6 gives "2 3/6", 0.5 gives "3/6" and 2 gives "2". The whole part
        /// uses the format.
        /// </summary>
        public static string ToFractionWithDenominator(this double value, int denominator, string format = "0")
        {
            var sign = value < 0 ? "-" : string.Empty;
            var abs = Math.Abs(value);
            var whole = Math.Floor(abs);
            var numerator = (int)Math.Round((abs - whole) * denominator);
            if (numerator == denominator)
            {
                whole += 1;
                numerator = 0;
            }

            if (numerator == 0)
                return sign + whole.ToString(format);

            var fraction = $"{numerator}/{denominator}";
            return whole.FuzzyEquals(0) ? sign + fraction : $"{sign}{whole.ToString(format)} {fraction}";
        }

        /// <summary>
        /// Writes a length the US way, as a whole part and the reduced fraction, for example 2.5
        /// gives "2 1/2" and 0.375 gives "3/8". A value that is no fraction with a denominator up
        /// to 1024 is written with the format instead.
        /// </summary>
        public static string ToUsFractionalLength(this double value, string format)
        {
            var sign = value < 0 ? "-" : string.Empty;
            var abs = Math.Abs(value);
            var whole = Math.Floor(abs);
            var rest = abs - whole;
            if (rest.FuzzyEquals(0) || rest.FuzzyEquals(1))
                return sign + Math.Round(abs).ToString("0");

            for (var denominator = 2; denominator <= 1024; denominator++)
            {
                var numerator = rest * denominator;
                if (numerator.FuzzyEquals(Math.Round(numerator)))
                {
                    var fraction = $"{(int)Math.Round(numerator)}/{denominator}";
                    return whole.FuzzyEquals(0) ? sign + fraction : $"{sign}{whole:0} {fraction}";
                }
            }

            return value.ToString(format);
        }
    }
}
