/*
 * Sends one system prompt and one user prompt to a chat completion endpoint and returns the
 * model's text. The settings choose between an account token, a saved "anthropic" key and a saved
 * "openai" key. CompleteAsync builds the JSON body as a dictionary so optional fields can be
 * removed, posts it through Endpoints.JsonRequest and reads the reply with ReadBoundedAsync. When
 * the provider rejects service_tier or temperature, it removes that field and sends the request
 * again. A model that rejects temperature is recorded in a static set shared by all instances, so
 * later calls leave the field out. ValidateKeyAsync checks a key with a single GET.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using ValriNor.Core;

namespace ValriNor.Providers;

public sealed class ChatClient(KeyStore keys, HttpClient? client = null)
{
    /// <summary>
    /// Holds the models that rejected a temperature field, for the life of the process. Only the
    /// presence of a model name matters; the byte value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> SamplingRejected = new();
    private readonly KeyStore keys = keys;
    /// <summary>
    /// Without an injected client, the one from Endpoints.CreateClient has no overall timeout, so
    /// each call here sets its own deadline.
    /// </summary>
    private readonly HttpClient http = client ?? Endpoints.CreateClient();

    /// <summary>
    /// Returns the completed text or throws. It throws InvalidOperationException when no key is
    /// saved and HttpRequestException on a status that can't be retried. It throws
    /// InvalidDataException when the reply is incomplete, refused, empty or over the size cap.
    /// </summary>
    public async Task<string> CompleteAsync(Settings settings, string system, string user, CancellationToken token, int maxTokens = 16384, bool deterministic = false)
    {
        var account = !settings.UsePersonalKeys;
        // With personal keys, "auto" picks the anthropic route only if a key for it is stored.
        // Otherwise, and always in account mode, the openai-style route is used.
        var anthropic = !account && (settings.RewriteModel == "anthropic" || (settings.RewriteModel == "auto" && keys.Get("anthropic").Length > 0));
        var provider = anthropic ? "anthropic" : "openai";
        // Account mode fetches a token on every call. An empty key or token stops the call before
        // any request is sent.
        var key = account ? await new ExpertiseAccount(keys, http).TokenAsync(token) : keys.Get(provider);
        if (key.Length == 0) throw new InvalidOperationException($"Add your {provider} API key in Settings → Account.");
        var model = account ? "gpt-6-luna" : anthropic ? settings.AnthropicRewriteModel : settings.OpenAIRewriteModel;
        var url = account ? new Uri(ExpertiseAccount.Api + "typer/chat/completions")
            : Endpoints.Build(anthropic ? settings.AnthropicBaseUrl : settings.OpenAIBaseUrl, anthropic ? "v1/messages" : "v1/chat/completions");
        // This is computed once because the same configuration goes to Accepts now and to
        // MarkRejected if the tier is refused later.
        var priorityConfiguration = PriorityTierSupport.Configuration(url, model, key, settings.OpenAIPriorityTier);
        Dictionary<string, object?> body = new() { ["model"] = model };
        if (anthropic)
        {
            // Both branches clamp the limit to 40..16384, so a maxTokens of 10 becomes 40 and
            // 50000 becomes 16384.
            body["max_tokens"] = Math.Clamp(maxTokens, 40, 16_384);
            // The system prompt is sent as a text block marked for ephemeral caching rather than
            // as a plain string.
            body["system"] = new[] { new { type = "text", text = system, cache_control = new { type = "ephemeral" } } };
            body["messages"] = new[] { new { role = "user", content = user } };
            if (model.StartsWith("claude-sonnet-5", StringComparison.Ordinal) || model.StartsWith("claude-opus-5", StringComparison.Ordinal) || model.StartsWith("claude-fable", StringComparison.Ordinal)) body["thinking"] = new { type = "disabled" };
        }
        else
        {
            body["max_completion_tokens"] = Math.Clamp(maxTokens, 40, 16_384);
            body["reasoning_effort"] = "none";
            body["store"] = false;
            body["messages"] = new[] { new { role = "system", content = system }, new { role = "user", content = user } };
            // The priority tier is requested only with a personal key, with the setting on, and
            // when PriorityTierSupport.Accepts agrees for this url, model and configuration.
            if (!account && settings.OpenAIPriorityTier && PriorityTierSupport.Accepts(url, model, priorityConfiguration))
                body["service_tier"] = "priority";
        }
        // Temperature 0 is added only when deterministic output is requested. The model must not
        // have rejected temperature earlier in this process and must not match the three excluded
        // prefixes.
        if (deterministic && !SamplingRejected.ContainsKey(model) && !model.StartsWith("claude-sonnet-5", StringComparison.Ordinal) && !model.StartsWith("claude-opus-5", StringComparison.Ordinal) && !model.StartsWith("claude-fable", StringComparison.Ordinal)) body["temperature"] = 0;
        // A single 90-second deadline, linked to the caller's token, covers every attempt,
        // including both the header and body reads.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        byte[] data;
        // Each retry removes one optional field, and each removal is guarded by ContainsKey, so
        // there are at most three attempts.
        for (;;)
        {
            // A new request is built each time because a sent HttpRequestMessage can't be reused.
            // It serializes the body as it is after any removals.
            using var request = Endpoints.JsonRequest(url, body, key, anthropic);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // The body is read even on failure so that Rejects can inspect the error payload.
            data = await ReadBoundedAsync(response, deadline.Token);
            if (response.IsSuccessStatusCode) break;
            if (!anthropic && body.ContainsKey("service_tier") && PriorityTierSupport.Rejects("service_tier", (int)response.StatusCode, data))
            {
                // Records the refusal so that later calls skip the tier, then retries without it.
                PriorityTierSupport.MarkRejected(url, model, priorityConfiguration);
                body.Remove("service_tier");
                continue;
            }
            if (body.ContainsKey("temperature") && PriorityTierSupport.Rejects("temperature", (int)response.StatusCode, data))
            {
                // TryAdd ignores a model that a concurrent call has already added.
                _ = SamplingRejected.TryAdd(model, 0);
                body.Remove("temperature");
                continue;
            }
            throw new HttpRequestException(Endpoints.Error((int)response.StatusCode), null, response.StatusCode);
        }
        using var parsed = JsonDocument.Parse(data);
        var root = parsed.RootElement;
        if (anthropic)
        {
            // Only a natural end or a stop sequence counts as complete. A null or other
            // stop_reason throws, and a missing stop_reason property makes GetProperty throw.
            var stop = root.GetProperty("stop_reason").GetString();
            if (stop is not ("end_turn" or "stop_sequence")) throw new InvalidDataException("The rewrite was not completed. The original transcript was preserved.");
            // Joins the text blocks in order and skips blocks of any other type.
            return string.Concat(root.GetProperty("content").EnumerateArray().Where(x => x.GetProperty("type").GetString() == "text")
                .Select(x => x.GetProperty("text").GetString()));
        }
        // Only the first choice is read, and an empty choices array throws here.
        var choice = root.GetProperty("choices")[0];
        if (choice.GetProperty("finish_reason").GetString() != "stop")
            throw new InvalidDataException("The rewrite was not completed. The original transcript was preserved.");
        var message = choice.GetProperty("message");
        // A string refusal counts as a decline even when content is also present.
        if (message.TryGetProperty("refusal", out var refusal) && refusal.ValueKind == JsonValueKind.String)
            throw new InvalidDataException("The provider declined the rewrite. The original transcript was preserved.");
        return message.GetProperty("content").GetString() ?? throw new InvalidDataException("The provider returned no text.");
    }

    /// <summary>
    /// Copies the body in 16 KiB reads. It throws before writing a chunk that would take the total
    /// past 2 MiB, so a body of exactly 2 MiB is accepted.
    /// </summary>
    internal static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken token)
    {
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, token)) > 0)
        {
            if (output.Length + count > 2 * 1024 * 1024) throw new InvalidDataException("Provider response exceeded the safe size limit.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    public async Task ValidateKeyAsync(string provider, string key, Settings settings, CancellationToken token)
    {
        // Any provider name other than the three listed uses the assemblyai origin. Only
        // "assemblyai" uses the v2 path.
        var origin = provider switch { "openai" => settings.OpenAIBaseUrl, "anthropic" => settings.AnthropicBaseUrl, "typesafe" => "https://api.typesafe.ai", _ => "https://api.assemblyai.com" };
        using var request = new HttpRequestMessage(HttpMethod.Get, Endpoints.Build(origin, provider == "assemblyai" ? "v2/transcript" : "v1/models"));
        if (provider == "anthropic") { request.Headers.Add("x-api-key", key); request.Headers.Add("anthropic-version", "2023-06-01"); }
        else request.Headers.TryAddWithoutValidation("Authorization", provider == "assemblyai" ? key : "Bearer " + key);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // Only the status is checked, and the response body is never read.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException(Endpoints.Error((int)response.StatusCode));
    }
}
