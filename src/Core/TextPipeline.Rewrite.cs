using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

public sealed partial class TextPipeline
{
    /// <summary>
    /// The single-brace parameters ("{name}") the bundled rewrite prompt holds; an edited prompt
    /// must keep each of them.
    /// </summary>
    public static IReadOnlyList<string> TemplateTokens()
    {
        try { return [.. Regex.Matches(Prompt("full-rewrite"), @"(?<!\{)\{([A-Za-z_]+)\}(?!\})").Select(m => m.Groups[1].Value).Distinct(StringComparer.Ordinal)]; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The template parameters an edited prompt has dropped, in the bundled prompt's order.</summary>
    public static IReadOnlyList<string> MissingTemplateParameters(string text) =>
        [.. TemplateTokens().Where(token => !text.Contains("{" + token + "}", StringComparison.Ordinal))];

    /// <summary>
    /// One rewrite of one section in the given mode. The model's draft is accepted when the local
    /// guards pass and, unless it is near verbatim, the verifier agrees; otherwise the problems
    /// found are sent back once for repair, and the repair must pass the same checks. A null text
    /// means the section falls back; ProviderFailed means a request could not be completed.
    /// </summary>
    private async Task<Attempt> TryRewriteAsync(string piece, Settings cfg, AppCategory category, RewriteMode mode, Action<string> status, CancellationToken token, string? preceding, bool interactive = true, bool allowRepair = true)
    {
        bool used = false;
        // The token limit follows the translation's: three times the text elements plus 300,
        // clamped to 300..16000.
        int limitTokens = Math.Min(16000, Math.Max(300, StringInfo.ParseCombiningCharacters(piece).Length * 3 + 300));
        string system = RewritePrompts.System(cfg, mode, category);
        try
        {
            async Task<string> Complete(string systemText, string user, bool hedged)
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                limit.CancelAfter(interactive ? TimeSpan.FromSeconds(20) : TimeSpan.FromSeconds(60));
                // Only a short interactive Full request is hedged, after 2.5 seconds.
                TimeSpan? hedge = hedged && interactive && mode == RewriteMode.Full && cfg.HedgeSlowRequests ? TimeSpan.FromSeconds(2.5) : null;
                try
                {
                    var reply = await HedgedRequest.RunAsync(hedge, callToken => chat.CompleteAsync(cfg, systemText, user, callToken, limitTokens), limit.Token);
                    used = true;
                    return ModelText(reply, piece);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("The rewrite did not finish in time."); }
            }

            // The verifier is skipped for a near-verbatim draft: always in Light mode, and in Full
            // mode when the user chose to skip it. A verifier reply that isn't JSON counts as a
            // rejection without a correction.
            async Task<(bool Verified, string? Corrected)> Check(string text)
            {
                if ((mode == RewriteMode.Light || cfg.SkipVerifierWhenVerbatim) && RewriteGuard.IsNearVerbatim(piece, text)) return (true, null);
                status("Checking your words…");
                try { return await VerifyAsync(piece, text, cfg, mode, interactive, token); }
                catch (FormatException) { return (false, null); }
            }

            var candidate = await Complete(system, RewritePrompts.User(piece, cfg, preceding), true);
            var basic = RewriteGuard.BasicFailure(piece, candidate);
            string? verdict = null;
            if (basic is null)
            {
                var meaning = MeaningGuard.Evaluate(piece, candidate, cfg.GuardThreshold);
                // A dropped word that reads as a false start may still be cleared by the verifier.
                if (meaning.Accepted || meaning.CanVerifyFalseStart)
                {
                    var (verified, corrected) = await Check(candidate);
                    if (verified) return new(candidate, true);
                    // The verifier's span becomes a quoted objection the repair can act on.
                    if (!string.IsNullOrWhiteSpace(corrected)) verdict = "fact: \"" + corrected.Trim() + "\"";
                }
            }
            if (!allowRepair) return new(null, used);
            var problems = RewriteRepair.Problems(piece, candidate, basic!, verdict!);
            if (problems.Length == 0) return new(null, used);
            status("Repairing the rewrite…");
            var repaired = await Complete(system + "\n\n" + Prompt("repair").TrimEnd('\n'), RewriteRepair.User(piece, candidate, problems), false);
            // The repair must not bring in a new defect, must pass the local guards and must be
            // verified like a first draft.
            if (RewriteRepair.Defect(repaired, candidate, piece) is not null || RewriteGuard.BasicFailure(piece, repaired) is not null ||
                !MeaningGuard.Evaluate(piece, repaired, cfg.GuardThreshold).Accepted) return new(null, used);
            return (await Check(repaired)).Verified ? new(repaired, used) : new(null, used);
        }
        catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or TimeoutException or InvalidOperationException or InvalidDataException or IOException or KeyNotFoundException or System.Text.Json.JsonException)
        {
            return new(null, used, true);
        }
    }
}
