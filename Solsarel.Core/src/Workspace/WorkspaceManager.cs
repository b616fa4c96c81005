/*
 * Holds no state and has no behaviour beyond a parameterless constructor.
 */
namespace Solsarel.Core.Workspace
{
    public class WorkspaceManager
    {
        public WorkspaceManager()
        {
        }
    }
}
