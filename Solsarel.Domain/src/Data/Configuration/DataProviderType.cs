namespace Solsarel.Data.Configuration;

/// <summary>
/// Kind of database a <see cref="DbConfig"/> points at.
/// </summary>
public enum DataProviderType
{
    Unknown = 0,
    SqLite = 1
}
