/*
 * Reads every BackupArchive as a read-only list, asynchronously and with cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Domain.Exchange.Csv
{
    public interface IBackupListReader
    {
        Task<IReadOnlyList<BackupArchive>> ReadAllAsync(CancellationToken cancellationToken = default);
    }
}
