/*
 * Backs the update settings page: it shows status text, the available version and release notes,
 * and runs check and install commands gated by the System.Update permission. Releases come from
 * the service's UpdateAvailable event and from any release the service already holds at
 * construction. Event updates are marshaled onto the UI dispatcher. IsBusy disables both commands
 * while an operation runs, and command state is refreshed whenever busy state or the release
 * changes. Installing asks for confirmation, then has the service prepare and launch the update,
 * and shuts the application down on success.
 */
using Prism.Dialogs;
using Prism.Events;
using Plugin.Platform.Update.Services;
using SDM.Core.Abstractions;
using SDM.Core.Update;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using System.Windows.Input;
using System.Diagnostics;
using System.ComponentModel;
namespace Plugin.Platform.Update.ViewModels;

[Singleton]
public sealed class UpdateViewModel : SecuredObservableObject
{
    private readonly AppUpdateService _updateService;
    private readonly IDialogService _prismDialogService;
    private readonly IEventAggregator _toastService;
    private bool _isBusy;
    private string _statusText = Loc.T("Update.Status.Ready", "准备就绪");
    private string _availableVersion = string.Empty;
    private string _releaseNotesText = string.Empty;
    private string _releaseNotesUrl = string.Empty;

    public UpdateViewModel(AppUpdateService updateService, IDialogService dialogService,
        IEventAggregator eventAggregator, ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null, IEventAggregator? toastService = null)
        : base(securityService, eventAggregator, auditService, dialogService)
    {
        _updateService = updateService;
        _prismDialogService = dialogService;
        // This optional second aggregator, separate from the one given to the base class, may be
        // null. Every toast call therefore uses ?. and is skipped when it is absent.
        _toastService = toastService;
        // The command is enabled only when a URL exists. ApplyReleaseNotes and ClearReleaseNotes
        // call InvalidateRequerySuggested so that WPF re-queries it.
        OpenReleaseNotesCommand = new RelayCommand(OpenReleaseNotes, () => HasReleaseNotesUrl);
        _updateService.UpdateAvailable += OnServiceUpdateAvailable;
        // A release the service found before this view model existed is applied right away, so the
        // page does not wait for the next event.
        if (_updateService.AvailableRelease is { } release)
        {
            ApplyAvailable(release);
        }
    }

    public ICommand OpenReleaseNotesCommand { get; }

    private void OnServiceUpdateAvailable(UpdateRelease release)
    {
        // When there is no Application dispatcher, the release is applied synchronously on the
        // calling thread.
        if (System.Windows.Application.Current?.Dispatcher is { } dispatcher)
            dispatcher.BeginInvoke(() => ApplyAvailable(release));
        else
            ApplyAvailable(release);
    }

    private void ApplyAvailable(UpdateRelease release)
    {
        AvailableVersion = release.Version;
        StatusText = string.Format(Loc.T("Update.Status.Found.Format", "发现新版本 {0}，可下载并更新。"), release.Version);
        ApplyReleaseNotes(release);
        NotifyInstallCommandState();
    }

    private void ApplyReleaseNotes(UpdateRelease release)
    {
        ReleaseNotesText = UpdateReleaseNotes.ResolveText(release);
        // A failed URL lookup leaves an empty string, which makes HasReleaseNotesUrl false and
        // disables the open command.
        ReleaseNotesUrl = UpdateReleaseNotes.TryGetBrowserUrl(release, out var url)
            ? url : string.Empty;
        CommandManager.InvalidateRequerySuggested();
    }

    private void ClearReleaseNotes()
    {
        ReleaseNotesText = string.Empty;
        ReleaseNotesUrl = string.Empty;
        CommandManager.InvalidateRequerySuggested();
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public string AvailableVersion
    {
        get => _availableVersion;
        private set => SetProperty(ref _availableVersion, value);
    }

    public string ReleaseNotesText
    {
        get => _releaseNotesText;
        // HasReleaseNotes is re-raised only when the text actually changed.
        private set { if (SetProperty(ref _releaseNotesText, value)) OnPropertyChanged(nameof(HasReleaseNotes)); }
    }

    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotesText);

    public string ReleaseNotesUrl
    {
        get => _releaseNotesUrl;
        private set { if (SetProperty(ref _releaseNotesUrl, value)) OnPropertyChanged(nameof(HasReleaseNotesUrl)); }
    }

