using Microsoft.Extensions.DependencyInjection;

namespace Solsarel.Core.DependencyInjection;

/// <summary>
/// Creates a T chosen by a key type, for example the view model for a model's runtime type.
/// Each key is registered with the implementation type, which the DI container then builds. As in
/// GenericTypeDiscoveryFactory, registering a key again replaces the earlier mapping.
/// </summary>
public abstract class DiTypeArgumentFactory<T> where T : class
{
    private readonly IServiceProvider _serviceProvider;
    private readonly Dictionary<Type, Type> _typeMap = new();

    protected DiTypeArgumentFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public void Register(Type key, Type implementationType)
    {
        _typeMap[key] = implementationType;
    }

    /// <summary>
    /// Throws NotSupportedException when nothing is registered for the key.
    /// </summary>
    protected T Create(Type key)
    {
        if (!_typeMap.TryGetValue(key, out var implementationType))
            throw new NotSupportedException($"No type registered for {key}.");

        return (T)_serviceProvider.GetRequiredService(implementationType);
    }
}
