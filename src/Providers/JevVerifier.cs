/*
 * Sends an original and rewrite pair, or a single source text, to a remote scoring endpoint and
 * turns the per-question scores into a true, false or undecided verdict, or a single edit score.
 * VerifyAsync and RouteAsync first check Configured and the English-verifier language gate, then
 * call AskAsync. AskAsync posts the input with a question set read once from an embedded JSON
 * resource, under a deadline linked to the caller's token. VerifyAsync passes the scores to
 * Decide, which rejects on a strong negative signal and accepts only when every question clears
 * its margin. HTTP, JSON, I/O and deadline failures yield null, while cancellation through the
 * caller's token propagates.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using ValriNor.Core;

namespace ValriNor.Providers;

/// <summary>Small classifier for an exact rewrite or routed input.</summary>
public sealed class JevVerifier(KeyStore keys, HttpClient? client = null, TimeSpan? timeout = null)
{
    private KeyStore keys = keys;
    /// <summary>
    /// Without an injected client, all instances share one static client.
    /// </summary>
    private readonly HttpClient http = client ?? Shared;
    /// <summary>
    /// Defaults to 1200 ms and applies separately to each AskAsync call.
    /// </summary>
    private readonly TimeSpan deadline = timeout ?? TimeSpan.FromMilliseconds(1200);
    private static readonly HttpClient Shared = Endpoints.CreateClient();
    /// <summary>
    /// Parsed once when the type initializes, so a missing resource makes the type unusable rather
    /// than failing a single call.
    /// </summary>
    private static readonly JsonElement questions = ReadQuestions();
    /// <summary>
    /// Decide requires every one of these question ids before it returns true.
    /// </summary>
    private static readonly string[] ids = ["same_meaning", "changed_fact", "changed_intent", "changed_polarity", "added_content", "dropped_content", "translated"];

    private static JsonElement ReadQuestions()
    {
        using var stream = typeof(JevVerifier).Assembly.GetManifestResourceStream("ValriNor.Providers.JevQuestions.json") ?? throw new InvalidOperationException("Bundled Jev questions are missing.");
        using var data = JsonDocument.Parse(stream);
        // Clone is needed because the document is disposed when the method returns, and only a
        // cloned element stays readable after that.
        return data.RootElement.Clone();
    }

    /// <summary>Decides only after all preservation questions exist, are finite, and clear the margins.</summary>
    public static bool? Decide(IReadOnlyDictionary<string, double> values)
    {
        // Unknown keys and values that are NaN, infinite or outside 0..1 are dropped, so they
        // count as missing rather than as evidence.
        var valid = values.Where(x => ids.Contains(x.Key) && double.IsFinite(x.Value) && x.Value is >= 0 and <= 1).ToDictionary(x => x.Key, x => x.Value);
        // Rejection is checked before completeness, so one clear signal is enough:
        // {"added_content": 0.8} alone returns false even though the other questions are absent.
        if ((valid.TryGetValue("same_meaning", out var sameMeaning) && sameMeaning <= .3) || valid.Any(x => x.Key != "same_meaning" && x.Value >= .7)) return false;
        if (!ids.All(valid.ContainsKey)) return null;
        // Scores between the margins stay undecided: same_meaning 0.9 with all others at 0.2 gives
        // true, but same_meaning 0.8, or any other score at 0.5, gives null.
        if (valid["same_meaning"] < .82 || !ids.Where(x => x != "same_meaning").All(x => valid[x] <= .35)) return null;
        return true;
    }

    /// <summary>Verification runs only with the user's own keys, Jev enabled and a stored Jev key.</summary>
    public bool Configured(Settings cfg) => cfg.UsePersonalKeys && cfg.UseJev && keys.Get("typesafe").Length > 0;

    /// <summary>Returns whether this exact turn stays on the one local path that can be verified.</summary>
    public static bool RoutingEligible(Settings cfg, string source, AppCategory category, string? precedingText = null) =>
        cfg.Mode == RewriteMode.Full && !CaretText.Continues(precedingText) && string.IsNullOrWhiteSpace(cfg.CustomInstructions) &&
        string.IsNullOrWhiteSpace(cfg.RewriteInstructions) && Platform.LanguageDetection.CanUseEnglishVerifier(source, cfg.Languages) &&
        !TextPolicy.HasSpokenEnumeration(source) && !TextPolicy.HasSelfCorrection(source) && !TextPolicy.LooksLikeLetter(source, category) &&
        !TextPolicy.NeedsModel(source, cfg.CjkSpacing, true);

    private async Task<Dictionary<string, double>?> AskAsync(object state, string kind, CancellationToken token)
    {
        // The key is read on every call, so a changed key takes effect without a new instance.
        var secret = keys.Get("typesafe");
        if (secret.Length == 0) return null;
        var req = new { model = "jev-latest", input = state, questions = questions.GetProperty(kind) };
        // A request that serializes to more than 96000 bytes is never sent.
        if (JsonSerializer.SerializeToUtf8Bytes(req).Length > 96000) return null;
        // Linked so that either the caller's cancellation or the deadline stops the request.
        using var finite = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            finite.CancelAfter(deadline);
            using var msg = Endpoints.JsonRequest(new Uri("https://api.typesafe.ai/v1/systemone"), req, secret, false);
            // Reading only headers first lets a failed status return null before any body is read.
            using var res = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, finite.Token);
            if (!res.IsSuccessStatusCode) return null;
            var json = await ChatClient.ReadBoundedAsync(res, finite.Token);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("answers", out var answers) || answers.ValueKind != JsonValueKind.Object) return null;
            var result = new Dictionary<string, double>();
            // Iterates the bundled question names rather than the response, so extra answers are
            // ignored, and an answer counts only if its "noul" field is a finite number in 0..1.
            foreach (var q in questions.GetProperty(kind).EnumerateObject())
                if (answers.TryGetProperty(q.Name, out var a) && a.ValueKind == JsonValueKind.Object && a.TryGetProperty("noul", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetDouble(out var v) && double.IsFinite(v) && v is >= 0 and <= 1) result[q.Name] = v;
            // The result can be partial or empty, and Decide treats missing questions as
            // undecided.
            return result;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException or KeyNotFoundException) { return null; }
    }

    /// <summary>Asks Jev whether the rewrite preserves the original, passing along relevant dictionary terms.</summary>
    public async Task<bool?> VerifyAsync(Settings cfg, string original, string rewrite, CancellationToken token)
    {
        // Both texts must pass the language gate, not just the original.
        if (!Configured(cfg) || !Platform.LanguageDetection.CanUseEnglishVerifier(original, cfg.Languages) || !Platform.LanguageDetection.CanUseEnglishVerifier(rewrite, cfg.Languages)) return null;
        // Dictionary terms and replacement targets are de-duplicated ordinally and kept only if
        // their trimmed form appears, ignoring case, in either text, with at most 200 sent.
        var terms = cfg.Dictionary.Concat(cfg.Replacements.Select(x => x.To)).Distinct(StringComparer.Ordinal).Where(x => !string.IsNullOrWhiteSpace(x) && (original.Contains(x.Trim(), StringComparison.OrdinalIgnoreCase) || rewrite.Contains(x.Trim(), StringComparison.OrdinalIgnoreCase))).Take(200).ToArray();
        var result = await AskAsync(new { original, rewrite, terms }, "rewrite", token);
        return result is null ? null : Decide(result);
    }

    /// <summary>Returns Jev's score that the source needs an edit.</summary>
    public async Task<double?> RouteAsync(Settings cfg, string source, CancellationToken token)
    {
        if (!Configured(cfg) || !Platform.LanguageDetection.CanUseEnglishVerifier(source, cfg.Languages)) return null;
        var result = await AskAsync(new { source }, "router", token);
        // Null when the request failed or no needs_edit score survived filtering.
        return result?.TryGetValue("needs_edit", out var needsEdit) == true ? needsEdit : null;
    }
}
