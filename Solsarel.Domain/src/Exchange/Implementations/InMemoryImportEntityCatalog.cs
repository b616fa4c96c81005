/*
 * Serves a fixed snapshot list, filtering it by kind into a new list on each call and returning
 * that list as an already completed task.
 */
namespace Solsarel.Domain.Exchange.Implementations;

/// <summary>
/// Catalog over snapshots already loaded.
/// </summary>
public class InMemoryImportEntityCatalog(IReadOnlyList<ImportEntitySnapshot> entities) : IImportEntityCatalog
{
    public Task<IReadOnlyList<ImportEntitySnapshot>> GetEntitiesAsync(EntityKind kind, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ImportEntitySnapshot> ofKind = entities.Where(e => e.Kind == kind).ToList();
        return Task.FromResult(ofKind);
    }
}
