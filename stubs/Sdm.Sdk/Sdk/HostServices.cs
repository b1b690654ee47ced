// Stand-in for the SDM host's start-up: the host services it puts in the container before it loads plug-ins.
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Flow.Abstractions;
using SDM.UI.Foundation.Localization;

namespace SDM.Plugin.SDK.Registration;

public static class HostServices
{
    /// <summary>
    /// The host services over one storage root. The registry and the flow system also resolve as
    /// their classes, through which the host begins critical writes and sets the flow state.
    /// </summary>
    public static IServiceCollection AddHostServices(this IServiceCollection services, string storageRoot, IDialogService dialogs)
    {
        services.AddSingleton<IStoragePathService>(new StoragePathService(storageRoot));
        services.AddSingleton<ICfgFile, JsonCfgFile>();
        services.AddSingleton<ILogService>(new FileLogService(Path.Combine(storageRoot, "Logs", "sdm.log")));
        services.AddSingleton<CriticalOperationRegistry>();
        services.AddSingletonAlias<ICriticalOperationRegistry, CriticalOperationRegistry>();
        services.AddSingleton<FlowSystem>();
        services.AddSingletonAlias<IFlowSystem, FlowSystem>();
        services.AddSingleton<IEventAggregator, EventAggregator>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        return services.AddSingleton(dialogs);
    }
}
