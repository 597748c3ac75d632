using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValriNor.Core;

namespace ValriNor.Providers;

public enum AccountKind { SignedOut, Unconfigured, Synchronizing, VerificationRequired, NeedsUpdate, TemporarilyUnavailable, Suspended, Available }

/// <summary>Billing as the account card shows it; the stand-in always answers unpaid.</summary>
public sealed record BillingUsage(bool Paid, double UsedMinutes, double? IncludedMinutes)
{
    public static readonly BillingUsage Unpaid = new(false, 0, null);
}

public sealed record AccountState(AccountKind Kind, string? Email, BillingUsage Usage, string? Plan, Uri? BillingPortalUrl);

/// <summary>
/// Client of the account (sign-in and billing) service. Sign-in asks the service for a page
/// address and a code, shows both, then polls until the browser side approves and a session token
/// comes back. The session is kept through KeyStore under "expertise-account" (development builds:
/// "expertise-account-dev"). The service is not part of this program; Api is where it is reached:
/// POST auth/device → {url, code, device, interval}; POST auth/session {device} → 202 while
/// pending, then {token, email}; GET account (Bearer) → {verified, plan, portal}; POST
/// auth/sign-out (Bearer). Billing is not rebuilt: it always reads unpaid.
/// </summary>
public sealed class ExpertiseAccount(KeyStore keys, HttpClient? http = null)
{
#if DEBUG
    public static bool DevelopmentBuild => true;
#else
    public static bool DevelopmentBuild => false;
#endif
    /// <summary>The service's base address, ending in "/"; a test points it at a loopback server.</summary>
    public static string Api { get; set; } = DevelopmentBuild ? "https://account-dev.valrinor.invalid/" : "https://account.valrinor.invalid/";

    private static string KeyName => DevelopmentBuild ? "expertise-account-dev" : "expertise-account";
    private readonly HttpClient client = http ?? Endpoints.CreateClient();
    private CancellationTokenSource? busy;
    private AccountState? known;

    private sealed record Session([property: JsonPropertyName("token")] string Token, [property: JsonPropertyName("email")] string? Email);

    private Session? Stored => keys.Get(KeyName) is { Length: > 0 } json ? JsonSerializer.Deserialize<Session>(json) : null;

    public bool SignedIn => Stored is { Token.Length: > 0 };
    public bool SessionExists => SignedIn;
    public string Email => Stored?.Email ?? "";
    public bool IsBusy => busy is not null;

    public AccountState CurrentState
    {
        get
        {
            if (!Configured) return new(AccountKind.Unconfigured, null, BillingUsage.Unpaid, null, null);
            if (Stored is not { Token.Length: > 0 } session) return new(AccountKind.SignedOut, null, BillingUsage.Unpaid, null, null);
            return known is { } state && state.Email == session.Email ? state : new(AccountKind.Synchronizing, session.Email, BillingUsage.Unpaid, null, null);
        }
    }

    private static bool Configured
    {
        get
        {
            try { return Api.EndsWith('/') && Endpoints.Build(Api, "") is not null; }
            catch (InvalidDataException) { return false; }
        }
    }

    public Task<string> TokenAsync(CancellationToken token) => Stored is { Token.Length: > 0 } session
        ? Task.FromResult(session.Token)
        : throw new InvalidOperationException("Sign in to Expertise in Settings → Account.");

