/*
 * Writes a fresh zip of the Config, Data and license-state directories and returns its path.
 * CreateAsync opens the archive and adds each root in turn under a fixed entry prefix.
 * AddDirectoryAsync walks files recursively and drops volatile ones by the shared skip rule.
 * AddFileWithSharingRetryAsync copies each file into its own entry, retrying on sharing
 * violations, and any IO or access failure stops the backup with a stage-labelled IOException.
 */
using System.IO.Compression;
using Plugin.Platform.Update.Internal;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Update.Services;

[Singleton]
public sealed class StrictUpdateBackupService
{
    private readonly IStoragePathService _paths;
    public StrictUpdateBackupService(IStoragePathService paths) => _paths = paths;

    public async Task<string> CreateAsync(string backupRoot, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(backupRoot);
        var outputPath = Path.Combine(backupRoot, "pre-update-data.zip");
        // The previous archive is removed first because the stream below uses CreateNew, which
        // fails if the file still exists.
        if (File.Exists(outputPath))
            File.Delete(outputPath);

        await using var archiveStream = new FileStream(
            outputPath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            81920,
            FileOptions.Asynchronous);
        // Declared after the stream, so it is disposed first, writing the zip central directory
        // before the file closes; the archive is complete only once the returned task finishes.
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create);
        await AddDirectoryAsync(archive, _paths.GetCfgRootPath(), "Config", cancellationToken).ConfigureAwait(false);
        await AddDirectoryAsync(archive, _paths.GetDataPath(), "Data", cancellationToken).ConfigureAwait(false);
        await AddDirectoryAsync(
            archive,
            _paths.GetApplicationStatePath("License"),
            "State/License",
            cancellationToken).ConfigureAwait(false);
        return outputPath;
    }

    private async Task AddDirectoryAsync(
        ZipArchive archive,
        string sourceRoot,
        string entryRoot,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(sourceRoot))
            return;

        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Zip entry names use forward slashes whatever the OS separator, e.g. sub\a.json under
            // the Data root becomes Data/sub/a.json.
            var relative = Path.GetRelativePath(sourceRoot, file).Replace('\\', '/');
            if (UpdateFileIo.IsNonCriticalBackupRelativePath(entryRoot, relative))
                continue;

            var entryName = $"{entryRoot}/{relative}";

            try
            {
                await AddFileWithSharingRetryAsync(archive, file, entryName, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Cancellation is not caught here and propagates unchanged; only IO and access
                // errors are wrapped with the failing file's path.
                throw new IOException(
                    UpdateFileIo.FormatStageFailure("Backup", file, ex),
                    ex);
            }
        }
    }

    private static async Task AddFileWithSharingRetryAsync(
        ZipArchive archive,
        string sourceFile,
        string entryName,
        CancellationToken cancellationToken)
    {
        await UpdateFileIo.ExecuteWithSharingRetryAsync(async ct =>
        {
            // The source is opened before the entry is created, so a sharing violation on open is
            // retried without leaving an entry behind.
            await using var input = new FileStream(
                sourceFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            await using var output = entry.Open();
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }
}