    public bool HasReleaseNotesUrl => !string.IsNullOrWhiteSpace(ReleaseNotesUrl);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Refreshing commands on every busy change makes CanCheck and CanInstall get evaluated
            // again.
            if (SetProperty(ref _isBusy, value))
                NotifyInstallCommandState();
        }
    }

    [PermissionCommand("System.Update", CanExecute = nameof(CanCheck))]
    private async Task CheckNowAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusText = Loc.T("Update.Status.Checking", "正在检查签名更新…");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, because the following lines set bound
            // properties.
            var result = await _updateService.CheckNowAsync(cancellationToken).ConfigureAwait(true);
            StatusText = result.Message;
            AvailableVersion = result.Release?.Version ?? string.Empty;
            // Notes are kept only when an update is available with a release. Otherwise they are
            // cleared, so notes from an earlier check do not linger.
            if (result.UpdateAvailable && result.Release is { } release) ApplyReleaseNotes(release);
            else ClearReleaseNotes();
            // 没有可用版本时才提交一次可见的 Toast 回执（其它路径只同步状态文本）。
            if (!result.UpdateAvailable)
                _toastService?.PublishToast(result.Message,
                    result.Success ? ToastLevel.Info : ToastLevel.Warning, 5000);
        }
        finally
        {
            // Runs even after an exception or cancellation, so the commands are re-enabled.
            IsBusy = false;
            NotifyInstallCommandState();
        }
    }

    [PermissionCommand("System.Update", CanExecute = nameof(CanInstall))]
    private async Task InstallAsync(CancellationToken cancellationToken)
    {
        // The release is read from the service at run time, not taken from the displayed
        // AvailableVersion.
        var release = _updateService.AvailableRelease;
        if (release is null) return;
        var title = Loc.T("Update.View.Title", "软件更新");
        var confirm = BuildConfirmMessage(release);
        var confirmResult = await _prismDialogService.ShowConfirmAsync(confirm, title);
        // Any answer other than OK leaves before busy state is set, so nothing changes.
        if (confirmResult.Result != ButtonResult.OK) return;

        IsBusy = true;
        StatusText = Loc.T("Update.Status.Preparing", "正在下载、校验并创建更新前备份…");
        try
        {
            var result = await _updateService.PrepareAndLaunchAsync(cancellationToken).ConfigureAwait(true);
            StatusText = result.Message;
            if (!result.Success)
            {
                await _prismDialogService.ShowWarningAsync(result.Message, title);
                return;
            }
            // On success the application exits so the launched update can apply. The finally block
            // still runs during this call.
            System.Windows.Application.Current.Shutdown();
        }
        finally
        {
            IsBusy = false;
            NotifyInstallCommandState();
        }
    }

    private static string BuildConfirmMessage(UpdateRelease release)
    {
        // Notes are summarized with a limit of 280. When that yields nothing, the shorter
        // confirmation without a notes section is used.
        var notes = UpdateReleaseNotes.Summarize(
            UpdateReleaseNotes.ResolveText(release), 280);
        if (string.IsNullOrWhiteSpace(notes))
            return string.Format(Loc.T("Update.Confirm.Format", "将更新到 {0}。流程未运行且无关键写入时将退出并应用更新。继续？"), release.Version);
        return string.Format(Loc.T("Update.Confirm.WithNotes.Format",
                "将更新到 {0}。\n\n更新说明：\n{1}\n\n流程未运行且无关键写入时将退出并应用更新。继续？"),
            release.Version, notes);
    }

    private void OpenReleaseNotes()
    {
        if (!HasReleaseNotesUrl) return;
        // UseShellExecute lets the URL open in the system's default handler. Launch failures
        // become a warning toast that includes the exception message instead of propagating.
        try { Process.Start(new ProcessStartInfo(ReleaseNotesUrl) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or UriFormatException)
        {
            var message = Loc.T("Update.Error.OpenReleaseNotesUrl", "无法打开更新说明链接。");
            _toastService?.PublishToast(message + " " + ex.Message, ToastLevel.Warning, 5000);
        }
    }

    private bool CanCheck() => !IsBusy;
    /// <summary>
    /// Install also requires the service to hold a release, not only an idle view model.
    /// </summary>
    private bool CanInstall() => !IsBusy && _updateService.AvailableRelease is not null;
    /// <summary>
    /// Refreshes every command, not just install, so the check command also follows busy state.
    /// </summary>
    private void NotifyInstallCommandState() => RefreshAllCommands();
}
