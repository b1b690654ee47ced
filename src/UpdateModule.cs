/*
 * Registers the update plugin's services with the Prism container and adds a background
 * participant that reports update status to the user. RegisterTypes builds a ServiceCollection of
 * singletons, adds the runtime participant and the settings page, and then copies the collection
 * into the container. OnInitialized registers this assembly's localization resources. The
 * participant starts the update service in StartAsync, subscribes to its UpdateAvailable event
 * once the application is ready, and unsubscribes before stopping the service. At ready time it
 * also shows the latest recent update result once in a dialog, and it posts newly found releases
 * as toasts on the UI thread.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Update.Services;
using Plugin.Platform.Update.ViewModels;
using Plugin.Platform.Update.Views;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Update;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using System.Windows;
using Newtonsoft.Json;
using System.IO;
using SDM.Core.Events;
using SDM.Core.Abstractions;

namespace Plugin.Platform.Update;

[AutoRegister]
public class UpdateModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        // Registers this assembly's resources under the "Update" group, the same prefix used by
        // the Loc.T keys in this plugin.
        containerProvider.Resolve<ILocalizationService>().RegisterResourceProviders("Update", typeof(UpdateModule).Assembly);
        // 自动更新服务在 ConfigureManual 中注册为 ISdmRuntimeParticipant，
        // 由 SDK 统一管理启动、取消和停止。
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations go into an IServiceCollection first so that IServiceCollection extension
        // methods, such as the alias and setting view registrations, can be used before Populate
        // hands everything to Prism.
        var services = new ServiceCollection();
        services.AddSingleton<AppUpdateService>();
        services.AddSingleton<StrictUpdateBackupService>();
        services.AddSingleton<UpdateSafetyGate>();
        services.AddSingleton<UpdateViewModel>();
        ConfigureManual(services);
        // This must run after ConfigureManual, or the participant and the settings page would
        // never reach the container.
        containerRegistry.Populate(services);
    }

    private void ConfigureManual(IServiceCollection services)
    {
        // 注册为运行时域参与者 — SDK 统一启动/停止服务
        services.AddSingleton<UpdateRuntimeParticipant>();
        // Exposes the participant under the ISdmRuntimeParticipant interface that the SDK
        // collects, alongside the concrete singleton registered above.
        services.AddSingletonAlias<ISdmRuntimeParticipant, UpdateRuntimeParticipant>();

        // The page sits in the System section at order 80 and requires at least Engineering
        // operation mode. The factory resolves the singleton view model, so every view created
        // binds to the same instance.
        services.RegisterSettingView(new SettingViewDef
        {
            SettingId = "System.Update",
            SettingName = Loc.T("Update.View.Title", "软件更新"),
            NameKey = "Update.View.Title",
            SectionId = "System",
            Icon = "Download",
            Order = 80,
            MinOperationMode = SDM.Equipment.Operation.OperationMode.Engineering
        }, context => new UpdateView(
            context.GetRequiredService<UpdateViewModel>()));
    }
}

/// <summary>
/// 运行时域参与者 — 软件更新后台检查。
/// 检测到新版本时弹 Toast 提示，用户可进入"系统设置 → 软件更新"手动安装。
/// </summary>
internal sealed class UpdateRuntimeParticipant : ISdmRuntimeParticipant
{
    private readonly AppUpdateService _updateService;
    private readonly IEnumerable<IStoragePathService> _storagePathServices;
    private readonly Prism.Dialogs.IDialogService _dialogService;
    private readonly IEventAggregator _eventAggregator;

    public UpdateRuntimeParticipant(
        AppUpdateService updateService,
        IEnumerable<IStoragePathService> storagePathServices,
        Prism.Dialogs.IDialogService dialogService,
        IEventAggregator eventAggregator)
    {
        _updateService = updateService;
        _storagePathServices = storagePathServices;
        _dialogService = dialogService;
        _eventAggregator = eventAggregator;
        // The dependency on the storage participant matches the storage path service that
        // AnnounceCompletedUpdateIfNeededAsync reads.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Platform.Update", "软件更新",
            RuntimeCriticality.Optional,
            DependsOn: ["Plugin.Platform.Storage"]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StartAsync(CancellationToken ct)
    {
        _updateService.Start();
        return Task.CompletedTask;
    }

    public async Task OnApplicationReadyAsync(CancellationToken ct)
    {
        // Subscribing here, rather than in StartAsync, means releases reported before the
        // application is ready do not reach this toast handler. StopAsync removes the same
        // handler.
        _updateService.UpdateAvailable += OnUpdateAvailable;

        await AnnounceCompletedUpdateIfNeededAsync();
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _updateService.UpdateAvailable -= OnUpdateAvailable;
        // Nothing after the await needs the UI thread.
        await _updateService.StopAsync().ConfigureAwait(false);
    }

    private async Task AnnounceCompletedUpdateIfNeededAsync()
    {
        // IO, access and JSON errors while reading result files are swallowed, so a bad or locked
        // result file cannot fail startup. Other exception types still propagate.
        try
        {
            // Only the first registered storage path service is used. If none is registered,
            // nothing is shown.
            var paths = _storagePathServices.FirstOrDefault();
            if (paths is null) return;
            var updatesRoot = paths.GetStatePath("Updates");
            if (!Directory.Exists(updatesRoot)) return;
            // Searches every subfolder of Updates for result.json and keeps the one with the
            // latest UTC write time.
            var newest = Directory.EnumerateFiles(updatesRoot, "result.json", SearchOption.AllDirectories)
                .Select(path => new { path, written = File.GetLastWriteTimeUtc(path) })
                .OrderByDescending(item => item.written)
                .FirstOrDefault();
            // Example: a result written 45 minutes ago is ignored, while one written 10 minutes
            // ago goes on to be shown.
            if (newest is null || DateTime.UtcNow - newest.written > TimeSpan.FromMinutes(30))
                return;
            // A ".shown" marker beside the result file keeps the dialog to one showing per result
            // file.
            var shownPath = newest.path + ".shown";
            if (File.Exists(shownPath)) return;
            var result = JsonConvert.DeserializeObject<UpdateApplicationResult>(File.ReadAllText(newest.path));
            if (result is null || string.IsNullOrWhiteSpace(result.Message)) return;
            // The marker is written before the dialog is shown, so a failure while showing does
            // not make it appear again on the next start.
            File.WriteAllText(shownPath, DateTimeOffset.UtcNow.ToString("O"));
            var title = result.Success ? "软件升级完成" : "软件升级失败";
            // Example: with Version "2.1.0", the message gets a new line followed by 版本：2.1.0.
            // With no version, only the message is shown.
            var message = string.IsNullOrWhiteSpace(result.Version)
                ? result.Message
                : result.Message + "\n版本：" + result.Version;
            // Dialogs need the UI thread. Without a current Application, the dialog is shown
            // directly. Unwrap makes the await last until the dialog task itself completes, not
            // just the dispatch.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                await ShowResultAsync(result.Success, message, title);
            else
                await dispatcher.InvokeAsync(() => ShowResultAsync(result.Success, message, title)).Task.Unwrap();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Successful results open a message dialog and failed ones open a warning dialog, with the
    /// same text and title.
    /// </summary>
    private Task ShowResultAsync(bool success, string message, string title)
    {
        return success
            ? _dialogService.ShowMessageAsync(message, title)
            : _dialogService.ShowWarningAsync(message, title);
    }

    private void OnUpdateAvailable(UpdateRelease release)
    {
        // UpdateAvailable may fire off the UI thread, so the toast is queued onto the dispatcher
        // without waiting. If there is no Application, nothing is posted.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var text = release.Mandatory
                ? string.Format(Loc.T("Update.Toast.Mandatory.Format", "发现重要更新 SDM {0}，建议尽快在“系统设置 → 软件更新”中安装。"), release.Version)
                : string.Format(Loc.T("Update.Toast.Available.Format", "发现新版本 SDM {0}，可在“系统设置 → 软件更新”中安装。"), release.Version);
            var releaseNotes = UpdateReleaseNotes.ResolveText(release);
            // Keeps the first non-empty line of the summarized notes, with leading list and
            // heading markers stripped. For example, "## Fixes" becomes "Fixes".
            var firstLine = UpdateReleaseNotes.Summarize(releaseNotes, 96)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => line.TrimStart('-', '*', '#', ' '))
                .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
            if (!string.IsNullOrWhiteSpace(firstLine)) text += "\n" + firstLine;
            // Mandatory releases are shown as warning toasts and others as info toasts, both with
            // the value 10000.
            _eventAggregator.PublishToast(text, release.Mandatory ? ToastLevel.Warning : ToastLevel.Info, 10000);
        });
    }
}
