using Solsarel.Core.Updates.Maintenance;

namespace Solsarel.Core.Updates;

/// <summary>
/// The outcome of one system update pass, and whether the machine must restart to finish it.
/// </summary>
public sealed record SystemUpdatePassResult(bool Success, RebootRequest Reboot);
