/*
 * Builds a TestHost and checks what the update module registers in its container.
 * AppUpdateService, StrictUpdateBackupService and UpdateSafetyGate must each resolve to one shared
 * instance. A single runtime participant must be registered with its id, Optional criticality and
 * a dependency on Plugin.Platform.Storage, and one setting page must be registered for Engineering
 * mode with a factory.
 */
using Plugin.Platform.Update.Services;
using Plugin.Platform.Update.ViewModels;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Update.Tests;

public class UpdateModuleTests
{
    [Fact]
    public void LoadRegistersSharedServicesTheParticipantAndTheSettingPage()
    {
        using var host = new TestHost();
        var container = host.Container;

        Assert.Same(container.Resolve<AppUpdateService>(), container.Resolve<AppUpdateService>());
        Assert.Same(container.Resolve<StrictUpdateBackupService>(), container.Resolve<StrictUpdateBackupService>());
        Assert.Same(container.Resolve<UpdateSafetyGate>(), container.Resolve<UpdateSafetyGate>());

        var participant = container.Resolve<ISdmRuntimeParticipant>();
        Assert.Same(participant, container.Resolve<ISdmRuntimeParticipant>());
        // Resolving all participants must yield only this one instance, so no second participant
        // is registered.
        Assert.Same(participant, Assert.Single(container.Resolve<IEnumerable<ISdmRuntimeParticipant>>()));
        Assert.Equal("Plugin.Platform.Update", participant.Descriptor.Id);
        Assert.Equal(RuntimeCriticality.Optional, participant.Descriptor.Criticality);
        Assert.Equal(["Plugin.Platform.Storage"], participant.Descriptor.DependsOn);

        var page = Assert.Single(container.Resolve<IEnumerable<SettingViewRegistration>>());
        Assert.Equal("System.Update", page.Definition.SettingId);
        Assert.Equal("软件更新", page.Definition.SettingName);
        Assert.Equal(OperationMode.Engineering, page.Definition.MinOperationMode);
        Assert.NotNull(page.Factory);
    }
}
