/*
 * Checks how imported words merge into the dictionary and how replacement rules are parsed and
 * applied to text.
 */
using ValriNor.Core;

namespace ValriNor.Tests;

/// Dictionary import and replacement rules the clean-up applies before and after a rewrite.
public class DictionaryTests
{
    [Fact]
    public void ImportMergesTermsOnceAndSaysWhatItSkipped()
    {
        // The byte-order mark is dropped, and commas and line breaks split entries. koribi matches
        // the existing Koribi and valrinor matches the just-added ValriNor, giving 2 duplicates.
        // <b> and the 101-character entry give 2 rejections, and the # line is skipped.
        var result = DictionaryImport.Merge(["Koribi"], "\uFEFFkoribi, ValriNor\r\n# comment\r\nvalrinor,<b>, " + new string('x', 101) + "\rVelmora");
        Assert.Equal(["ValriNor", "Velmora"], result.Added);
        Assert.Equal((2, 2), (result.Duplicates, result.Rejected));
        Assert.Equal("Added 2 terms from words.txt. 2 were already in your dictionary. 2 entries were skipped (over 100 characters or containing < or >).", DictionaryImport.Summary(result, "words.txt"));
    }

    [Fact]
    public void ReplacementsParseEachSeparatorAndKeepTheFirst()
    {
        // The SLACK OPS rule repeats an earlier key in different case and is dropped, as are the
        // <x> target and the line with no source.
        var parsed = TextReplacements.Parse("# names\nslack ops => SlackOps\na -> b\nc → d\ne = f\nSLACK OPS => other\nbad => <x>\n=> empty");
        Assert.Equal([new("slack ops", "SlackOps"), new("a", "b"), new("c", "d"), new("e", "f")], parsed);
    }

    [Theory]
    [InlineData("ask slack-ops team about the party", "ask SlackOps team about the party")]
    [InlineData("mail art@example.com about art", "mail art@example.com about Art Dept")]
    [InlineData("Art Dept and art", "Art Dept and Art Dept")]
    public void ReplacementsRespectWordsAddressesAndTheirOwnOutput(string text, string expected) =>
        Assert.Equal(expected, TextReplacements.Apply(text, [new("slack ops", "SlackOps"), new("art", "Art Dept")]));
}
