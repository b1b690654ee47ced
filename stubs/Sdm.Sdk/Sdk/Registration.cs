// Stand-in for the SDM host SDK: how a plug-in adds its services and setting pages to the host.
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK.Registration;

/// <summary>Marks a class that lives as one instance per container.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute;

public sealed class SettingViewDef
{
    public required string SettingId { get; init; }
    public required string SettingName { get; init; }
    public string? NameKey { get; init; }
    public string? SectionId { get; init; }
    public string? Icon { get; init; }
    public int Order { get; init; }
    public OperationMode MinOperationMode { get; init; }
}

/// <summary>A setting page as the host lists it: its definition and the factory of its view.</summary>
public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> Factory);

public static class RegistrationExtensions
{
    /// <summary>Copies every descriptor into the container.</summary>
    public static void Populate(this IContainerRegistry containerRegistry, IServiceCollection services)
    {
        foreach (var descriptor in services)
            containerRegistry.Register(descriptor);
    }

    /// <summary>The alias resolves the singleton already registered as TImpl.</summary>
    public static IServiceCollection AddSingletonAlias<TAlias, TImpl>(this IServiceCollection services)
        where TAlias : class
        where TImpl : class, TAlias =>
        services.AddSingleton<TAlias>(provider => provider.GetRequiredService<TImpl>());

    public static IServiceCollection RegisterSettingView(
        this IServiceCollection services,
        SettingViewDef definition,
        Func<IServiceProvider, object> factory) =>
        services.AddSingleton(new SettingViewRegistration(definition, factory));
}
