/*
 * Checks that the open generic DiFactory, registered as a singleton, resolves the view model from
 * the container on each Create call, so a transient registration gives a new instance every time.
 */
using Microsoft.Extensions.DependencyInjection;
using Solsarel.Core;
using Solsarel.Core.Dialog;

namespace Solsarel.Tests.Core;

public class DiFactoryTests
{
    [Fact]
    public void CreatesAFreshRegisteredViewModelEachTime()
    {
        var services = new ServiceCollection();
        services.AddTransient<MessageBoxDialogVm>();
        services.AddSingleton(typeof(IFactory<>), typeof(DiFactory<>));
        var factory = services.BuildServiceProvider().GetRequiredService<IFactory<MessageBoxDialogVm>>();

        var first = factory.Create();

        Assert.NotNull(first);
        // The factory itself is a singleton, but each Create still returns another instance.
        Assert.NotSame(first, factory.Create());
    }
}
