namespace Solsarel.Domain.Exchange.Csv;

/// <summary>
/// Thrown when a CSV payload cannot be parsed for metadata or projection purposes.
/// </summary>
public class CsvParseException : Exception
{
    /// <summary>
    /// Gets the 1-based row index in the CSV stream, when available.
    /// Row 1 is the header row; data rows start at row 2.
    /// </summary>
    public int RowIndex { get; }

    /// <summary>
    /// Gets the column name associated with the malformed value, when available.
    /// </summary>
    public string? ColumnName { get; }

    /// <summary>
    /// Gets the human-friendly reason this row could not be parsed.
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="CsvParseException"/> class.
    /// </summary>
    /// <param name="rowIndex">1-based row index in the CSV stream (header row is row 1).</param>
    /// <param name="columnName">Offending column name, when known.</param>
    /// <param name="reason">Human-friendly reason for the parse failure.</param>
    public CsvParseException(int rowIndex, string? columnName, string reason)
        : base(BuildMessage(rowIndex, columnName, reason))
    {
        RowIndex = rowIndex;
        ColumnName = columnName;
        Reason = reason;
    }

    /// <summary>
    /// The column part is left out when no column applies, e.g. "Row 1: CSV content must include a
    /// header row."
    /// </summary>
    private static string BuildMessage(int rowIndex, string? columnName, string reason)
    {
        if (columnName is not null)
        {
            return $"Row {rowIndex}, column '{columnName}': {reason}";
        }

        return $"Row {rowIndex}: {reason}";
    }
}
