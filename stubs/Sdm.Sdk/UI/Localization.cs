// Stand-in for the SDM host's localization: texts from the string resources a plug-in registers.
using System.Collections.Concurrent;
using System.Reflection;
using System.Resources;

namespace SDM.UI.Foundation.Localization;

public interface ILocalizationService
{
    void RegisterResourceProviders(string prefix, Assembly assembly);
}

/// <summary>Keys under a prefix are looked up in the assembly's Resources.Strings resources.</summary>
public sealed class LocalizationService : ILocalizationService
{
    public void RegisterResourceProviders(string prefix, Assembly assembly) =>
        Loc.Providers[prefix + "."] = new ResourceManager($"{assembly.GetName().Name}.Resources.Strings", assembly);
}

public static class Loc
{
    internal static readonly ConcurrentDictionary<string, ResourceManager> Providers = new();

    /// <summary>The text for the key, or the fallback when no registered resource holds it.</summary>
    public static string T(string key, string fallback)
    {
        foreach (var (prefix, resources) in Providers)
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal))
                continue;
            try
            {
                return resources.GetString(key) ?? fallback;
            }
            catch (MissingManifestResourceException)
            {
                return fallback;
            }
        }

        return fallback;
    }
}
