/*
 * Carries an application version, the firmware version it requires and its change log, all set at
 * creation.
 */
using Solsarel.Core.Updates;

namespace Solsarel.M50.Desktop;

public class M50ApplicationVersionInformation : IApplicationVersion
{
    public required string ApplicationVersion { get; init; }
    public required string RequiredFirmwareVersion { get; init; }
    public required string ChangeLog { get; init; }
}
