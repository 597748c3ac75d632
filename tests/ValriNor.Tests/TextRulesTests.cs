/*
 * Each test is a table of input and expected output for static rule methods, so one rule's change
 * shows up as failing cases of its own. Address and number parsing, literal finding, the rewrite
 * guards, local clean-up, section splitting and sentence layout are each checked on short sample
 * strings, with literals such as links, paths, code and quotes expected to survive every edit.
 */
using ValriNor.Core;

namespace ValriNor.Tests;

/// The rule classes the clean-up rests on: spoken e-mail addresses and numbers, literals, the
/// guards that refuse a rewrite, local clean-up, sections and layout.
public class TextRulesTests
{
    /// <summary>
    /// An address is joined only when spelled letters, "at" and a domain with "dot" are all
    /// present; "g mail" closes up to gmail, and a written address keeps its case.
    /// </summary>
    [Theory]
    [InlineData("email is A L E X at gmail dot com", "email is alex@gmail.com")]
    [InlineData("write to j dot smith at g mail dot com today", "write to j.smith@gmail.com today")]
    [InlineData("meet me at the office dot com later", "meet me at the office dot com later")]
    [InlineData("my email is a l e x at gmail", "my email is a l e x at gmail")]
    [InlineData("keep Alex.Smith@Example.com as is", "keep Alex.Smith@Example.com as is")]
    public void SpokenAddressesBecomeAddressesOnlyWhenComplete(string spoken, string expected) =>
        Assert.Equal(expected, TextLiterals.FormatSpokenAddresses(spoken));

    /// <summary>
    /// "and" inside a number adds to it, but between two complete numbers it separates two values.
    /// </summary>
    [Theory]
    [InlineData("two hundred and five people", "205")]
    [InlineData("two thousand five hundred", "2500")]
    [InlineData("one million two thousand", "1002000")]
    [InlineData("five and six", "5|6")]
    public void SpokenNumbersReadAsValues(string text, string values) =>
        Assert.Equal(values.Split('|'), SpokenNumbers.Values(text, true));

    [Fact]
    public void LiteralsAreFoundAndKeptOutOfProse()
    {
        const string text = "see https://example.com/a?b=1. or C:\\Temp\\log.txt, run `git status` and \"ship it\" to bo@x.io";
        var found = TextLiterals.Ranges(text).Select(r => text.Substring(r.Start, r.Length));
        // The link's trailing period and the path's comma are left outside the literal ranges.
        Assert.Equal(["https://example.com/a?b=1", "C:\\Temp\\log.txt", "`git status`", "\"ship it\"", "bo@x.io"], found);
        Assert.DoesNotContain("ship", TextLiterals.Prose(text));
        // Preserve applies the function only to prose, leaving every literal, the quoted phrase
        // included, untouched.
        Assert.Equal("SEE https://example.com/a?b=1. OR C:\\Temp\\log.txt, RUN `git status` AND \"ship it\" TO bo@x.io", TextLiterals.Preserve(text, s => s.ToUpperInvariant()));
        var (missing, added) = TextLiterals.Differences(text, text.Replace("status", "log"));
        // A changed literal shows up as both missing and added, old form first.
        Assert.Equal(["`git status`", "`git log`"], missing.Concat(added));
        // Chinese text gets a full-width comma and full stop in place of the ASCII ones and the
        // space after the comma.
        Assert.Equal("我觉得，好。", TextLiterals.NormalizeChinese("我觉得, 好."));
        // and/or and 1/2.5 are not taken as paths, while a relative path and a ~ path are.
        Assert.Equal(["src/Core/Text.cs", "~/notes"], TextLiterals.Ranges("and/or 1/2.5 src/Core/Text.cs ~/notes").Select(r => "and/or 1/2.5 src/Core/Text.cs ~/notes".Substring(r.Start, r.Length)));
    }

    /// <summary>
    /// A null failure means the rewrite passes: writing three as 3 keeps the number, while changing
    /// 3 to 4 fails it.
    /// </summary>
    [Theory]
    [InlineData("send it to alex@gmail.com", "Send it to Alex.", "email")]
    [InlineData("open /etc/hosts now", "Open the hosts file now.", "literal")]
    [InlineData("we need 3 boxes", "We need 4 boxes.", "numbers")]
    [InlineData("we need three boxes", "We need 3 boxes.", null)]
    [InlineData("call me", "Call me [now].", "brackets")]
    [InlineData("um we can ship it", "", "empty")]
    [InlineData("我们用 deploy 脚本", "我们用部署脚本", "mixed")]
    public void BasicGuardNamesTheFailure(string raw, string rewrite, string? failure) =>
        Assert.Equal(failure, RewriteGuard.BasicFailure(raw, rewrite));

    /// <summary>
    /// Negation, a changed amount and a rewrite that drops most of the content are refused;
    /// removing fillers alone is accepted.
    /// </summary>
    [Theory]
    [InlineData("we can ship it on friday", "We cannot ship it on Friday.", false)]
    [InlineData("the budget is 300 dollars", "The budget is $500.", false)]
    [InlineData("um so we can uh ship it on friday", "We can ship it on Friday.", true)]
    [InlineData("please review the design document and send me your comments by noon", "Send comments.", false)]
    public void MeaningGuardRefusesChangedMeaning(string raw, string rewrite, bool accepted) =>
        Assert.Equal(accepted, MeaningGuard.Evaluate(raw, rewrite).Accepted);

    /// <summary>
    /// Doubled "the" and "is" are dropped, but the repeated "very" stays, as do units like mm.
    /// </summary>
    [Theory]
    [InlineData("um so the the report is is ready", "So the report is ready")]
    [InlineData("this is very very good", "This is very very good")]
    [InlineData("uh the file is 5 mm thick", "The file is 5 mm thick")]
    [InlineData("嗯我们明天去", "我们明天去")]
    public void LocalCleanupDropsFillersAndRepeats(string raw, string expected) =>
        Assert.Equal(expected, LocalText.Clean(raw, AppCategory.Other));

    [Fact]
    public void SectionsNeverCutAnAddressAndJoinRestoresTheGap()
    {
        // The text is 81 characters with the address at 62 to 76, so a 64-character cut would land
        // inside it unless the split moves.
        var text = new string('a', 30) + " " + new string('b', 25) + " mail x.y@example.com now";
        var pieces = TextSections.Split(text, 64).ToArray();
        Assert.Equal(text, string.Concat(pieces));
        Assert.Contains(pieces, p => p.Contains("x.y@example.com", StringComparison.Ordinal));
        // Join takes the edited, trimmed pieces with the original ones and restores the original
        // whitespace between them.
        Assert.Equal(text.Replace('a', 'A'), TextSections.Join(pieces.Select(p => p.Trim().Replace('a', 'A')).ToArray(), pieces, new HashSet<int>()));
    }

    [Fact]
    public void LayoutSplitsSentencesButNotLiterals()
    {
        // The dots inside the link don't end a sentence, and the first sentence keeps its trailing
        // space.
        Assert.Equal(["Go to https://x.io/a.b now. ", "Then stop."], TextLayout.Sentences("Go to https://x.io/a.b now. Then stop."));
        // Join trims each piece and drops empty ones; a space goes between 你好 and world but not
        // after the full-width 。 or between two Han pieces.
        Assert.Equal("你好 world。Good", TranscriptText.Join([" 你好", "world。", "", "Good "]));
        Assert.Equal("你好世界", TranscriptText.Join(["你好", "世界"]));
    }
}
