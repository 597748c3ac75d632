/*
 * Tests RealtimeItems: items acknowledged out of order still join in the order their previous ids
 * give, and SuspiciousFinal flags a final far shorter than the partial it ends.
 */
using ValriNor.Providers;

namespace ValriNor.Tests;

/// Realtime transcript items: server order, held-back shortened finals and the joined text.
public class RealtimeItemsTests
{
    [Fact]
    public void ItemsJoinInServerOrderOnceEveryFinalIsIn()
    {
        var items = new RealtimeItems(true);
        items.SentCommit(); items.SentCommit();
        // b is acknowledged first but names a as its previous item, so Partial still puts a's text
        // before b's.
        items.Acknowledge("b", previous: "a");
        items.Acknowledge("a");
        items.Delta("b", "世界");
        items.Delta("a", "你好");
        Assert.Equal("你好世界", items.Partial);
        items.BeginFinish();
        // Completing a alone makes it Stable, but Complete stays null until b's final is also in.
        Assert.Null(items.Completed("a", "你好"));
        Assert.Equal("你好", items.Stable);
        Assert.Null(items.Complete);
        Assert.Null(items.Completed("b", "世界。"));
        Assert.Equal("你好世界。", items.Complete);
    }

    [Theory]
    [InlineData("hello wor", "hello world again", true)]
    [InlineData("a b c d e f g", "a b c d e f g hijk", true)]
    [InlineData("hello world aga", "hello world again", false)]
    [InlineData("goodbye", "hello world again", false)]
    public void AFinalFarShorterThanItsPartialIsSuspicious(string final, string partial, bool suspicious) =>
        Assert.Equal(suspicious, RealtimeItems.SuspiciousFinal(final, partial));
}
