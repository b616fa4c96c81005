/*
 * Persists CSV for one entity kind in two ways: a direct import or export, and a two-step path. In
 * the two-step path, CSV text and a source file name are first turned into an ImportPlanResult,
 * and an ImportPlan is then applied.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Domain.Exchange.Csv
{
    public interface IEntityCsvPersistenceService
    {
        Task<string> ExportCsvAsync(EntityKind kind, CancellationToken cancellationToken = default);
        Task<EntityCsvPersistenceResult> ImportCsvAsync(EntityKind kind, string csvContent, CancellationToken cancellationToken = default);
        Task<ImportPlanResult> PlanImportAsync(EntityKind kind, string csvContent, string sourceFileName, CancellationToken cancellationToken = default);
        Task<ImportApplyResult> ApplyImportAsync(ImportPlan plan, CancellationToken cancellationToken = default);
    }
}
