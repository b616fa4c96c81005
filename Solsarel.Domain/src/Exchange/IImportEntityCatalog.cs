/*
 * Loads the stored snapshots of one entity kind as a read-only list, asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Domain.Exchange
{
    public interface IImportEntityCatalog
    {
        Task<IReadOnlyList<ImportEntitySnapshot>> GetEntitiesAsync(EntityKind kind, CancellationToken cancellationToken = default);
    }
}
