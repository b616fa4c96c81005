/*
 * Holds one shared CSV import string constant, the literal "<CLEAR>".
 */
namespace Solsarel.Domain.Exchange.Csv
{
    public static class CsvImportConstants
    {
        public const string ExplicitClearSentinel = "<CLEAR>";
    }
}
