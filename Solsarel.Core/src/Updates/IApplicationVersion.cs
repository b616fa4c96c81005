/*
 * Supplies the version of the running application as a string.
 */
namespace Solsarel.Core.Updates;

public interface IApplicationVersion
{
    string ApplicationVersion { get; }
}
