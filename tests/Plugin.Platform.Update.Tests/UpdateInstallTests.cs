/*
 * Tests Service.PrepareAndLaunchAsync after a successful check, with a fake updater script placed
 * under the install root. The tests assert the work folder, plan file and data backup that the
 * install writes, and the refusal when no release is held or the safety gate is closed. They also
 * check the stage names reported for download, copy and launch failures. The critical-operation
 * lease must be held after a successful launch until Service is disposed, released on cancel, and
 * never left taken after a failure.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using SDM.Core.Update;
using SDM.Flow.Abstractions;

namespace Plugin.Platform.Update.Tests;

/// <summary>With an updater that writes its arguments to args.txt in its working folder.</summary>
public sealed class UpdateInstallTests : FeedTests
{
    private readonly string _envelope;

    public UpdateInstallTests()
    {
        var updater = Path.Combine(TestHost.InstallRoot, "Updater", "SDM.Updater.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(updater)!);
        // The script writes to args.tmp and then renames it to args.txt, so a reader that finds
        // args.txt sees the complete argument list. It needs a shell and the Unix file mode set
        // below.
        File.WriteAllText(updater, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        File.SetUnixFileMode(updater, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The published manifest text is kept so it can be compared byte for byte with the
        // envelope copied for the plan.
        _envelope = Feed.Publish("1.2.0");
    }

    [Fact]
    public async Task InstallBacksUpWritesThePlanStartsTheUpdaterAndHoldsTheLease()
    {
        var paths = Host.Paths;
        WriteFile(paths.GetCfgRootPath(), "draft.tmp");
        WriteFile(paths.GetDataPath(), "recipes.db");
        WriteFile(paths.GetDataPath(), "part.download");
        WriteFile(paths.GetDataPath(), "old.bak");
        WriteFile(paths.GetDataPath(), "uplink", "queue.json");
        WriteFile(paths.GetApplicationStatePath("License"), "license.dat");
        // Files named .tmp, .download and .bak, and a file under Data/uplink, are written next to
        // real data so the backup entry list below can show that they are left out.
        await Service.CheckNowAsync();

        var outcome = await Service.PrepareAndLaunchAsync();

        Assert.True(outcome.Success, outcome.Message);
        // Exactly one work folder must exist under the Updates state path, and its name is reused
        // for the backup folder.
        var workRoot = Assert.Single(Directory.GetDirectories(paths.GetStatePath("Updates")));
        var planPath = Path.Combine(workRoot, "update-plan.json");
        // The updater must be started with only --plan and the plan path, and its working folder
        // must be the helper folder under the work root.
        Assert.Equal(["--plan", planPath], await ReadUpdaterArgumentsAsync(Path.Combine(workRoot, "helper", "args.txt")));
        var plan = JsonConvert.DeserializeObject<UpdateApplicationPlan>(File.ReadAllText(planPath))!;
        Assert.Equal(TestHost.InstallRoot, plan.InstallRoot);
        Assert.Equal(Feed.Package, File.ReadAllBytes(plan.PackagePath));
        Assert.Equal(Encoding.UTF8.GetBytes(_envelope), File.ReadAllBytes(plan.EnvelopePath));
        Assert.Equal(paths.GetBackupPath("Updates", Path.GetFileName(workRoot)), plan.BackupRoot);
        Assert.Equal(Path.Combine(workRoot, "result.json"), plan.ResultPath);
        Assert.Equal(Path.Combine(workRoot, "health.ok"), plan.HealthMarkerPath);
        Assert.Equal(
            File.ReadAllText(Path.Combine(TestHost.InstallRoot, "Resources", "UpdatePublicKey.pem")),
            File.ReadAllText(plan.PublicKeyPath));
        Assert.Equal("stable", plan.ExpectedChannel);

        // The expected entries include Config/App.json, which this test does not write, and omit
        // draft.tmp, part.download, old.bak and uplink/queue.json.
        using (var backup = ZipFile.OpenRead(Path.Combine(plan.BackupRoot, "pre-update-data.zip")))
        {
            Assert.Equal(
                ["Config/App.json", "Data/recipes.db", "State/License/license.dat"],
                backup.Entries.Select(entry => entry.FullName).Order());
        }

        // No critical operation may begin while the update holds the lease; disposing Service
        // releases it.
        Assert.Throws<InvalidOperationException>(() => Host.CriticalOperations.BeginOperation("SaveRecipe"));
        Service.Dispose();
        Host.CriticalOperations.BeginOperation("SaveRecipe").Dispose();
    }

    [Fact]
    public async Task InstallIsRefusedWithoutAVerifiedReleaseOrWhileTheGateIsClosed()
    {
        Assert.Equal("没有已验证的可用更新。", (await Service.PrepareAndLaunchAsync()).Message);

        await Service.CheckNowAsync();
        // Both blockers are set at once, so the message must list the running flow and the open
        // SaveRecipe operation, joined by a full-width semicolon.
        Host.Flow.State = FlowEngineState.Running;
        using var save = Host.CriticalOperations.BeginOperation("SaveRecipe");
        var outcome = await Service.PrepareAndLaunchAsync();

        Assert.False(outcome.Success);
        Assert.Equal("Flow 状态为 Running（流程运行中不可更新）；关键操作进行中：SaveRecipe", outcome.Message);
        // The refused install must not have downloaded the package.
        Assert.DoesNotContain("/update/stable/sdm-update.zip", Feed.Requests);
    }

    [Fact]
    public async Task FailedPreparationTakesOrReleasesNoLease()
    {
        await Service.CheckNowAsync();
        // The changed last letter breaks the size or hash check, so preparation fails at the
        // Download stage.
        Feed.Files["/update/stable/sdm-update.zip"] = Encoding.UTF8.GetBytes("SDM update packagE");

        var download = await Service.PrepareAndLaunchAsync();

        Assert.Equal("准备更新失败[Download]：下载包大小或 SHA256 不匹配。", download.Message);
        // Beginning an operation after each failure proves that the failed attempt left no lease
        // behind.
        Host.CriticalOperations.BeginOperation("SaveRecipe").Dispose();

        Feed.Files["/update/stable/sdm-update.zip"] = Feed.Package;
        File.Delete(Path.Combine(TestHost.InstallRoot, "Updater", "SDM.Updater.exe"));
        // The Updater folder still exists but its executable is gone, so copying passes and the
        // failure is reported at Launch.
        var launch = await Service.PrepareAndLaunchAsync();

        Assert.StartsWith("准备更新失败[Launch]：", launch.Message);
        Host.CriticalOperations.BeginOperation("SaveRecipe").Dispose();

        Directory.Delete(Path.Combine(TestHost.InstallRoot, "Updater"), recursive: true);
        // With the whole folder removed, the failure moves earlier, to CopyUpdater.
        var copy = await Service.PrepareAndLaunchAsync();

        Assert.Equal("准备更新失败[CopyUpdater]：安装实例缺少 Updater 目录。", copy.Message);
        Host.CriticalOperations.BeginOperation("SaveRecipe").Dispose();
    }

    [Fact]
    public async Task CancellingAfterTheLeaseIsTakenReleasesIt()
    {
        var pipe = Path.Combine(Host.Paths.GetDataPath(), "recipes.db");
        Directory.CreateDirectory(Host.Paths.GetDataPath());
        // mkfifo replaces recipes.db with a named pipe, so the backup's read blocks until the test
        // opens the other end. The test cancels only after that has happened.
        Process.Start("mkfifo", pipe).WaitForExit();
        await Service.CheckNowAsync();
        using var cancel = new CancellationTokenSource();

        var install = Service.PrepareAndLaunchAsync(cancel.Token);
        // Opening the pipe to write waits until the backup, after the lease, opens it to read.
        await using (await Task.Run(() => new FileStream(pipe, FileMode.Open, FileAccess.Write)).WaitAsync(TimeSpan.FromSeconds(30)))
            cancel.Cancel();

        // The cancelled install must surface an OperationCanceledException, and the lease must be
        // free again afterwards.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        Host.CriticalOperations.BeginOperation("SaveRecipe").Dispose();
    }

    /// <summary>
    /// Writes a file whose content is its own path, creating any missing folders.
    /// </summary>
    private static void WriteFile(params string[] path)
    {
        var file = Path.Combine(path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, file);
    }

    private static async Task<string[]> ReadUpdaterArgumentsAsync(string path)
    {
        // Waits up to about 10 seconds (100 polls of 100 ms) for the updater to write its
        // arguments. File.ReadAllLines then throws if the file never appears.
        for (var wait = 0; wait < 100 && !File.Exists(path); wait++)
            await Task.Delay(100);
        return File.ReadAllLines(path);
    }
}
