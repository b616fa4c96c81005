namespace Solsarel.Core.Parsing
{
    /// <summary>
    /// Reads numbers typed by the user; false when the text is no valid number.
    /// </summary>
    public interface IStringValueParser
    {
        bool TryParseDouble(string? input, out double result);

        bool TryParseInt(string? input, out int result);
    }
}
