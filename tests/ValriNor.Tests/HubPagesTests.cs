using ValriNor.Core;

namespace ValriNor.Tests;

/// The Core rules the hub pages rest on: what the Dictionary page may save, and which History
/// entries show the rewrite they went through.
public class HubPagesTests
{
    // The Dictionary page saves through controller.UpdateSettings, which validates a snapshot of the
    // settings with the new lists; a refusal is the message the page shows.
    [Theory]
    [InlineData(new[] { "Koribi", "ValriNor" }, "slack ops", "SlackOps", null)]
    [InlineData(new[] { "a<b" }, "slack ops", "SlackOps", "Dictionary terms must be short single-line text.")]
    [InlineData(new[] { "Koribi" }, "  ", "SlackOps", "Replacement phrases cannot be empty.")]
    public void DictionarySaveIsValidatedWithTheSettings(string[] words, string from, string to, string? refusal)
    {
        var settings = new Settings();
        settings.Dictionary = [.. words];
        settings.Replacements = [new Replacement(from, to)];
        var error = Record.Exception(settings.Validate);
        Assert.Equal(refusal, error?.Message);
        if (error is not null) Assert.IsType<InvalidDataException>(error);
    }

    [Theory]
    [InlineData("Full", true)]
    [InlineData("Local", true)]
    [InlineData("None", false)]
    [InlineData("Translate → Deutsch", false)]
    [InlineData("7", false)]
    public void OnlyRewriteModesCountAsRewritten(string mode, bool rewritten)
    {
        var entry = new HistoryEntry("id", DateTimeOffset.Now, "raw words", "Text.", mode, "OpenAILive", "Notepad", 2, 300);
        Assert.Equal(rewritten, entry.Rewritten);
        // Derived from Mode, it stays out of the saved history file.
        Assert.DoesNotContain("Rewritten", System.Text.Json.JsonSerializer.Serialize(entry));
    }
}
