/*
 * Storage status flags in a 32-bit word, with named bits starting at 0x4 so the two lowest bits
 * have no name here. Flags combine, e.g. MigrationPending | LastSaveFailed gives 0x108.
 */
namespace Solsarel.Industrial.Bus.Drivers;

[Flags]
public enum Cs9010StorageStatusBits : uint
{
    None = 0x00000000,
    LegacyCountersActive = 0x00000004,
    MigrationPending = 0x00000008,
    FileSystemUnavailable = 0x00000010,
    JournalConflict = 0x00000020,
    JournalUnsupported = 0x00000040,
    CounterDataPartial = 0x00000080,
    LastSaveFailed = 0x00000100,
    MaintenanceFailed = 0x00000200,
    FirmwareRejected = 0x00000400,
    DowngradeRejected = 0x00000800,
}
