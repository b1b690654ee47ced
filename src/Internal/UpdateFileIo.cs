/*
 * Wraps file copy, move and other async file actions in a retry loop that repeats only on
 * IOExceptions carrying the Win32 sharing-violation code, and decides which backup paths are
 * skipped as volatile. The backup service calls the retry wrapper once per zip entry and the skip
 * rule once per enumerated file, and labels its failures with the stage formatter.
 */
using System.Runtime.CompilerServices;
namespace Plugin.Platform.Update.Internal;

/// <summary>更新链路文件 IO 辅助（共享冲突重试 + 备份跳过规则）。</summary>
internal static class UpdateFileIo
{
    /// <summary>Win32：ERROR_SHARING_VIOLATION</summary>
    private const int ErrorSharingViolation = 32;

    /// <summary>
    /// Total tries, including the first; with the delay table below, the waits between tries are
    /// 50, 100 and 200 ms, about 350 ms in all before the last failure is rethrown.
    /// </summary>
    public const int SharingRetryAttempts = 4;

    private static readonly int[] RetryDelayMs = [50, 100, 200];

    public static bool IsSharingViolation(Exception ex)
    {
        // Walks the InnerException chain, so a sharing violation wrapped inside another exception
        // is still recognised.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is IOException io)
            {
                // The low 16 bits of a Win32-derived HResult hold the Win32 error code, e.g.
                // 0x80070020 masked gives 32.
                var errorCode = io.HResult & 0xFFFF;
                if (errorCode == ErrorSharingViolation)
                    return true;
            }
        }

        return false;
    }

    /// <summary>备份中跳过的易变文件（相对 zip 内 entry 根目录）。</summary>
    public static bool IsNonCriticalBackupRelativePath(string entryRoot, string relativePath)
    {
        // Backslashes become slashes and leading slashes are dropped, so callers may pass OS-style
        // relative paths.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var fileName = Path.GetFileName(normalized);

        if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".download", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            return true;

        // Inside the Data root, "uplink" itself and everything under "uplink/" are skipped, but a
        // sibling such as "uplinker/x" is kept, because the prefix check includes the slash.
        return string.Equals(entryRoot, "Data", StringComparison.OrdinalIgnoreCase)
               && (normalized.Equals("uplink", StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith("uplink/", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>执行文件操作，短暂共享冲突时退避重试。</summary>
    public static async Task ExecuteWithSharingRetryAsync(
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken)
    {
        IOException? lastSharing = null;
        for (var attempt = 0; attempt < SharingRetryAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await action(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                lastSharing = ex;
                // No delay follows the last attempt; the loop exits and the captured sharing
                // exception is rethrown.
                if (attempt >= SharingRetryAttempts - 1)
                    break;

                // Math.Min clamps the index, so any attempt beyond the table reuses the longest
                // delay.
                var delayMs = RetryDelayMs[Math.Min(attempt, RetryDelayMs.Length - 1)];
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
            }
        }

        throw lastSharing ?? new IOException("文件共享冲突重试失败。");
    }

    public static async Task CopyFileWithSharingRetryAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        await ExecuteWithSharingRetryAsync(
                _ =>
                {
                    File.Copy(source, destination, overwrite: true);
                    return Task.CompletedTask;
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task MoveFileWithSharingRetryAsync(
        string source,
        string destination,
        CancellationToken cancellationToken)
    {
        await ExecuteWithSharingRetryAsync(
                _ =>
                {
                    File.Move(source, destination, overwrite: true);
                    return Task.CompletedTask;
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    public static string FormatStageFailure(string stage, string detail) =>
        $"准备更新失败[{stage}]：{detail}";

    public static string FormatStageFailure(string stage, string path, Exception ex) =>
        FormatStageFailure(stage, $"{path} — {ex.Message}");
}
