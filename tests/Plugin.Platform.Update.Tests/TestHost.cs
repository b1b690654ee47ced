using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Plugin.Platform.Update.Services;
using Prism.Dialogs;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Update;
using SDM.Flow.Abstractions;
using SDM.Plugin.SDK.Registration;

// The install layout, the public key and SDM_INSTALL_ROOT belong to the test program's folder, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Platform.Update.Tests;

/// <summary>
/// The host's part, as the shell does it: the stand-in host services in a container over a
/// storage root of its own, then the module's RegisterTypes and OnInitialized.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public TestHost(string? updateBaseUrl = null)
    {
        Root = Directory.CreateTempSubdirectory("sdm-update-").FullName;
        Container.Populate(new ServiceCollection().AddHostServices(Root, new NoDialogs()));
        var module = new UpdateModule();
        module.RegisterTypes(Container);
        module.OnInitialized(Container);

        Paths = Container.Resolve<IStoragePathService>();
        if (updateBaseUrl != null)
        {
            Directory.CreateDirectory(Paths.GetCfgRootPath());
            File.WriteAllText(
                Path.Combine(Paths.GetCfgRootPath(), "App.json"),
                JsonConvert.SerializeObject(new { UpdateBaseUrl = updateBaseUrl }));
        }
    }

    public string Root { get; }
    public IStoragePathService Paths { get; }
    public ServiceContainer Container { get; } = new();
    public FlowSystem Flow => Container.Resolve<FlowSystem>();
    public CriticalOperationRegistry CriticalOperations => Container.Resolve<CriticalOperationRegistry>();

    /// <summary>The test program's folder, where the install layout is written.</summary>
    public static string InstallRoot => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Makes the test program's folder the installed instance: install.json, installed-files.json
    /// and SDM_INSTALL_ROOT pointing at it.
    /// </summary>
    public static void WriteInstall(string appVersion = "1.0.0", string? versionFloor = null)
    {
        File.WriteAllText(Path.Combine(InstallRoot, "install.json"), JsonConvert.SerializeObject(new InstallDescriptor
        {
            SchemaVersion = 1,
            LayoutVersion = 1,
            ProductId = "SDM.Runtime",
            AppVersion = appVersion,
            MonotonicVersionFloor = versionFloor,
            InstallRoot = InstallRoot
        }));
        File.WriteAllText(Path.Combine(InstallRoot, "installed-files.json"), JsonConvert.SerializeObject(
            new InstalledFileManifest { Product = "SDM.Runtime", Files = ["SDM.exe"] }));
        Environment.SetEnvironmentVariable("SDM_INSTALL_ROOT", InstallRoot);
    }

    public void Dispose()
    {
        Container.Dispose();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>No dialog is shown in the tests; a confirmation is always declined.</summary>
    private sealed class NoDialogs : IDialogService
    {
        public Task<DialogResult> ShowAsync(DialogKind kind, string message, string title) =>
            Task.FromResult(new DialogResult(ButtonResult.Cancel));
    }
}

/// <summary>Each test runs against its own signed feed and host, with version 1.0.0 installed.</summary>
public abstract class FeedTests : IDisposable
{
    private protected FeedTests()
    {
        TestHost.WriteInstall("1.0.0");
        Host = new TestHost(Feed.BaseUrl);
        Service = Host.Container.Resolve<AppUpdateService>();
    }

    private protected SignedFeed Feed { get; } = new();
    private protected TestHost Host { get; }
    private protected AppUpdateService Service { get; }

    public void Dispose()
    {
        Host.Dispose();
        Feed.Dispose();
    }
}
