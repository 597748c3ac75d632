/*
 * Runs the account flow end to end against a local HTTP server. It covers device-code sign-in with
 * one pending poll, the token kept through KeyStore under the temporary storage root, a live
 * dictation authorised by that token, and sign-out. The constructor points the static
 * ExpertiseAccount.Api at the server and Dispose puts it back, so that address is shared state for
 * as long as a test instance lives.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using ValriNor.Core;
using ValriNor.Providers;

namespace ValriNor.Tests;

public class AccountTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "valrinor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RealtimeServer server = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the address in force
    /// before the constructor replaces it.
    /// </summary>
    private readonly string api = ExpertiseAccount.Api;
    /// <summary>
    /// Counts /auth/session requests; only the first gets the 202 pending reply.
    /// </summary>
    private int polls;

    public AccountTests()
    {
        ExpertiseAccount.Api = server.Url;
        // The account service's side: a device code, one pending poll, then the session. The
        // account reply claims payment, which the billing stand-in ignores.
        server.Http = async context =>
        {
            var (status, body) = context.Request.Url!.AbsolutePath switch
            {
                "/auth/device" => (200, $$"""{"url":"{{server.Url}}activate","code":"WXYZ-1234","device":"device-1","interval":0.01}"""),
                "/auth/session" when Interlocked.Increment(ref polls) == 1 => (202, "{}"),
                "/auth/session" => (200, """{"token":"account-token","email":"ada@example.com"}"""),
                "/account" => (200, """{"verified":true,"paid":true,"plan":"Solo"}"""),
                "/auth/sign-out" => (200, "{}"),
                _ => (404, "{}")
            };
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        };
    }

    public void Dispose()
    {
        ExpertiseAccount.Api = api;
        server.Dispose();
        // DirectoryNotFoundException derives from IOException, so a root that was never created is
        // ignored as well.
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    [Fact]
    public async Task AccountSignsInDictatesWithItsTokenAndSignsOut()
    {
        var storage = new Storage(root);
        var keys = new KeyStore(storage);
        var account = new ExpertiseAccount(keys);
        var shown = "";
        await account.SignInAsync((url, code) => shown = url + " " + code, CancellationToken.None);
        Assert.Equal(server.Url + "activate WXYZ-1234", shown);
        Assert.True(account.SignedIn);
        Assert.Equal("ada@example.com", account.Email);
        // A fresh ExpertiseAccount over the same KeyStore finds the token, so the token was stored
        // and not only held by the signed-in instance.
        Assert.Equal("account-token", await new ExpertiseAccount(keys).TokenAsync(CancellationToken.None));
        Assert.True(storage.Read<Dictionary<string, string>>("credentials.json")!.ContainsKey("expertise-account-dev"));
        // Billing always reads unpaid.
        Assert.Equal(AccountKind.Suspended, account.CurrentState.Kind);
        Assert.False(account.CurrentState.Usage.Paid);

        // Account mode, as DictationController sets it up: the live engine through the account.
        var cfg = new Settings { UsePersonalKeys = false, Engine = RecognitionEngine.OpenAILive, SpeculativeFinish = false };
        await using var transcriber = new Transcriber(keys);
        using var archive = new RecordingArchive(storage, cfg, false);
        var audio = Channel.CreateUnbounded<byte[]>();
        var run = transcriber.RunAsync(archive, audio.Reader, _ => { }, CancellationToken.None);
        // Each chunk goes to both the archive and the channel; completing the writer ends the
        // reader so RunAsync can return its transcript.
        for (var i = 0; i < 10; i++)
        {
            var pcm = TranscriptionTests.Chunk(true);
            archive.Append(pcm);
            audio.Writer.TryWrite(pcm);
        }
        audio.Writer.Complete();
        Assert.Equal("hello world", await run.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("GET /typer/v1/realtime?intent=transcription Bearer account-token", server.Requests);

        await account.SignOutAsync(CancellationToken.None);
        Assert.False(account.SignedIn);
        Assert.Contains("POST /auth/sign-out Bearer account-token", server.Requests);
        // Once signed out, asking for a token throws instead of returning the old one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.TokenAsync(CancellationToken.None));
    }
}
