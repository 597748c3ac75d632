using ValriNor.Core;

namespace ValriNor.Tests;

/// The Core rule the Dictionary page rests on: what it may save.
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
}
