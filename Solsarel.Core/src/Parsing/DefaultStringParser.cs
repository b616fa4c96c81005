/*
 * Parses plain numbers with the current culture and does not evaluate expressions.
 */
namespace Solsarel.Core.Parsing
{
    public class DefaultStringParser : IStringValueParser
    {
        public bool TryParseDouble(string input, out double result) =>
            double.TryParse(input, out result);

        public bool TryParseInt(string input, out int result) =>
            int.TryParse(input, out result);
    }
}
