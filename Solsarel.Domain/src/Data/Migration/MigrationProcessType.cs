namespace Solsarel.Data.Migration;

/// <summary>
/// Direction a schema migration is run in.
/// </summary>
public enum MigrationProcessType
{
    Up
}
