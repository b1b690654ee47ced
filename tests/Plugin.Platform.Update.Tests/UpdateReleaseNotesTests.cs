/*
 * Checks UpdateReleaseNotes: choosing note text for a culture, shortening it to a limit, and
 * accepting a notes link for the browser.
 */
using System.Globalization;
using Plugin.Platform.Update.Services;
using SDM.Core.Update;

namespace Plugin.Platform.Update.Tests;

public class UpdateReleaseNotesTests
{
    /// <summary>
    /// Builds a release whose notes map each locale to its text; a duplicate locale would make
    /// ToDictionary throw.
    /// </summary>
    private static UpdateRelease Release(params (string Locale, string Text)[] notes) =>
        new() { ReleaseNotes = notes.ToDictionary(note => note.Locale, note => note.Text) };

    [Fact]
    public void NotesFollowTheCultureThenItsLanguageThenTheFixedFallbacks()
    {
        var release = Release(("de", "Deutsch"), ("en-US", "English"), ("zh", " 中文 "), ("zh-TW", "  "));

        // The zh-TW note holds only spaces, so it is skipped in favour of the language entry zh,
        // which is returned trimmed.
        Assert.Equal("中文", UpdateReleaseNotes.ResolveText(release, new CultureInfo("zh-TW")));
        // fr-FR has neither an exact nor a language match, so a fallback applies, and en-US wins
        // over de.
        Assert.Equal("English", UpdateReleaseNotes.ResolveText(release, new CultureInfo("fr-FR")));
        // With only de present, the fallback still returns it.
        Assert.Equal("Deutsch", UpdateReleaseNotes.ResolveText(Release(("de", "Deutsch")), new CultureInfo("fr-FR")));
        // A note that is blank after trimming yields an empty string.
        Assert.Equal(string.Empty, UpdateReleaseNotes.ResolveText(Release(("de", " ")), new CultureInfo("de-DE")));
    }

    [Fact]
    public void SummaryNeverExceedsItsLimit()
    {
        // Trimming and turning CRLF into LF gives three characters, which fit the limit of 3
        // unchanged.
        Assert.Equal("a\nb", UpdateReleaseNotes.Summarize(" a\r\nb ", 3));

        var summary = UpdateReleaseNotes.Summarize(new string('x', 300));

        // The default limit is 280: 279 characters of text plus the ellipsis.
        Assert.Equal(280, summary.Length);
        Assert.EndsWith("x…", summary);
    }

    [Fact]
    public void OnlyHttpAndHttpsNotesOpenInTheBrowser()
    {
        Assert.True(UpdateReleaseNotes.TryGetBrowserUrl(new UpdateRelease { ReleaseNotesUrl = " https://example.test/notes " }, out var url));
        Assert.Equal("https://example.test/notes", url);
        Assert.True(UpdateReleaseNotes.TryGetBrowserUrl(new UpdateRelease { ReleaseNotesUrl = "http://127.0.0.1/notes" }, out _));
        // Only absolute http or https links pass, and accepted links are trimmed. File URLs,
        // relative paths and a missing link are refused.
        Assert.False(UpdateReleaseNotes.TryGetBrowserUrl(new UpdateRelease { ReleaseNotesUrl = "file:///etc/passwd" }, out _));
        Assert.False(UpdateReleaseNotes.TryGetBrowserUrl(new UpdateRelease { ReleaseNotesUrl = "notes.html" }, out _));
        Assert.False(UpdateReleaseNotes.TryGetBrowserUrl(new UpdateRelease(), out _));
    }
}