    public async Task SignInAsync(Action<string, string> prompt, CancellationToken token)
    {
        if (!Configured) throw new InvalidOperationException("Expertise sign-in is not available in this build.");
        using var start = await SendAsync(HttpMethod.Post, "auth/device", new { }, null, token);
        using var device = JsonDocument.Parse(await start.Content.ReadAsStringAsync(token));
        var root = device.RootElement;
        var interval = TimeSpan.FromSeconds(root.TryGetProperty("interval", out var seconds) ? seconds.GetDouble() : 2);
        prompt(root.GetProperty("url").GetString()!, root.GetProperty("code").GetString()!);
        var deviceCode = root.GetProperty("device").GetString();
        while (true)
        {
            await Task.Delay(interval, token);
            using var poll = await SendAsync(HttpMethod.Post, "auth/session", new { device = deviceCode }, null, token);
            // 202 means the browser side has not approved yet.
            if (poll.StatusCode == HttpStatusCode.Accepted) continue;
            var session = JsonSerializer.Deserialize<Session>(await poll.Content.ReadAsStringAsync(token));
            if (session is not { Token.Length: > 0 }) throw new InvalidDataException("Expertise returned no session.");
            keys.Set(KeyName, JsonSerializer.Serialize(session));
            known = null;
            await RefreshAsync(token);
            return;
        }
    }

    public async Task SignOutAsync(CancellationToken token)
    {
        var session = Stored;
        if (session is null) return;
        // The local session goes even when the service cannot be told.
        try { using var _ = await SendAsync(HttpMethod.Post, "auth/sign-out", new { }, session.Token, token); }
        catch (HttpRequestException) { }
        finally { keys.Set(KeyName, ""); known = null; }
    }

    /// <summary>Reads the account's verification into CurrentState; billing stays unpaid.</summary>
    public async Task RefreshAsync(CancellationToken token)
    {
        if (!Configured || Stored is not { Token.Length: > 0 } session) return;
        AccountState Of(AccountKind kind) => new(kind, session.Email, BillingUsage.Unpaid, null, null);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Api + "account"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            using var response = await client.SendAsync(request, token);
            if (response.StatusCode == HttpStatusCode.Unauthorized) { keys.Set(KeyName, ""); known = null; return; }
            if (response.StatusCode == HttpStatusCode.UpgradeRequired) { known = Of(AccountKind.NeedsUpdate); return; }
            if (!response.IsSuccessStatusCode) { known = Of(AccountKind.TemporarilyUnavailable); return; }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = doc.RootElement;
            bool Flag(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            // Billing is a stand-in: it always reads unpaid, whatever the reply holds.
            var kind = !Flag("verified") ? AccountKind.VerificationRequired : AccountKind.Suspended;
            known = new(kind, session.Email, BillingUsage.Unpaid, Text("plan"), Uri.TryCreate(Text("portal"), UriKind.Absolute, out var portal) ? portal : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !token.IsCancellationRequested)
        {
            known = Of(AccountKind.TemporarilyUnavailable);
        }
    }

    public Task BeginSignInAsync(CancellationToken token) => RunAsync(flow => SignInAsync(OpenBrowser, flow), token);

    public Task BeginSwitchingAccountAsync(CancellationToken token) => RunAsync(async flow =>
    {
        await SignOutAsync(flow);
        await SignInAsync(OpenBrowser, flow);
    }, token);

    public Task BeginSigningOutAsync(CancellationToken token) => RunAsync(SignOutAsync, token);

    public void CancelSignIn() => busy?.Cancel();

    /// <summary>One account action at a time; its failure shows in CurrentState, not as an exception.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, CancellationToken token)
    {
        if (busy is not null) return;
        using var flow = CancellationTokenSource.CreateLinkedTokenSource(token);
        busy = flow;
        try { await action(flow.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or JsonException or KeyNotFoundException)
        {
            if (SignedIn) known = new(AccountKind.TemporarilyUnavailable, Email, BillingUsage.Unpaid, null, null);
        }
        finally { busy = null; }
    }

    private static void OpenBrowser(string url, string code) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body, string? bearer, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, new Uri(Api + path))
        { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        var response = await client.SendAsync(request, token);
        if (response.IsSuccessStatusCode) return response;
        var status = (int)response.StatusCode;
        response.Dispose();
        throw new HttpRequestException(status is 403 or 410
            ? "Sign-in was declined or expired. Try again."
            : "Expertise is unreachable (HTTP " + status + "). Try again later.", null, (HttpStatusCode)status);
    }
}
