/*
 * Resolves an import request asynchronously and returns a resolution report.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Solsarel.Domain.Exchange
{
    public interface IImportIdentityResolver
    {
        Task<ImportResolutionReport> ResolveAsync(ImportResolutionRequest request, CancellationToken cancellationToken = default);
    }
}
