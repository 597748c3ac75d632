/*
 * Runs the updater end to end against a local HttpListener that serves a signed JSON feed and an
 * installer from an in-memory map. Each test publishes a release, builds an updater, runs
 * CheckAsync and then asserts on State, on the log of signature checks and on files staged under
 * the temp root's Updates folder. Publish must run before CheckAsync, because the server only
 * answers paths already in served and returns 404 for any other path. The settings and context
 * fields are read through delegates, so a test can change them between calls to steer the updater.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValriNor.Core;

namespace ValriNor.Tests;

/// AppUpdater as App.cs builds it, against a feed served on 127.0.0.1 and signed by a key made here.
/// Only the Authenticode check, which needs Windows, is replaced through the updater's own parameter.
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, which Dispose deletes.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("valrinor-updates-").FullName;
    /// <summary>
    /// The public half of this key goes into Release. Publish signs with it unless it is given
    /// another signer.
    /// </summary>
    readonly RSA key = RSA.Create(3072);
    readonly HttpListener listener = new();
    /// <summary>
    /// Keyed by absolute URL path. Publish writes to it and ServeAsync reads from it.
    /// </summary>
    readonly Dictionary<string, byte[]> served = [];
    readonly string origin;
    readonly byte[] installer = Encoding.ASCII.GetBytes("MZ installer of the next release");
    /// <summary>
    /// One entry per call to the replaced Authenticode check, so tests can count the calls and
    /// inspect their arguments.
    /// </summary>
    readonly List<(string Path, string Publisher, string Version)> verified = [];
    /// <summary>
    /// Left at default, with every flag false, this lets RestartAsync go on to Install.
    /// </summary>
    UpdateState.Context context;
    readonly Settings settings = new();

    public UpdaterTests()
    {
        // Paths such as "installer.exe" are appended straight to origin and looked up as
        // "/installer.exe", so origin ends with a slash.
        origin = Loopback.Listen(listener);
        // Started without awaiting; the loop runs until Dispose closes the listener.
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext request;
            // GetContextAsync throws once the listener is closed, and the catch ends the loop.
            try { request = await listener.GetContextAsync(); } catch { return; }
            using var response = request.Response;
            if (served.TryGetValue(request.Request.Url!.AbsolutePath, out var body)) { response.ContentLength64 = body.Length; await response.OutputStream.WriteAsync(body); }
            else response.StatusCode = 404;
        }
    }

    public void Dispose()
    {
        listener.Close();
        key.Dispose();
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Publish serves the feed only at /feed-x64.json, so the placeholder must resolve to x64 for
    /// the check to find it.
    /// </summary>
    ReleaseInfo Release => new(origin + "feed-{architecture}.json", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), "CN=ValriNor Test Publisher");

    /// <summary>
    /// The defaults form a valid release: the installer's real size and hash, published two days
    /// ago and expiring in 30 days. Its 26100 matches the windowsBuild given in Updater.
    /// </summary>
    UpdateRelease Candidate(string version = "1.0.1.0", long? size = null, string? sha256 = null, DateTimeOffset? expires = null) =>
        new(version, "x64", origin + "installer.exe", size ?? installer.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(installer)),
            26100, DateTimeOffset.UtcNow.AddDays(-2), expires ?? DateTimeOffset.UtcNow.AddDays(30));

    void Publish(UpdateRelease release, RSA? signer = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(release);
        // The signature covers the exact payload bytes, using RSA-PSS with SHA-256. The envelope
        // carries those bytes in base64, so the same bytes are checked.
        var signature = (signer ?? key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        served["/feed-x64.json"] = JsonSerializer.SerializeToUtf8Bytes(new UpdateEnvelope(Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
        served["/installer.exe"] = installer;
    }

    /// <summary>
    /// The updater gets lambdas rather than values, so later changes to settings and context are
    /// seen on its next call.
    /// </summary>
    AppUpdater Updater(Storage storage) => new(storage, Release, () => settings, () => context,
        verifySignature: (path, publisher, version) => { verified.Add((path, publisher, version)); return Task.CompletedTask; },
        windowsBuild: 26100);

    [Fact]
    public async Task ANewerSignedReleaseIsFoundDownloadedAndVerified()
    {
        Publish(Candidate());
        await using var updater = Updater(new Storage(root));
        Assert.True(updater.IsConfigured);
        await updater.CheckAsync();
        Assert.Equal((UpdateState.Phase.Ready, "1.0.1.0"), (updater.State.Current, updater.State.Version));
        var (path, publisher, version) = Assert.Single(verified);
        Assert.Equal(("CN=ValriNor Test Publisher", "1.0.1.0"), (publisher, version));
        var staged = Assert.Single(Directory.GetFiles(Path.Combine(root, "Updates"), "*.exe"));
        Assert.Equal(installer, File.ReadAllBytes(staged));
        Assert.True(updater.CanRestart);
    }

    public static TheoryData<string, string> Refusals => new()
    {
        { "signature", "The update feed signature could not be verified." },
        { "hash", "The update's hash did not match its signed feed." },
        { "size", "The update's download size did not match its signed feed." },
        { "expired", "The update feed contains an invalid or expired release." },
    };

    [Theory, MemberData(nameof(Refusals))]
    public async Task AFeedOrInstallerThatDoesNotMatchIsRefused(string fault, string message)
    {
        using var stranger = RSA.Create(3072);
        // Each fault changes one thing. "signature" keeps a valid release but signs it with a key
        // that does not match Release.
        Publish(fault switch
        {
            "hash" => Candidate(sha256: Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("other")))),
            "size" => Candidate(size: installer.Length + 1),
            "expired" => Candidate(expires: DateTimeOffset.UtcNow.AddDays(-1)),
            _ => Candidate(),
        }, fault == "signature" ? stranger : null);
        await using var updater = Updater(new Storage(root));
        await updater.CheckAsync();
        Assert.Equal(UpdateState.Phase.Failed, updater.State.Current);
        Assert.Equal(message, updater.State.Failure);
        Assert.False(updater.State.HasStagedInstall);
        // A refused update may never create the Updates folder, so a missing folder counts as
        // empty.
        Assert.Empty(Directory.Exists(Path.Combine(root, "Updates")) ? Directory.GetFiles(Path.Combine(root, "Updates"), "*.exe") : []);
    }

    [Fact]
    public async Task AnOlderReleaseIsNotInstalled()
    {
        Publish(Candidate("0.9.0.0"));
        await using var updater = Updater(new Storage(root));
        await updater.CheckAsync();
        Assert.Equal(UpdateState.Phase.UpToDate, updater.State.Current);
        Assert.Empty(verified);
        // Once a newer release was seen, a feed rolled back below it is refused.
        settings.AutomaticallyDownloadUpdates = false;
        Publish(Candidate("1.0.2.0"));
        await updater.CheckAsync();
        Assert.Equal(UpdateState.Phase.Available, updater.State.Current);
        Publish(Candidate("1.0.1.0"));
        await updater.CheckAsync();
        Assert.Equal((UpdateState.Phase.Failed, "The feed offered an older release than one already verified."), (updater.State.Current, updater.State.Failure));
    }

    [Fact]
    public async Task AnInstallWaitsWhileTheAppIsBusy()
    {
        Publish(Candidate());
        await using var updater = Updater(new Storage(root));
        var installs = new List<string>();
        updater.Install = path => { installs.Add(path); return Task.FromResult(true); };
        await updater.CheckAsync();
        context = new UpdateState.Context(DictationBusy: true, false, false, false);
        updater.Tick();
        // While dictation is busy, Install is not called and the state stays Ready.
        await updater.RestartAsync();
        Assert.Empty(installs);
        Assert.Equal(UpdateState.Phase.Ready, updater.State.Current);
        context = default;
        // With the default context, the staged installer from root/Updates is handed to Install.
        await updater.RestartAsync();
        Assert.Equal(Path.Combine(root, "Updates"), Path.GetDirectoryName(Assert.Single(installs)));
        Assert.Equal(UpdateState.Phase.Installing, updater.State.Current);
    }

    [Fact]
    public void TheShippedReleaseHasUpdatesOff()
    {
        Assert.False(ReleaseInfo.Load().ValidUpdateConfiguration());
        // Swapping only the public key for a 2048-bit one is enough to make the configuration
        // invalid.
        Assert.False((Release with { UpdatePublicKey = Convert.ToBase64String(RSA.Create(2048).ExportSubjectPublicKeyInfo()) }).ValidUpdateConfiguration());
        // A plain http feed address is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ReleaseInfo.PublicUri("http://example.com/feed.json"));
    }
}
