/*
 * Picks the localized release-notes text for a culture, accepts the notes link only as an absolute
 * http or https URL, and shortens text for a dialog. Each member depends only on its arguments,
 * and ResolveText also on the current UI culture when none is given.
 */
using System.Globalization;
using SDM.Core.Update;

namespace Plugin.Platform.Update.Services;

/// <summary>多语言更新说明解析与安全截断（纯函数，便于自检）。</summary>
internal static class UpdateReleaseNotes
{
    public static string ResolveText(UpdateRelease? release, CultureInfo? culture = null)
    {
        var notes = release?.ReleaseNotes;
        if (notes is null || notes.Count == 0)
            return string.Empty;

        culture ??= CultureInfo.CurrentUICulture;
        foreach (var key in EnumerateLocaleKeys(culture))
        {
            if (notes.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        // If no locale key matches, the first non-blank value in dictionary enumeration order is
        // used.
        foreach (var value in notes.Values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    public static bool TryGetBrowserUrl(UpdateRelease? release, out string url)
    {
        // url holds the trimmed raw text even when false is returned; on success it is replaced by
        // the normalised absolute URI.
        url = release?.ReleaseNotesUrl?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(url))
            return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        url = uri.AbsoluteUri;
        return true;
    }

    /// <summary>多行段落截断（弹窗展示上限）。</summary>
    public static string Summarize(string? text, int maxChars = 280)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var trimmed = text.Replace("\r\n", "\n", StringComparison.Ordinal).Trim();
        if (trimmed.Length <= maxChars)
            return trimmed;

        // Keeps maxChars - 1 characters plus the ellipsis so the result is at most maxChars long;
        // e.g. 300 chars with the default give at most 279 chars plus "…".
        return trimmed[..(maxChars - 1)].TrimEnd() + "…";
    }

    private static IEnumerable<string> EnumerateLocaleKeys(CultureInfo culture)
    {
        // Lookup order for zh-TW: zh-TW, zh, zh-Hans, zh-CN, then the fixed fallbacks zh-Hans,
        // en-US, zh, en; repeated keys only cost an extra lookup.
        yield return culture.Name;
        if (!string.IsNullOrWhiteSpace(culture.TwoLetterISOLanguageName))
            yield return culture.TwoLetterISOLanguageName;
        if (culture.TwoLetterISOLanguageName.Equals("zh", StringComparison.OrdinalIgnoreCase))
        {
            yield return "zh-Hans";
            yield return "zh-CN";
        }
        else if (culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            yield return "en-US";
        }

        yield return "zh-Hans";
        yield return "en-US";
        yield return "zh";
        yield return "en";
    }
}
