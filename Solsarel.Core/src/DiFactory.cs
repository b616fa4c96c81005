using System;
using Microsoft.Extensions.DependencyInjection;

namespace Solsarel.Core;

/// <summary>
/// Serves IFactory&lt;T&gt; for any T from the DI container, registered as an open generic.
/// </summary>
public class DiFactory<T> : IFactory<T> where T : notnull
{
    private readonly IServiceProvider _serviceProvider;

    public DiFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public T Create() => _serviceProvider.GetRequiredService<T>();
}
