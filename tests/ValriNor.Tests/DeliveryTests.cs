/*
 * Checks the rules that decide where finished text may go and how it is shaped: TextDelivery
 * refusals and app categories, CaretText spacing, which clipboard writes count as the program's
 * own, how AudioCapture reuses an input left open, the English-only check, and how often
 * WindowsNetworkPath reports. ClipboardChanges is called statically, so its history carries over
 * between tests in the same run.
 */
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Tests;

public class DeliveryTests
{
    /// <summary>
    /// The field as captured. Every case below derives the current field from it by changing one
    /// group of properties, and passes 5 or another number as the current version.
    /// </summary>
    static readonly FocusTarget Field = new(42, 7, "1.2.3", "slack", AppCategory.Chat, false, true, 5, "", SelectionSignature: "ab");

    [Theory]
    [InlineData("same", 5, null)]
    [InlineData("same", -1, DeliveryRefusal.CopyOnly)]                  // the caller aborted
    [InlineData("same", 6, DeliveryRefusal.CopyOnly)]                   // a key or click since capture
    [InlineData("other app", 6, DeliveryRefusal.OtherApplication)]
    [InlineData("no window", 5, DeliveryRefusal.FocusNotReady)]
    [InlineData("unread", 5, DeliveryRefusal.FocusNotReady)]
    [InlineData("other field", 5, DeliveryRefusal.CopyOnly)]
    [InlineData("caret moved", 5, DeliveryRefusal.CopyOnly)]
    [InlineData("password", 5, DeliveryRefusal.CopyOnly)]
    [InlineData("label", 5, DeliveryRefusal.CopyOnly)]
    public void TextGoesOnlyIntoTheFieldThatAwaitsIt(string change, int version, DeliveryRefusal? refusal)
    {
        // The other-app case also moves the version to 6, yet it is refused as OtherApplication
        // and not CopyOnly, so a change of application is reported ahead of a version change.
        var now = change switch
        {
            "other app" => Field with { Window = 43, ProcessId = 8, Identity = "9" },
            "no window" => Field with { Window = 0 },
            "unread" => Field with { Identity = "", Error = "The field in focus couldn’t be read." },
            "other field" => Field with { Identity = "1.2.4" },
            "caret moved" => Field with { SelectionSignature = "cd" },
            "password" => Field with { Secure = true },
            "label" => Field with { Editable = false },
            _ => Field
        };
        var result = TextDelivery.Refuse(Field, now, version);
        Assert.Equal(refusal, result?.Refusal);
        // Two blank identities never match, so a field whose identity couldn't be read can't pass
        // as the captured one.
        Assert.False(TextDelivery.SameIdentity(Field with { Identity = "" }, Field with { Identity = "" }));
    }

    [Fact]
    public void AChromiumEditorThatHidesItsCaretIsSentToTypingHelp()
    {
        // Without a selection signature, a code editor with the Chromium flag set is refused with
        // a pointer to Typing help; with matching signatures on both sides it is accepted.
        var editor = Field with { App = "Code", Category = AppCategory.Code, Chromium = true, SelectionSignature = null };
        Assert.Equal("This editor has not exposed its text and caret. Open Typing help for editor setup, or copy your text.",
            TextDelivery.Refuse(editor, editor, 5)?.Message);
        Assert.Null(TextDelivery.Refuse(editor with { SelectionSignature = "ab" }, editor with { SelectionSignature = "ab" }, 5));
    }

    [Theory]
    [InlineData("WindowsTerminal", AppCategory.Terminal, true)]
    [InlineData("pwsh", AppCategory.Terminal, true)]
    [InlineData("WINWORD", AppCategory.Documents, false)]
    [InlineData("Code", AppCategory.Code, false)]
    [InlineData("OUTLOOK", AppCategory.Email, false)]
    [InlineData("ms-teams", AppCategory.Chat, false)]
    [InlineData("ChatGPT", AppCategory.AiAssistant, false)]
    [InlineData("chrome", AppCategory.Other, false)]
    public void EachKindOfAppHasItsCategoryAndPasteKeys(string app, AppCategory category, bool shiftPaste)
    {
        Assert.Equal(category, TextDelivery.Category(app));
        // Of these apps, only the terminal category takes the shifted paste keys.
        Assert.Equal(shiftPaste, TextDelivery.ShiftPaste(category));
    }

