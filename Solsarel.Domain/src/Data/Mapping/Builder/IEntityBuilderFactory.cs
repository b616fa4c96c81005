namespace Solsarel.Data.Mapping.Builder;

/// <summary>
/// Finds the entity builder of an entity type.
/// </summary>
public interface IEntityBuilderFactory
{
    /// <summary>
    /// The builder registered for the entity type, or null when it has none.
    /// </summary>
    IEntityBuilder? GetEntityBuilder(Type entityType);
}
