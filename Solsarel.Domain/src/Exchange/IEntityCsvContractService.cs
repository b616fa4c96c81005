/*
 * Handles the CSV format for each entity kind: schema, template, parsing to snapshots and export
 * from snapshots. DetectKindFromCsv returns null when it cannot determine a kind.
 */
using System.Collections.Generic;

namespace Solsarel.Domain.Exchange
{
    public interface IEntityCsvContractService
    {
        EntityCsvSchemaDefinition GetSchema(EntityKind kind);
        CsvTemplateArtifact GenerateTemplate(EntityKind kind);
        IReadOnlyList<ImportEntitySnapshot> ParseCsv(EntityKind kind, string csvContent);
        string ExportCsv(EntityKind kind, IReadOnlyList<ImportEntitySnapshot> entities);
        EntityKind? DetectKindFromCsv(string csvContent);
    }
}
