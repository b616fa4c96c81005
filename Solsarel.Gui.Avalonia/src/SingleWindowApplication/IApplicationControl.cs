/*
 * Declares operations for exiting, shutting down or restarting the application, plus a
 * shutdown-permission check.
 */
namespace Solsarel.Gui.Avalonia.SingleWindowApplication;

public interface IApplicationControl
{
    public void ProgramExit();
    public void Shutdown();
    public bool CanShutdown();
    public void ProgramRestart();
}