    /// <summary>
    /// After "and," the capital of "The end" is lowered unless the Chromium flag is set. Before a
    /// following word a space is appended, but not when three characters are selected. The last
    /// flag decides whether a space goes before 世界.
    /// </summary>
    [Theory]
    [InlineData("world", "Hello", null, 0, false, true, " world")]
    [InlineData("The end", "and,", null, 0, false, true, " the end")]
    [InlineData("The end", "and,", null, 0, true, true, " The end")]    // Chromium keeps the capital
    [InlineData("next", "", "word", 0, false, true, "next ")]
    [InlineData("next", "", "word", 3, false, true, "next")]            // replaces a selection
    [InlineData("世界", "hello", null, 0, false, true, " 世界")]
    [InlineData("世界", "hello", null, 0, false, false, "世界")]
    public void SpacingFitsTheTextToTheCaret(string text, string preceding, string? following, int selected, bool chromium, bool cjk, string expected) =>
        Assert.Equal(expected, CaretText.Spacing(text, preceding, following, selected, chromium, cjk));

    [Fact]
    public void OnlyTheLastEightOwnClipboardWritesCountAsOwn()
    {
        // Nine writes are recorded, so the first falls out and 900_002 to 900_009, the last eight,
        // remain own.
        for (uint sequence = 900_001; sequence <= 900_009; sequence++) ClipboardChanges.Own(sequence);
        Assert.False(ClipboardChanges.IsOwn(900_001));
        Assert.True(ClipboardChanges.IsOwn(900_002) && ClipboardChanges.IsOwn(900_009));
    }

    [Fact]
    public async Task StartReusesAParkedRunOfTheSameDeviceAndRate()
    {
        var opened = new List<(string Id, int Rate, FakeInput Input)>();
        var capture = new AudioCapture((id, rate) => { var input = new FakeInput(); opened.Add((id, rate, input)); return input; },
            (_, token) => Task.Delay(Timeout.Infinite, token));
        var heard = new List<int>();
        Exception? failure = null;
        capture.Chunk += pcm => heard.Add(pcm.Length);
        capture.Failed += e => failure = e;
        capture.Start("mic", 24000);
        opened[0].Input.Send(new byte[4]);
        await capture.StopAsync(keepWarm: true);
        // StopAsync with keepWarm leaves the input open but drops its chunks; starting again on
        // the same device and rate reuses it, so only one input is ever opened here.
        opened[0].Input.Send(new byte[6]); // parked: not forwarded
        capture.Start("mic", 24000);
        opened[0].Input.Send(new byte[8]);
        Assert.Equal([4, 8], heard);
        Assert.Single(opened);

        await capture.StopAsync(keepWarm: true);
        // A different rate opens a second input and disposes the parked one.
        capture.Start("mic", 16000);
        Assert.Equal(("mic", 16000, true, true), (opened[1].Id, opened[1].Rate, opened[1].Input.Started, opened[0].Input.Disposed));
        // This three-byte chunk surfaces through Failed as an InvalidDataException.
        opened[1].Input.Send(new byte[3]);
        Assert.IsType<InvalidDataException>(failure);
        await capture.DisposeAsync();
        Assert.Throws<ObjectDisposedException>(() => capture.Start("mic", 16000));
    }

    [Theory]
    [InlineData("please send the file to me", "en", true)]
    [InlineData("bonjour je suis là merci", "en", false)]
    [InlineData("你好 world", "en", false)]
    [InlineData("hola amigo", "es", false)]
    public void EnglishVerifierTakesOnlyEnglishText(string text, string language, bool allowed) =>
        Assert.Equal(allowed, LanguageDetection.CanUseEnglishVerifier(text, [language]));

    [Fact]
    public void NetworkPathReportsOncePerStart()
    {
        var reports = new List<bool>();
        using var path = new WindowsNetworkPath(reports.Add);
        path.Start();
        path.Start();
        path.Dispose();
        path.Start();
        Assert.Equal(2, reports.Count);
    }

    /// <summary>
    /// Test input: Send raises Chunk as a device would, and the flags record whether Start and
    /// DisposeAsync ran; IsCurrent turns false once disposed.
    /// </summary>
    sealed class FakeInput : IAudioInput
    {
        public event Action<byte[]>? Chunk;
        public event Action? ConfigurationChanged { add { } remove { } }
        public bool Started, Disposed;
        public bool IsCurrent => !Disposed;
        public void Start() => Started = true;
        public Task StopAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() { Disposed = true; return default; }
        public void Send(byte[] pcm) => Chunk?.Invoke(pcm);
    }
}
