using System.Net;
using System.Text;
using System.Text.Json;
using ValriNor.Core;
using ValriNor.Providers;

namespace ValriNor.Tests;

/// Runs TextPipeline.ProcessAsync the way DictationController does, against a chat server on
/// 127.0.0.1 that answers each kind of request (rewrite, verification, repair, translation).
public sealed class TextPipelineTests : IDisposable
{
    /// <summary>
    /// Classifies a captured request by its text: a user message starting with '{' is a
    /// verification, one containing &lt;rewrite&gt; a repair, and a system prompt asking for
    /// &lt;output&gt; tags a full rewrite.
    /// </summary>
    sealed record Request(string System, string User)
    {
        public bool Verify => User.StartsWith('{');
        public bool Repair => User.Contains("<rewrite>", StringComparison.Ordinal);
        public bool Full => System.Contains("inside <output></output>", StringComparison.Ordinal);
    }

    readonly HttpListener listener = new();
    /// <summary>
    /// A fresh temporary folder backs the key store; Dispose deletes it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("valrinor-pipeline").FullName;
    readonly List<Request> requests = [];
    /// <summary>
    /// Each test replaces this before processing; until then every request gets an empty reply.
    /// </summary>
    Func<Request, string> answer = _ => "";
    readonly Settings cfg;
    readonly TextPipeline pipeline;

