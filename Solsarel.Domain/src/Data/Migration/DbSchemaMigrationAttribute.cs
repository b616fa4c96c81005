using System.Globalization;
using FluentMigrator;

namespace Solsarel.Data.Migration;

/// <summary>
/// Marks a schema migration. Its version is the ticks of the date and time given as
/// "yyyy/MM/dd HH:mm:ss", so migrations run in the order of their dates.
/// </summary>
public class DbSchemaMigrationAttribute : MigrationAttribute
{
    public DbSchemaMigrationAttribute(string dateTime, string description)
        : this(dateTime, description, MigrationProcessType.Up)
    {
    }

    public DbSchemaMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
        : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture).Ticks, description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    public MigrationProcessType TargetMigrationProcess { get; }
}
