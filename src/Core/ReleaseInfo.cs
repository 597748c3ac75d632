using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValriNor.Core;

/// <summary>
/// What this build knows about its own release. The version comes from the assembly; the update
/// feed (which may hold "{architecture}"), the feed's public key (base64 SubjectPublicKeyInfo of an
/// RSA key of at least 3072 bits), the installer's publisher subject and the download page come from
/// release.json beside the program. A build shipped without a key or feed has updates turned off.
/// </summary>
public sealed record ReleaseInfo(
    string UpdateFeedUrl = "",
    string UpdatePublicKey = "",
    string PublisherSubject = "",
    string DownloadUrl = "")
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly System.Version Assembly = typeof(ReleaseInfo).Assembly.GetName().Version ?? new(0, 0, 0, 0);

    /// <summary>The installed version as the update feed writes it: a.b.c.d.</summary>
    public static string Version { get; } = Assembly.ToString(4);

    /// <summary>The version shown to the user; the fourth part only when it is set.</summary>
    public static string DisplayVersion { get; } = Assembly.Revision > 0 ? Assembly.ToString(4) : Assembly.ToString(3);

    public static ReleaseInfo Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "release.json");
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<ReleaseInfo>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// An address the program may fetch or open: absolute, without credentials, HTTPS, or HTTP on
    /// loopback only (as Endpoints.Build allows for development).
    /// </summary>
    public static Uri PublicUri(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new InvalidDataException("The address is not a valid HTTPS address.");
        return uri;
    }

    public static void Open(string url) =>
        Process.Start(new ProcessStartInfo(PublicUri(url).AbsoluteUri) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// Updates run only with a feed address, a publisher and an RSA public key of at least 3072 bits.
    /// </summary>
    public bool ValidUpdateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(UpdateFeedUrl) || string.IsNullOrWhiteSpace(UpdatePublicKey)
            || string.IsNullOrWhiteSpace(PublisherSubject))
            return false;
        try
        {
            PublicUri(UpdateFeedUrl.Replace("{architecture}", "x64", StringComparison.Ordinal));
            var key = Convert.FromBase64String(UpdatePublicKey);
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(key, out var read);
            return read == key.Length && rsa.KeySize >= 3072;
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or CryptographicException)
        {
            return false;
        }
    }
}
