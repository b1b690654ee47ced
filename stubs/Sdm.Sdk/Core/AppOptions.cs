// Stand-in for the SDM host's App.json settings: the ones the update module reads.
namespace SDM.Core.Cfg.Options;

public sealed class AppOptions
{
    public bool CheckUpdatesOnStartup { get; set; } = true;

    /// <summary>Null falls back to SDM_UPDATE_BASE_URL, then the built-in address; blank disables updates.</summary>
    public string? UpdateBaseUrl { get; set; }

    public string UpdateChannel { get; set; } = "stable";

    public int UpdateCheckIntervalMinutes { get; set; } = 360;
}
