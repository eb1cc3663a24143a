// Stand-in for Prism's container interfaces, handing on to Microsoft.Extensions.DependencyInjection: not Prism's own code.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    IContainerRegistry RegisterInstance(Type type, object instance);
}

public interface IContainerProvider
{
    object Resolve(Type type);
}

public interface IContainerExtension : IContainerRegistry, IContainerProvider
{
    void Populate(IServiceCollection services);
}

/// <summary>Collects registrations, then resolves them from a ServiceProvider built on first use.</summary>
public class ServiceCollectionContainer : IContainerExtension
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public IContainerRegistry RegisterInstance(Type type, object instance)
    {
        _services.AddSingleton(type, instance);
        _provider = null;
        return this;
    }

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services)
            _services.Add(descriptor);
        _provider = null;
    }

    public object Resolve(Type type) => (_provider ??= _services.BuildServiceProvider()).GetRequiredService(type);
}
