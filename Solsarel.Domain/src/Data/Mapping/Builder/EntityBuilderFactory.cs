using Microsoft.Extensions.DependencyInjection;
using Solsarel.Core;
using Solsarel.Core.DependencyInjection;

namespace Solsarel.Data.Mapping.Builder;

/// <summary>
/// Resolves entity builders from the service provider, where
/// <see cref="ConfigureEntityBuilderServices"/> registers each one as its EntityBuilder&lt;T&gt;.
/// </summary>
public class EntityBuilderFactory(IServiceProvider serviceProvider) : IEntityBuilderFactory
{
    public IEntityBuilder? GetEntityBuilder(Type entityType)
    {
        if (!entityType.IsSubclassOf(typeof(Entity)) || entityType.ContainsGenericParameters)
            return null;

        return serviceProvider.GetService(typeof(EntityBuilder<>).MakeGenericType(entityType)) as IEntityBuilder;
    }

    /// <summary>
    /// Registers every concrete entity builder the type finder finds, under its EntityBuilder&lt;T&gt; base.
    /// </summary>
    public static void ConfigureEntityBuilderServices(ITypeFinder typeFinder, IServiceCollection services)
    {
        foreach (var builderType in typeFinder.Find<IEntityBuilder>())
        {
            var baseType = builderType.BaseType;
            while (baseType is not null && !(baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(EntityBuilder<>)))
                baseType = baseType.BaseType;

            if (baseType is not null)
                services.AddSingleton(baseType, builderType);
        }
    }
}
