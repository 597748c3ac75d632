/*
 * Holds the shared HTTP helpers for the provider clients. Build checks a configured origin and
 * appends an API path. CreateClient makes the client used when none is injected. JsonRequest wraps
 * a body and key into a POST with provider-specific auth headers, and Error turns a status code
 * into a message for the user.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ValriNor.Providers;

public static class Endpoints
{
    public static Uri Build(string origin, string path, bool socket = false)
    {
        // Rejects origins that carry credentials, a query or a fragment. Plain http is rejected
        // unless the host is loopback.
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)))
            throw new InvalidDataException("Use an HTTPS provider URL. HTTP is only supported on localhost for development.");
        var basePath = uri.AbsolutePath.TrimEnd('/');
        var suffix = path.TrimStart('/');
        // Avoids a doubled version segment: a base path ending in "/v1" with the path "v1/models"
        // gives "/v1/models" rather than "/v1/v1/models".
        if (basePath.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) && suffix.StartsWith("v1/")) suffix = suffix[3..];
        var builder = new UriBuilder(uri) { Path = basePath + "/" + suffix };
        // Socket URLs switch to wss, or to ws for a loopback http origin.
        if (socket) builder.Scheme = uri.Scheme == "https" ? "wss" : "ws";
        return builder.Uri;
    }

    /// <summary>
    /// Redirects are off and the overall timeout is infinite, so callers bound each request with
    /// their own cancellation.
    /// </summary>
    public static HttpClient CreateClient() => new(new SocketsHttpHandler
    { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = Timeout.InfiniteTimeSpan };

    public static HttpRequestMessage JsonRequest(Uri url, object body, string key, bool anthropic = false)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (anthropic) { request.Headers.Add("x-api-key", key); request.Headers.Add("anthropic-version", "2023-06-01"); }
        else request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        return request;
    }

    /// <summary>
    /// 401 and 403 share one message, 429 gets its own, every status from 500 up shares one, and
    /// any other status reports its number.
    /// </summary>
    public static string Error(int status) => status switch
    {
        401 or 403 => "The provider rejected the API key. Check your saved connection and model access.",
        429 => "The provider rate limit or account credit limit was reached. Your recording is saved for retry.",
        >= 500 => "The provider is unavailable. Your recording is saved for retry.",
        _ => $"The provider returned HTTP {status}. Check the connection and model settings."
    };
}
