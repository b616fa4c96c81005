/*
 * Describes CSV import templates. A schema lists, for one entity kind, the file name and its
 * columns, each with a required flag, a sample value and whether an explicit clear is allowed. An
 * artifact holds the generated CSV and readme text together with their file names.
 */
namespace Solsarel.Domain.Exchange;

public class CsvColumnDefinition
{
    public required string Name { get; set; }
    public string Description { get; set; } = string.Empty;
    public required bool Required { get; set; }
    public string SampleValue { get; set; } = string.Empty;
    public bool SupportsExplicitClear { get; set; }
}

public class EntityCsvSchemaDefinition
{
    public required EntityKind Kind { get; set; }
    public required string FileName { get; set; }
    public required IReadOnlyList<CsvColumnDefinition> Columns { get; set; }
}

public class CsvTemplateArtifact
{
    public required EntityKind Kind { get; set; }
    public required string CsvFileName { get; set; }
    public required string ReadmeFileName { get; set; }
    public required string CsvContent { get; set; }
    public required string ReadmeContent { get; set; }
}
