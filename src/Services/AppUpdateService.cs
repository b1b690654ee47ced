/*
 * Checks a signed update manifest for the running installed instance, downloads and verifies the
 * update package, and hands file replacement to a separate updater process. Start runs a
 * background loop that calls CheckNowAsync at a configured interval. CheckNowAsync confirms the
 * install, fetches the channel manifest, verifies it and stores the verified envelope text and
 * release in shared fields. PrepareAndLaunchAsync reads those fields and checks the safety gate
 * before and after the download. It then takes a quiescence lease, creates a backup, copies the
 * updater and public key into a per-transaction work folder, writes a plan file and starts the
 * updater with that plan.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Plugin.Platform.Update.Internal;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Update;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Update.Services;

/// <summary>
/// 负责受支持安装实例的签名发现、下载和独立应用器启动。
/// 软件退出与文件替换由外部进程完成；插件不会在自身进程内覆盖文件。
/// </summary>
[Singleton]
public sealed class AppUpdateService : IDisposable
{
    private readonly ICfgFile _cfgFile;
    private readonly IStoragePathService _paths;
    private readonly ILogService _logger;
    /// <summary>
    /// Optional registry; when it is null, PrepareAndLaunchAsync cannot take a quiescence lease and
    /// so never launches the updater.
    /// </summary>
    private readonly ICriticalOperationRegistry? _criticalOperations;
    private readonly UpdateSafetyGate _safetyGate;
    private readonly StrictUpdateBackupService _backupService;
    /// <summary>
    /// Shared by the manifest check and the package download; when none is injected, one is created
    /// here with a 30-second timeout.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Non-null only while a background loop started by Start exists; StopAsync resets both this
    /// and the task.
    /// </summary>
    private CancellationTokenSource? _backgroundCts;
    private Task? _backgroundTask;
    /// <summary>
    /// Exact envelope text that passed verification, written unchanged into the work folder so the
    /// plan points at the same text that was checked.
    /// </summary>
    private string? _verifiedEnvelopeJson;
    /// <summary>
    /// Version for which UpdateAvailable was last raised; it is cleared when a check finds no newer
    /// version.
    /// </summary>
    private string? _notifiedVersion;
    /// <summary>
    /// Held from a successful quiescence request onward; released on a failed or cancelled launch
    /// and in Dispose.
    /// </summary>
    private IDisposable? _quiescenceLease;

    public AppUpdateService(
        ICfgFile cfgFile,
        IStoragePathService paths,
        ILogService logger,
        UpdateSafetyGate safetyGate,
        StrictUpdateBackupService backupService,
        ICriticalOperationRegistry? criticalOperations = null,
        HttpClient? httpClient = null)
    {
        _cfgFile = cfgFile;
        _paths = paths;
        _logger = logger;
        _safetyGate = safetyGate;
        _backupService = backupService;
        _criticalOperations = criticalOperations;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// Set only after the manifest verifies and the package URL passes the same-origin check;
    /// cleared when a check reports the current version is latest.
    /// </summary>
    public UpdateRelease? AvailableRelease { get; private set; }

    /// <summary>
    /// Raised from CheckNowAsync, so when the background loop finds an update, handlers run on a
    /// thread-pool thread.
    /// </summary>
    public event Action<UpdateRelease>? UpdateAvailable;

    public void Start()
    {
        // A second Start is ignored while a loop exists, and a process started with the
        // health-check flag never polls.
        if (_backgroundTask != null || IsHealthCheckProcess())
        {
            return;
        }

        var options = ReadOptions();
        // Background checks start only when startup checking is enabled and a base URL resolves; a
        // blank configured URL disables them.
        if (!options.CheckUpdatesOnStartup ||
            string.IsNullOrWhiteSpace(ResolveBaseUrl(options)))
        {
            return;
        }

        _backgroundCts = new CancellationTokenSource();
        // The loop runs on the thread pool; the token comes from the source that StopAsync and
        // Dispose cancel.
        _backgroundTask = Task.Run(() => BackgroundLoopAsync(_backgroundCts.Token));
    }

    public async Task StopAsync()
    {
        if (_backgroundCts == null)
        {
            return;
        }

        // Cancelling makes the loop's pending delay or request throw, and the matching
        // OperationCanceledException is swallowed below so StopAsync completes normally.
        await _backgroundCts.CancelAsync().ConfigureAwait(false);
        if (_backgroundTask != null)
        {
            try { await _backgroundTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        // Clearing both fields lets a later Start create a new loop.
        _backgroundCts.Dispose();
        _backgroundCts = null;
        _backgroundTask = null;
    }

    public async Task<UpdateCheckOutcome> CheckNowAsync(CancellationToken cancellationToken = default)
    {
        // Checks run only for an installed instance whose root matches this process; otherwise the
        // install error is returned without any network call.
        if (!TryReadInstalledInstance(out var descriptor, out var installRoot, out var installError))
        {
            return new UpdateCheckOutcome(false, false, installError!);
        }

        var options = ReadOptions();
        var baseUrl = ResolveBaseUrl(options);
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new UpdateCheckOutcome(false, false, "未配置 App:UpdateBaseUrl。");
        }

        if (!TryBuildManifestUri(baseUrl, options.UpdateChannel, out var manifestUri, out var uriError))
        {
            return new UpdateCheckOutcome(false, false, uriError!);
        }

        try
        {
            using var response = await _httpClient
                .GetAsync(manifestUri, cancellationToken)
                .ConfigureAwait(false);
            // A 404 means the channel has no manifest yet and is reported as a failed check rather
            // than an error; other non-success statuses throw HttpRequestException, handled below.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new UpdateCheckOutcome(false, false, "更新渠道尚未发布清单。");
            }
            response.EnsureSuccessStatusCode();

            var envelopeJson = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // The public key is read from the plugin's Resources folder on every check.
            var publicKeyPath = GetPublicKeyPath();
            var publicKeyPem = File.ReadAllText(publicKeyPath, Encoding.UTF8);
            // Verification uses the channel, the installed version and its monotonic floor, plus
            // the current UTC time.
            var verification = UpdateManifestVerifier.Verify(
                envelopeJson,
                publicKeyPem,
                options.UpdateChannel,
                descriptor!.AppVersion,
                descriptor.MonotonicVersionFloor,
                DateTimeOffset.UtcNow);

            if (!verification.Success || verification.Payload == null)
            {
                _logger.Warn($"[Update] 清单拒绝: {verification.Reason}");
                return new UpdateCheckOutcome(false, false, verification.Reason);
            }

            // Clearing the cached release and envelope means a later PrepareAndLaunchAsync reports
            // that nothing is available.
            if (!verification.UpdateAvailable)
            {
                AvailableRelease = null;
                _verifiedEnvelopeJson = null;
                _notifiedVersion = null;
                return new UpdateCheckOutcome(true, false, "当前已是最新版本。");
            }

            // The package URL must be HTTPS or loopback and share the manifest's scheme, host and
            // port before the release is stored.
            if (!TryValidatePackageUri(
                verification.Payload.Latest.Package.Url,
                manifestUri!,
                out var packageUriError))
            {
                return new UpdateCheckOutcome(false, false, packageUriError!);
            }

            AvailableRelease = verification.Payload.Latest;
            _verifiedEnvelopeJson = envelopeJson;
            _logger.Info($"[Update] 检查到新版本 {AvailableRelease.Version}，installRoot={installRoot}");
            // The event fires once per version: two checks that both find the same version raise
            // it only on the first.
            if (!string.Equals(_notifiedVersion, AvailableRelease.Version, StringComparison.Ordinal))
            {
                _notifiedVersion = AvailableRelease.Version;
                UpdateAvailable?.Invoke(AvailableRelease);
            }

            return new UpdateCheckOutcome(true, true, $"发现新版本 {AvailableRelease.Version}。", AvailableRelease);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the HttpClient timeout and is
            // reported as a timeout; caller cancellation propagates.
            return new UpdateCheckOutcome(false, false, "更新检查超时。");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // Network and file errors are logged only at debug level and returned as a failed
            // outcome.
            _logger.Debug($"[Update] 静默检查失败: {ex.Message}");
            return new UpdateCheckOutcome(false, false, $"更新检查失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Returns a failed outcome for expected errors, but rethrows cancellation after releasing the
    /// quiescence lease.
    /// </summary>
    public async Task<UpdateLaunchOutcome> PrepareAndLaunchAsync(
        CancellationToken cancellationToken = default)
    {
        // Read once, so a background check that replaces or clears the release meanwhile does not
        // change this attempt.
        var release = AvailableRelease;
        var verifiedEnvelopeJson = _verifiedEnvelopeJson;
        if (release == null || string.IsNullOrWhiteSpace(verifiedEnvelopeJson))
        {
            return new UpdateLaunchOutcome(false, "没有已验证的可用更新。");
        }

        if (!TryReadInstalledInstance(out var descriptor, out var installRoot, out var installError))
        {
            return new UpdateLaunchOutcome(false, installError!);
        }

        // The safety gate is checked before any folder is created or any byte is downloaded.
        var initialGate = _safetyGate.Evaluate();
        if (!initialGate.Allowed)
        {
            return new UpdateLaunchOutcome(false, initialGate.Describe());
        }

        // A UTC timestamp in yyyyMMddHHmmss form, an underscore and 32 hex digits of a GUID make
        // the id; the work and backup folders are both named by it.
        var transactionId = $"{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}";
        var workRoot = _paths.GetStatePath("Updates", transactionId);
        var backupRoot = _paths.GetBackupPath("Updates", transactionId);
        Directory.CreateDirectory(workRoot);
        Directory.CreateDirectory(backupRoot);

        // Tracks the current step so a failure message can name where it happened.
        var stage = "Prepare";
        try
        {
            // The verified envelope is saved without a byte-order mark, matching the text that was
            // checked.
            var envelopePath = Path.Combine(workRoot, "manifest.json");
            File.WriteAllText(
                envelopePath,
                verifiedEnvelopeJson,
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            // The package file name comes from the signed release.
            var packagePath = Path.Combine(workRoot, release.Package.FileName);
            stage = "Download";
            await DownloadPackageAsync(
                release.Package.Url,
                packagePath,
                cancellationToken).ConfigureAwait(false);
            // A size or hash mismatch throws InvalidDataException, which the catch below turns
            // into a failed outcome.
            VerifyDownloadedPackage(packagePath, release.Package);

            // The gate is evaluated again because its state may change while the download runs.
            var finalGate = _safetyGate.Evaluate();
            if (!finalGate.Allowed)
            {
                return new UpdateLaunchOutcome(
                    false,
                    $"下载完成后安全态发生变化：{finalGate.Describe()}");
            }

            IReadOnlyList<CriticalOperationSnapshot> quiescenceBlockers = Array.Empty<CriticalOperationSnapshot>();
            // A missing registry or a refused request both end the attempt; when there are
            // blockers, the reason lists one entry per blocking operation, joined by a full-width
            // semicolon.
            if (_criticalOperations == null || !_criticalOperations.TryBeginQuiescence(
                    $"ApplyUpdate:{release.Version}",
                    out _quiescenceLease,
                    out quiescenceBlockers))
            {
                var reason = quiescenceBlockers is { Count: > 0 }
                    ? string.Join("；", quiescenceBlockers.Select(item => $"{item.OperationName} 正在进行"))
                    : "无法取得关键写入静默窗口。";
                return new UpdateLaunchOutcome(false, reason);
            }

            // The backup is created only after the quiescence lease is held.
            stage = "Backup";
            await _backupService.CreateAsync(backupRoot, cancellationToken).ConfigureAwait(false);

            stage = "CopyUpdater";
            // The updater is started from its copy under the work folder rather than from the
            // install root's Updater folder.
            var helperRoot = await CopyUpdaterToWorkRootAsync(
                installRoot!,
                workRoot,
                cancellationToken).ConfigureAwait(false);
            // The plan points at this copy of the public key, not at the plugin's Resources file.
            var publicKeyCopy = Path.Combine(workRoot, "UpdatePublicKey.pem");
            await UpdateFileIo.CopyFileWithSharingRetryAsync(
                    GetPublicKeyPath(),
                    publicKeyCopy,
                    cancellationToken)
                .ConfigureAwait(false);

            stage = "Launch";
            var resultPath = Path.Combine(workRoot, "result.json");
            var healthMarkerPath = Path.Combine(workRoot, "health.ok");
            var planPath = Path.Combine(workRoot, "update-plan.json");
            // The plan gathers every path the updater needs, plus this process id and the expected
            // channel, reread from options at this point.
            var plan = new UpdateApplicationPlan
            {
                TransactionId = transactionId,
                HostProcessId = Environment.ProcessId,
                InstallRoot = installRoot!,
                PackagePath = packagePath,
                EnvelopePath = envelopePath,
                ExpectedChannel = ReadOptions().UpdateChannel,
                BackupRoot = backupRoot,
                WorkRoot = workRoot,
                ResultPath = resultPath,
                HealthMarkerPath = healthMarkerPath,
                PublicKeyPath = publicKeyCopy
            };
            // The plan is written as indented JSON without a byte-order mark.
            File.WriteAllText(
                planPath,
                JsonConvert.SerializeObject(plan, Formatting.Indented),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            var helperExe = Path.Combine(helperRoot, "SDM.Updater.exe");
            // The plan path is passed as two separate arguments, with the working directory set to
            // the updater copy and no shell.
            var process = Process.Start(new ProcessStartInfo(helperExe)
            {
                WorkingDirectory = helperRoot,
                UseShellExecute = false,
                ArgumentList = { "--plan", planPath }
            });
            // A null process is thrown as InvalidOperationException so the catch below reports it
            // under the Launch stage.
            if (process == null)
            {
                throw new InvalidOperationException("无法启动独立更新进程。");
            }

            // On success the quiescence lease stays held; this method does not exit the
            // application itself.
            _logger.Info(
                $"[Update] 已提交更新事务 {transactionId}，目标版本 {release.Version}");
            return new UpdateLaunchOutcome(
                true,
                "更新事务已提交，软件即将退出并应用更新。");
        }
        catch (Exception ex) when (
            ex is HttpRequestException or IOException or UnauthorizedAccessException or
                InvalidDataException or CryptographicException or InvalidOperationException or
                System.ComponentModel.Win32Exception)
        {
            // Releasing the lease on failure reopens critical writes for the still-running
            // application.
            _quiescenceLease?.Dispose();
            _quiescenceLease = null;
            // Messages already carrying a stage-failure prefix, such as those wrapped by
            // CopyUpdaterToWorkRootAsync, are kept; others are formatted with the current stage.
            var message = ex.Message.StartsWith("准备更新失败[", StringComparison.Ordinal)
                ? ex.Message
                : UpdateFileIo.FormatStageFailure(stage, ex.Message);
            _logger.Error($"[Update] {message}", ex);
            return new UpdateLaunchOutcome(false, message);
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt releases the lease too; the cancellation still reaches the caller.
            _quiescenceLease?.Dispose();
            _quiescenceLease = null;
            throw;
        }
    }

    private async Task BackgroundLoopAsync(CancellationToken cancellationToken)
    {
        // The first check waits 30 seconds; cancellation during any delay ends the loop with
        // OperationCanceledException.
        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        while (!cancellationToken.IsCancellationRequested)
        {
            await CheckNowAsync(cancellationToken).ConfigureAwait(false);
            // Options are reread every round and the interval is clamped to 15 minutes through
            // 10080 (seven days): a setting of 5 waits 15 minutes, and 20000 waits 10080.
            var minutes = Math.Clamp(ReadOptions().UpdateCheckIntervalMinutes, 15, 1_440 * 7);
            await Task.Delay(TimeSpan.FromMinutes(minutes), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Loads App.json afresh on each call, so configuration changes apply to the next check.
    /// </summary>
    private AppOptions ReadOptions() => _cfgFile.Load<AppOptions>("App.json");

    internal static string? ResolveBaseUrl(AppOptions options)
    {
        // 运行时设置优先于默认地址；空白配置显式禁用更新。
        if (options.UpdateBaseUrl != null)
        {
            // A configured value wins even when blank; blank yields null, which callers treat as
            // disabled.
            return string.IsNullOrWhiteSpace(options.UpdateBaseUrl)
                ? null
                : options.UpdateBaseUrl.Trim();
        }

        // The environment variable is consulted only when the configured value is null.
        var environmentValue = Environment.GetEnvironmentVariable("SDM_UPDATE_BASE_URL");
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return environmentValue.Trim();
        }

        // Built-in default used when neither configuration nor environment supplies a URL.
        return "https://updates.example/update";
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base URL, then the channel and manifest.json are
    /// appended as two path segments.
    /// </summary>
    private static bool TryBuildManifestUri(
        string baseUrl,
        string channel,
        out Uri? uri,
        out string error)
    {
        uri = null;
        error = string.Empty;
        // An unsupported channel name fails here, before any URI is built.
        if (!UpdateChannels.IsSupported(channel) ||
            !Uri.TryCreate(
                baseUrl.TrimEnd('/') + "/" + channel + "/manifest.json",
                UriKind.Absolute,
                out var candidate))
        {
            error = "更新基址或渠道配置无效。";
            return false;
        }

        uri = candidate;
        // Plain HTTP is accepted only for loopback hosts.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            error = "更新 feed 必须使用 HTTPS。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// GetLeftPart(Authority) compares scheme, host and port case-insensitively, so the same host
    /// on a different port is rejected.
    /// </summary>
    private static bool TryValidatePackageUri(
        string value,
        Uri manifestUri,
        out string error)
    {
        error = string.Empty;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var packageUri) ||
            (packageUri.Scheme != Uri.UriSchemeHttps && !packageUri.IsLoopback))
        {
            error = "签名清单中的包地址不是受支持的 HTTPS 地址。";
            return false;
        }

        if (!string.Equals(
                packageUri.GetLeftPart(UriPartial.Authority),
                manifestUri.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase))
        {
            error = "更新包与 manifest 不同源。";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every check and launch depends on this: the environment root must equal the process base
    /// directory, and both install JSON files must describe the expected product.
    /// </summary>
    private bool TryReadInstalledInstance(
        out InstallDescriptor? descriptor,
        out string? installRoot,
        out string error)
    {
        descriptor = null;
        installRoot = null;

        var rootValue = Environment.GetEnvironmentVariable("SDM_INSTALL_ROOT");

        if (string.IsNullOrWhiteSpace(rootValue))
        {
            error = "未设置 SDM_INSTALL_ROOT；当前不是正式安装实例。";
            return false;
        }

        try
        {
            // Trailing separators are trimmed so a root given with or without a final separator
            // compares equal to the base directory.
            installRoot = Path.GetFullPath(rootValue)
                .TrimEnd(Path.DirectorySeparatorChar);
            var processRoot = Path.GetFullPath(AppContext.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(installRoot, processRoot, StringComparison.OrdinalIgnoreCase))
            {
                error = "SDM_INSTALL_ROOT 与当前运行目录不一致。";
                return false;
            }

            var descriptorPath = Path.Combine(installRoot, "install.json");
            var fileManifestPath = Path.Combine(installRoot, "installed-files.json");
            descriptor = JsonConvert.DeserializeObject<InstallDescriptor>(
                File.ReadAllText(descriptorPath, Encoding.UTF8));
            var fileManifest = JsonConvert.DeserializeObject<InstalledFileManifest>(
                File.ReadAllText(fileManifestPath, Encoding.UTF8));

            // The descriptor must have schema and layout version 1 and the expected product id,
            // and the file manifest must name the same product and list at least one file; a null
            // deserialization result fails this pattern too.
            if (descriptor is not { SchemaVersion: 1, LayoutVersion: 1 } ||
                !string.Equals(
                    descriptor.ProductId,
                    "SDM.Runtime",
                    StringComparison.Ordinal) ||
                fileManifest is not
                {
                    Product: "SDM.Runtime",
                    Files.Count: > 0
                })
            {
                error = "install.json 与当前安装实例不一致。";
                return false;
            }

            // The descriptor's own InstallRoot must resolve to the same folder, so a descriptor
            // copied from another install is rejected.
            if (!string.Equals(
                Path.GetFullPath(descriptor.InstallRoot).TrimEnd(Path.DirectorySeparatorChar),
                installRoot,
                StringComparison.OrdinalIgnoreCase))
            {
                error = "install.json 与当前安装实例不一致。";
                return false;
            }

            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            error = $"安装描述读取失败：{ex.Message}";
            return false;
        }
    }

    private async Task DownloadPackageAsync(
        string url,
        string destination,
        CancellationToken cancellationToken)
    {
        // Reading only the headers first lets the body stream to disk instead of being buffered in
        // memory.
        using var response = await _httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // File.Create overwrites any earlier file at the destination; the body is copied in 1 MiB
        // chunks.
        await using var output = File.Create(destination);
        await source.CopyToAsync(output, 1024 * 1024, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the file length with SizeBytes and the SHA-256 as hex, ignoring case; either
    /// mismatch throws.
    /// </summary>
    private static void VerifyDownloadedPackage(string path, UpdatePackage package)
    {
        var info = new FileInfo(path);
        using var stream = File.OpenRead(path);
        var actualHash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (info.Length != package.SizeBytes ||
            !string.Equals(actualHash, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("下载包大小或 SHA256 不匹配。");
        }
    }

    /// <summary>
    /// Copies the install's Updater tree recursively into helper under the work root, keeping
    /// relative paths, and returns the helper folder.
    /// </summary>
    private static async Task<string> CopyUpdaterToWorkRootAsync(
        string installRoot,
        string workRoot,
        CancellationToken cancellationToken)
    {
        var sourceRoot = Path.Combine(installRoot, "Updater");
        var targetRoot = Path.Combine(workRoot, "helper");
        if (!Directory.Exists(sourceRoot))
        {
            throw new InvalidDataException("安装实例缺少 Updater 目录。");
        }

        Directory.CreateDirectory(targetRoot);
        foreach (var source in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            // Cancellation is checked before each file, so a cancelled copy stops between files.
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(sourceRoot, source);
            var destination = Path.Combine(targetRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            try
            {
                await UpdateFileIo.CopyFileWithSharingRetryAsync(source, destination, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Each copy error is wrapped with the CopyUpdater stage and source path, so the
                // caller can pass the message through unchanged.
                throw new IOException(
                    UpdateFileIo.FormatStageFailure(
                        "CopyUpdater",
                        source,
                        ex),
                    ex);
            }
        }

        return targetRoot;
    }

    private static string GetPublicKeyPath()
    {
        // The key is looked up in a Resources folder beside the assembly that contains
        // UpdateModule.
        var root = Path.GetDirectoryName(typeof(UpdateModule).Assembly.Location)!;
        return Path.Combine(root, "Resources", "UpdatePublicKey.pem");
    }

    internal static bool IsHealthCheckProcess()
    {
        // The flag is matched case-insensitively against every command-line argument, including
        // the executable path.
        return Environment.GetCommandLineArgs().Any(argument =>
            string.Equals(
                argument,
                "--update-health-check",
                StringComparison.OrdinalIgnoreCase));
    }

    public void Dispose()
    {
        // Cancels the loop without awaiting it, then releases the HTTP client and any held
        // quiescence lease.
        _backgroundCts?.Cancel();
        _backgroundCts?.Dispose();
        _httpClient.Dispose();
        _quiescenceLease?.Dispose();
    }
}

/// <summary>
/// Success false means the check could not complete or the manifest was rejected; Success true with
/// UpdateAvailable false means the install is current, and Release is set only when an update was
/// found.
/// </summary>
public sealed record UpdateCheckOutcome(
    bool Success,
    bool UpdateAvailable,
    string Message,
    UpdateRelease? Release = null);

/// <summary>
/// Success true means the updater process started; Message carries the user-facing text in either
/// case.
/// </summary>
public sealed record UpdateLaunchOutcome(
    bool Success,
    string Message);