    public TextPipelineTests()
    {
        var url = Loopback.Listen(listener);
        // The serving loop runs in the background and returns once the listener is stopped or
        // closed, since GetContextAsync then throws.
        _ = Task.Run(ServeAsync);
        var keys = new KeyStore(new Storage(root));
        keys.Set("openai", "sk-loopback");
        // Only English is set as spoken, and the base URL sends every OpenAI call to the local
        // listener.
        cfg = new Settings { OpenAIBaseUrl = url, UsePersonalKeys = true, Languages = ["en"] };
        pipeline = new TextPipeline(new ChatClient(keys, null), keys, null);
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            // Only the first two messages are read, index 0 as the system prompt and 1 as the user
            // message.
            using var body = JsonDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            var messages = body.RootElement.GetProperty("messages");
            var request = new Request(messages[0].GetProperty("content").GetString()!, messages[1].GetProperty("content").GetString()!);
            // Locked because requests are appended from the serving task, not the test's thread.
            lock (requests) requests.Add(request);
            // Replies in the chat completions shape: one choice with finish_reason stop and the
            // answer as the message content.
            var reply = JsonSerializer.SerializeToUtf8Bytes(new { choices = new[] { new { finish_reason = "stop", message = new { content = answer(request) } } } });
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Each call gets its own 30-second cancellation, so a stuck model call fails the test instead
    /// of blocking it.
    /// </summary>
    Task<RewriteResult> Process(string raw, bool translation = false) =>
        pipeline.ProcessAsync(raw, cfg, AppCategory.Other, translation, _ => { }, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token, true, null, true);

    /// <summary>
    /// A verifier verdict that accepts the rewrite and offers no correction.
    /// </summary>
    const string Verified = """{"verified":true,"corrected":null}""";

    [Fact]
    public async Task CleanupWithoutModel()
    {
        cfg.Mode = RewriteMode.None;
        var none = await Process("um send it");
        // Mode None returns the raw transcript unchanged and makes no model call.
        Assert.Equal(("um send it", "Original transcription", false), (none.Text, none.Note, none.UsedModel));
        cfg.Mode = RewriteMode.Light;
        var light = await Process("um send it");
        Assert.Equal(("Send it", false), (light.Text, light.UsedModel));
        cfg.Mode = RewriteMode.Local;
        var local = await Process("um so send it to a l e x at gmail dot com uh before the the meeting");
        Assert.Equal("So send it to alex@gmail.com before the meeting", local.Text);
        Assert.Empty(requests);
    }

    [Theory]
    // A verdict may follow the model's reasoning block.
    [InlineData(Verified)]
    [InlineData("<think>The meaning is kept.</think>" + Verified)]
    public async Task FullRewriteIsVerified(string verdict)
    {
        cfg.Mode = RewriteMode.Full;
        // Turned off so the verifier runs even when the rewrite stays close to the transcript.
        cfg.SkipVerifierWhenVerbatim = false;
        answer = r => r.Verify ? verdict : "<output>I think we should ship it on Thursday, because the demo is on Friday.</output>";
        var result = await Process("um so I think we should uh ship it on on thursday because the demo is on friday");
        Assert.Equal("I think we should ship it on Thursday, because the demo is on Friday.", result.Text);
        Assert.Equal(("Full rewrite, meaning checked", true, false), (result.Note, result.UsedModel, result.RequiresRecovery));
        // The full-rewrite request carries the raw transcript, fillers included, inside
        // <transcript> tags.
        Assert.Contains(requests, r => r.Full && r.User.Contains("<transcript>um so I think", StringComparison.Ordinal));
        Assert.Contains(requests, r => r.Verify && r.System.StartsWith("Mode: verify-full", StringComparison.Ordinal));
    }

    [Fact]
    public async Task NearVerbatimLightCleanupSkipsTheVerifier()
    {
        cfg.Mode = RewriteMode.Light;
        // This verifier would refuse, so the accepted text shows it was never asked: a light
        // rewrite this close to the transcript skips it.
        answer = r => r.Verify ? """{"verified":false,"corrected":null}""" : "So the report is ready for review now.";
        var result = await Process("um so the the report is ready for review now");
        Assert.Equal(("So the report is ready for review now.", "Light cleanup, wording checked"), (result.Text, result.Note));
        Assert.DoesNotContain(requests, r => r.Verify);
    }

    [Fact]
    public async Task DroppedAddressIsRepaired()
    {
        cfg.Mode = RewriteMode.Full;
        // Only the repair request gets the address back; the first rewrite drops it, so the final
        // text proves a repair was sent and used.
        answer = r => r.Verify ? Verified
            : r.Repair ? "Please write to alex@gmail.com about the budget review tomorrow."
            : "Please write to Alex about the budget review tomorrow.";
        var result = await Process("um please write to a l e x at gmail dot com about the budget review tomorrow");
        Assert.Equal("Please write to alex@gmail.com about the budget review tomorrow.", result.Text);
        // The repair prompt names the exact address the rewrite must copy.
        Assert.Contains(requests, r => r.Repair && r.User.Contains("email: \"alex@gmail.com\" must be copied exactly", StringComparison.Ordinal));
    }

    [Theory]
    // The rewrite keeps dropping the address, the model's words turn the meaning round, or the
    // verifier refuses: the clean-up falls back to the local one.
    [InlineData("<output>Please write to Alex about the budget review tomorrow.</output>", Verified)]
    [InlineData("<output>Please do not write to alex@gmail.com about the budget review tomorrow.</output>", Verified)]
    [InlineData("<output>Please write to alex@gmail.com about the budget meeting on Monday.</output>", """{"verified":false,"corrected":null}""")]
    public async Task UnsafeRewriteFallsBack(string rewrite, string verdict)
    {
        cfg.Mode = RewriteMode.Full;
        cfg.SkipVerifierWhenVerbatim = false;
        answer = r => r.Verify ? verdict : rewrite;
        var result = await Process("um please write to a l e x at gmail dot com about the budget review tomorrow");
        // The fallback is the local clean-up: fillers gone, address joined, and no final period
        // added.
        Assert.Equal("Please write to alex@gmail.com about the budget review tomorrow", result.Text);
        Assert.Equal("A rewrite could not be verified; checked Light or local cleanup was kept.", result.Note);
        Assert.False(result.RequiresRecovery);
    }

    [Fact]
    public async Task TranslationReturnsModelText()
    {
        cfg.TranslationLanguage = "fr";
        // Only a system prompt asking for French gets the translation; any other request gets an
        // empty reply.
        answer = r => r.System.Contains("into French (Français)", StringComparison.Ordinal) ? "Envoie le rapport à alex@gmail.com demain." : "";
        var result = await Process("send the report to a l e x at gmail dot com tomorrow", translation: true);
        Assert.Equal(("Envoie le rapport à alex@gmail.com demain.", "Translated to Français", true), (result.Text, result.Note, result.UsedModel));
        // Exactly one request is sent, and its transcript already has the address joined before
        // translation.
        Assert.Contains("<transcript>send the report to alex@gmail.com tomorrow</transcript>", requests.Single().User, StringComparison.Ordinal);
    }

    [Fact]
    public async Task FailedProviderAsksForRecovery()
    {
        cfg.Mode = RewriteMode.Light;
        // Both short-text skips are off so this short sentence still goes to the provider.
        cfg.SkipCleanShortText = cfg.SkipVeryShortText = false;
        // Stopping the listener makes every model call fail.
        listener.Stop();
        var result = await Process("um so the the report is ready for review now");
        Assert.True(result.RequiresRecovery);
        // The recovered text keeps the transcript's words; only case and a trailing period may
        // differ.
        Assert.Equal("um so the the report is ready for review now", result.Text.ToLowerInvariant().TrimEnd('.'));
    }

    [Theory]
    // Jev decides only with every question answered inside the margins; one clear change refuses.
    [InlineData(0.9, 0.1, 7, true)]
    [InlineData(0.9, 0.4, 7, null)]
    [InlineData(0.9, 0.1, 6, null)]
    [InlineData(0.9, 0.8, 2, false)]
    [InlineData(0.2, 0.0, 1, false)]
    public void JevDecidesOnlyOnAClearAnswer(double same, double change, int answered, bool? decision)
    {
        string[] ids = ["same_meaning", "changed_fact", "changed_intent", "changed_polarity", "added_content", "dropped_content", "translated"];
        // Answered takes a prefix of the ids, so 6 leaves translated unanswered; same_meaning gets
        // the first value and every other question the second, e.g. 0.9 and 0.4 answer all seven
        // but 0.4 is not clear either way, so there is no decision.
        var values = ids.Take(answered).ToDictionary(id => id, id => id == "same_meaning" ? same : change);
        Assert.Equal(decision, JevVerifier.Decide(values));
    }
}
