// Stand-in for the SDM host's update contracts: the signed release, the install files, the plan and its result.
namespace SDM.Core.Update;

public sealed class UpdatePackage
{
    public string Url { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }

    /// <summary>SHA-256 of the package, in hex.</summary>
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class UpdateRelease
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }

    /// <summary>Release notes by locale, such as "zh-CN" or "en-US".</summary>
    public Dictionary<string, string> ReleaseNotes { get; set; } = [];

    public string? ReleaseNotesUrl { get; set; }
    public UpdatePackage Package { get; set; } = new();
}

public static class UpdateChannels
{
    public static bool IsSupported(string? channel) => channel is "stable" or "beta";
}

/// <summary>install.json in the install root.</summary>
public sealed class InstallDescriptor
{
    public int SchemaVersion { get; set; }
    public int LayoutVersion { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>No release below this version is accepted, so an older signed list can't be replayed.</summary>
    public string? MonotonicVersionFloor { get; set; }

    public string InstallRoot { get; set; } = string.Empty;
}

/// <summary>installed-files.json in the install root.</summary>
public sealed class InstalledFileManifest
{
    public string Product { get; set; } = string.Empty;
    public List<string> Files { get; set; } = [];
}

/// <summary>update-plan.json, which the updater process reads.</summary>
public sealed class UpdateApplicationPlan
{
    public string TransactionId { get; set; } = string.Empty;
    public int HostProcessId { get; set; }
    public string InstallRoot { get; set; } = string.Empty;
    public string PackagePath { get; set; } = string.Empty;
    public string EnvelopePath { get; set; } = string.Empty;
    public string ExpectedChannel { get; set; } = string.Empty;
    public string BackupRoot { get; set; } = string.Empty;
    public string WorkRoot { get; set; } = string.Empty;
    public string ResultPath { get; set; } = string.Empty;
    public string HealthMarkerPath { get; set; } = string.Empty;
    public string PublicKeyPath { get; set; } = string.Empty;
}

/// <summary>result.json, which the updater process writes.</summary>
public sealed class UpdateApplicationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Version { get; set; }
}
