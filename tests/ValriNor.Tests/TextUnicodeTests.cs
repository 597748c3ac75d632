/*
 * Checks Han detection, which excludes kana and includes 〇, and full-width to half-width mapping,
 * ideographic space included.
 */
using System.Text;
using ValriNor.Core;

namespace ValriNor.Tests;

public class TextUnicodeTests
{
    [Fact]
    public void HanAndHalfWidthFollowTheUnicodeRanges()
    {
        Assert.True(TextUnicode.HasHan("hello 世界"));
        Assert.False(TextUnicode.HasHan("こんにちは"));
        Assert.True(TextUnicode.IsHan(new Rune('〇')));
        Assert.Equal("ABC 1!", TextUnicode.HalfWidth("ＡＢＣ\u3000１！"));
    }
}
