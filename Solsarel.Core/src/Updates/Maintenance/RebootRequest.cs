/*
 * Tells whether finishing a maintenance step needs a machine restart.
 */
namespace Solsarel.Core.Updates.Maintenance;

public enum RebootRequest
{
    None,
    Reboot
}
