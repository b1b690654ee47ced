/*
 * Checks that UpdateFileIo.ExecuteWithSharingRetryAsync retries only the locked-file IOException
 * with code 32, which succeeds on the third call. An IOException with code 112 is rethrown after
 * one attempt.
 */
using Plugin.Platform.Update.Internal;

namespace Plugin.Platform.Update.Tests;

public class UpdateFileIoTests
{
    [Fact]
    public async Task OnlySharingViolationsAreRetried()
    {
        var attempts = 0;
        await UpdateFileIo.ExecuteWithSharingRetryAsync(_ =>
        {
            // The delegate fails twice, so it only succeeds if the helper retries at least twice.
            if (++attempts < 3)
                throw new IOException("locked", 32);
            return Task.CompletedTask;
        }, CancellationToken.None);
        Assert.Equal(3, attempts);

        attempts = 0;
        await Assert.ThrowsAsync<IOException>(() => UpdateFileIo.ExecuteWithSharingRetryAsync(_ =>
        {
            attempts++;
            throw new IOException("disk full", 112);
        }, CancellationToken.None));
        Assert.Equal(1, attempts);
    }
}
