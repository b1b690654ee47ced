/*
 * Tests the update check end to end. Each test publishes a manifest through Feed and calls
 * Service.CheckNowAsync, then inspects the returned outcome, Service.AvailableRelease, the
 * UpdateAvailable event and Feed.Requests. The cases cover a newer release announced once, an
 * equal version clearing the held release, refused manifests, a missing channel or install root,
 * and the background participant's first delay and quick stop.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using SDM.Core.Update;
using SDM.Plugin.SDK;

namespace Plugin.Platform.Update.Tests;

public sealed class UpdateCheckTests : FeedTests
{
    [Fact]
    public async Task NewerSignedReleaseIsFoundAndAnnouncedOncePerVersion()
    {
        var announced = new List<UpdateRelease>();
        // Every raised release is collected so the test can show that the second check of the same
        // version raises no further event.
        Service.UpdateAvailable += announced.Add;
        Feed.Publish("1.2.0");

        var first = await Service.CheckNowAsync();
        // The repeated check still reports the update, but Assert.Single on announced requires the
        // event to fire only once for version 1.2.0.
        var second = await Service.CheckNowAsync();

        Assert.True(first.Success);
        Assert.True(first.UpdateAvailable);
        Assert.Equal("发现新版本 1.2.0。", first.Message);
        Assert.Equal("1.2.0", first.Release!.Version);
        Assert.Equal("SDM 1.2.0 更新说明", first.Release.ReleaseNotes["zh-CN"]);
        Assert.True(second.UpdateAvailable);
        Assert.Equal("1.2.0", Service.AvailableRelease!.Version);
        Assert.Equal("1.2.0", Assert.Single(announced).Version);
    }

    [Fact]
    public async Task SameVersionAsInstalledIsUpToDateAndClearsTheRelease()
    {
        Feed.Publish("1.2.0");
        await Service.CheckNowAsync();

        // Publishing the installed version 1.0.0 after 1.2.0 must replace the release held from
        // the first check, not keep it.
        Feed.Publish("1.0.0");
        var outcome = await Service.CheckNowAsync();

        Assert.True(outcome.Success);
        Assert.False(outcome.UpdateAvailable);
        Assert.Equal("当前已是最新版本。", outcome.Message);
        Assert.Null(Service.AvailableRelease);
        // With no release held, installing is refused with the same message as when no check was
        // ever made.
        Assert.Equal("没有已验证的可用更新。", (await Service.PrepareAndLaunchAsync()).Message);
    }

    /// <summary>
    /// Each row gives a case name, an optional edit to the manifest payload, whether to tamper with
    /// the signed bytes, and the expected refusal message. Only the first row tampers; the others
    /// change one field and keep the manifest signed.
    /// </summary>
    public static TheoryData<string, Action<JObject>?, bool, string> Refusals => new()
    {
        { "changed payload byte", null, true, "更新清单签名无效。" },
        { "expired", payload => payload["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1), false, "更新清单已过期。" },
        { "other channel", payload => payload["channel"] = "beta", false, "更新清单渠道不符：beta。" },
        { "below the floor", payload => payload["latest"]!["version"] = "1.5.0", false, "更新清单版本低于安装下限，已拒绝。" },
        {
            "package on another origin",
            payload => payload["latest"]!["package"]!["url"] = "http://127.0.0.1:1/update/stable/sdm-update.zip",
            false,
            "更新包与 manifest 不同源。"
        }
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task RefusedManifestKeepsNoRelease(string name, Action<JObject>? change, bool tamper, string reason)
    {
        // The install is 1.0.0 with a floor of 1.6.0, so the published 2.0.0 passes the floor.
        // Only the "below the floor" row, which rewrites latest to 1.5.0, fails on it.
        TestHost.WriteInstall("1.0.0", versionFloor: "1.6.0");
        Feed.Publish("2.0.0", change, tamper);

        var outcome = await Service.CheckNowAsync();

        Assert.False(outcome.Success, name);
        Assert.Equal(reason, outcome.Message);
        Assert.Null(outcome.Release);
        Assert.Null(Service.AvailableRelease);
    }

    [Fact]
    public async Task UnpublishedChannelAndMissingInstallRootAreReported()
    {

        // Before anything is published, the check must report that the channel has no manifest.
        Assert.Equal("更新渠道尚未发布清单。", (await Service.CheckNowAsync()).Message);

        Environment.SetEnvironmentVariable("SDM_INSTALL_ROOT", null);
        // Clearing the recorded requests lets the later Assert.Empty show that a missing install
        // root stops the check before any feed request.
        Feed.Requests.Clear();
        var outcome = await Service.CheckNowAsync();

        Assert.False(outcome.Success);
        Assert.Equal("未设置 SDM_INSTALL_ROOT；当前不是正式安装实例。", outcome.Message);
        Assert.Empty(Feed.Requests);
    }

    [Fact]
    public async Task BackgroundCheckRunsAfterTheFirstDelayAndStopsAtOnce()
    {
        var participant = Host.Container.Resolve<ISdmRuntimeParticipant>();
        Feed.Publish("1.2.0");

        var clock = Stopwatch.StartNew();
        await participant.StartAsync(CancellationToken.None);
        // Polls every 200 ms for up to 60 seconds until the background check stores a release.
        while (Service.AvailableRelease is null && clock.Elapsed < TimeSpan.FromSeconds(60))
            await Task.Delay(200);

        // The release must not be found sooner than 30 seconds, which shows the participant delays
        // its first check. Feed.Requests then shows exactly one manifest fetch.
        Assert.InRange(clock.Elapsed, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
        Assert.Equal("1.2.0", Service.AvailableRelease?.Version);
        Assert.Equal(["/update/stable/manifest.json"], Feed.Requests);

        clock.Restart();
        await participant.StopAsync(CancellationToken.None);
        // StopAsync must finish within 2 seconds of being called.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(2));
    }
}
