// Stand-in for Prism's container (Prism is not served here), over Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    void Register(ServiceDescriptor descriptor);
}

public interface IContainerProvider
{
    T Resolve<T>() where T : notnull;
}

/// <summary>
/// Collects registrations until the first Resolve builds the provider, so each singleton is one
/// instance per container. Disposing it disposes the singletons it created.
/// </summary>
public sealed class ServiceContainer : IContainerRegistry, IContainerProvider, IDisposable
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public void Register(ServiceDescriptor descriptor)
    {
        if (_provider != null)
            throw new InvalidOperationException("容器已创建，不能再注册服务。");
        _services.Add(descriptor);
    }

    public T Resolve<T>() where T : notnull =>
        (_provider ??= _services.BuildServiceProvider()).GetRequiredService<T>();

    public void Dispose() => _provider?.Dispose();
}
