/*
 * Turns a raw dictation transcript into the text to be typed, either by translating it or by
 * cleaning it up according to the configured mode. ProcessAsync first prepares the transcript and
 * splits it into sections. In Full mode, each section goes through ProcessPieceAsync, which races
 * a Full rewrite, a Light rewrite and an optional Jev routing request. Failed sections fall back
 * to local cleanup or the original wording. The joined result is checked for spoken addresses and
 * mixed language, laid out, and passed through Finish. VerifyAsync judges a candidate against its
 * source with a model verifier, raced by Jev in Full mode; the chat client and Jev verifier are
 * the only state the methods share.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValriNor.Providers;

namespace ValriNor.Core;

public sealed partial class TextPipeline
{
    private ChatClient chat;
    /// <summary>
    /// Consulted only where its Configured check passes: it races the model verifier in Full mode
    /// and can route a Full-mode section to local cleanup.
    /// </summary>
    private readonly JevVerifier jevVerifier;

    public TextPipeline(ChatClient chat, KeyStore keys, JevVerifier? jev = null)
    {
        this.chat = chat;
        jevVerifier = jev ?? new JevVerifier(keys);
    }

    /// <summary>
    /// The prompt file is read from the Prompts folder beside the executable on every call, and
    /// CRLF becomes LF so text later added with \n does not mix line endings.
    /// </summary>
    public static string Prompt(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Prompts", name + ".txt")).Replace("\r\n", "\n", StringComparison.Ordinal);
    public static string ApplyReplacements(string text, IEnumerable<Replacement> replacements) => TextReplacements.Apply(text, replacements);
    public static string LocalCleanup(string raw, AppCategory category, IEnumerable<string>? languages = null) => LocalText.Clean(raw, category, true, languages);
    public static IEnumerable<string> Sections(string text, int maximum = 1800) => TextSections.Split(text, maximum);
    /// <summary>
    /// True exactly when the basic rewrite guard returns null for this pair, meaning it found no
    /// failure.
    /// </summary>
    public static bool LiteralGuard(string original, string candidate) => RewriteGuard.BasicFailure(original, candidate) is null;

    // A cleanup model is instructed to answer with nothing but the corrected
    // transcript inside <output></output>. Extract that part and drop any tags
    // it leaked, otherwise the tags themselves would be typed into the target.
    private static string ModelBody(string raw)
    {
        var text = raw.Trim();
        var open = text.IndexOf("<output>", StringComparison.Ordinal);
        var close = text.IndexOf("</output>", StringComparison.Ordinal);
        // 8 is the length of "<output>"; the span is cut only when a closing tag follows the
        // opening one, so a reply without a complete pair is kept whole.
        if (open >= 0 && close > open) text = text[(open + 8)..close].Trim();
        // 12 and 13 are the lengths of the opening and closing transcript tags, which are removed
        // only at the very start or end.
        if (text.StartsWith("<transcript>", StringComparison.Ordinal)) text = text[12..];
        if (text.EndsWith("</transcript>", StringComparison.Ordinal)) text = text[..^13];
        // Each pair is tried in order and strips one layer, so "\"`hi`\"" becomes `hi` and then
        // hi; the length check keeps a reply made only of the two quote characters.
        foreach (var (start, end) in new[] { ("\"", "\""), ("“", "”"), ("`", "`") })
            if (text.Length > 2 && text.StartsWith(start, StringComparison.Ordinal) && text.EndsWith(end, StringComparison.Ordinal)) text = text[1..^1];
        return text.Trim();
    }

    /// <summary>
    /// Cleanup replies pass through body extraction, removal of tags leaked relative to the
    /// transcript, spoken-address formatting, then Chinese normalization.
    /// </summary>
    private static string ModelText(string raw, string transcript) => TextLiterals.NormalizeChinese(TextLiterals.FormatSpokenAddresses(RewriteRepair.StripLeakedTags(ModelBody(raw), transcript)));

    /// <summary>
    /// Outcome of one section rewrite: a null Text means no rewrite was accepted, ProviderFailed
    /// marks a failed request, and Routed marks local cleanup chosen by Jev's routing score.
    /// </summary>
    private sealed record Attempt(string? Text, bool UsedModel, bool ProviderFailed = false, bool Routed = false);

    /// <summary>
    /// Returns the verdict and an optional corrected span; a verdict that comes from Jev never
    /// carries a span, and model failures surface as exceptions unless Jev supplies a verdict.
    /// </summary>
    private async Task<(bool Verified, string? Corrected)> VerifyAsync(string source, string candidate, Settings cfg, RewriteMode mode, bool interactive, CancellationToken token)
    {
        // Both verifiers share this source so the finally block can stop whichever request lost
        // the race.
        using var requests = CancellationTokenSource.CreateLinkedTokenSource(token);
        var model = ModelVerificationAsync();

        // Jev races the model verifier in Full mode only. A verdict from Jev
        // that arrives first decides; if the model request fails, Jev's
        // verdict is used instead. Light keeps the single model verifier.
        var jevCheck = mode == RewriteMode.Full && jevVerifier.Configured(cfg) ? jevVerifier.VerifyAsync(cfg, source, candidate, requests.Token) : null;
        try
        {
            if (jevCheck is null) return await model;
            // Jev finished first: a non-null verdict is returned at once, while a null one gives
            // no decision and the model's answer is awaited instead.
            if (ReferenceEquals(await Task.WhenAny(model, jevCheck), jevCheck)) return await jevCheck is { } fast ? (fast, null) : await model;
            try { return await model; }
            catch when (!token.IsCancellationRequested)
            {
                // Reached only when the model threw and the caller did not cancel; if Jev also has
                // no verdict, the model's exception is rethrown, and an exception from Jev
                // replaces it.
                if (await jevCheck is { } retry) return (retry, null);
                throw;
            }
        }
        finally
        {
            // Cancelling stops the losing request; the awaits below swallow its outcome so no
            // faulted task goes unobserved, and both end before the linked source is disposed.
            requests.Cancel();
            try { await model; } catch { }
            if (jevCheck is not null) try { await jevCheck; } catch { }
        }

        // Builds the verifier prompt, sends source, candidate and protected terms as JSON, and
        // reads the verified and corrected fields from the reply.
        async Task<(bool, string?)> ModelVerificationAsync()
        {
        // An empty candidate for a source that is empty or only hesitation is judged with the
        // verify-nothing prompt; otherwise the prompt follows the mode.
        string system = Prompt(candidate == "" && LocalText.IsEmptyOrHesitationOnly(source, cfg.Languages) ? "verify-nothing" : mode == RewriteMode.Full ? "verify-full" : "verify-light");
        // Ordinal replacement on the exact mode line, so any prompt without that text is left
        // unchanged.
        system = system.Replace("Mode: verify-light", "Mode: verify-light\nThe supplied rule-based wording differences are intentional cleanup. Judge whether each rule target is acceptable in formal prose, without reacting to retained words the rule explicitly preserved.", StringComparison.Ordinal);
        // In Portugal Portuguese "É um aplicativo na phone" is normal
        // spoken/written code-switching, never Brazil "no celular".
        if (source.Contains("phone", StringComparison.OrdinalIgnoreCase) && candidate.Contains("celular", StringComparison.OrdinalIgnoreCase))
            system += "\nPermit Portugal Portuguese code-switching 'na phone' and spelling 'telemóvel'. Reject only when that preserves English while changing the meaning.";
        // Full mode asks for a span only when it can be copied safely and otherwise for a false
        // verdict; Light asks for the transcript span to retype.
        string repairGuidance = mode == RewriteMode.Full
            ? "\nWhen unsafe, identify one corrected span. If that complete span can be safely copied into the user's candidate, quote it exactly in corrected; otherwise return null. Do not use corrected as a substitute for unsafe meaning: if you reject without returning a reliable span, set verified to false because the candidate inverts or misstates the source."
            : "\nWhen a change is unsafe, return corrected as the exact contiguous transcript span from the candidate to retype; return null only if that span cannot be identified.";
        // The guidance goes right after the JSON output instruction; a prompt without that exact
        // sentence gets no guidance.
        system = system.Replace("Output ONLY JSON: {\"verified\":true,\"corrected\":null}", "Output ONLY JSON: {\"verified\":true,\"corrected\":null}" + repairGuidance, StringComparison.Ordinal);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(requests.Token);
        // Linked to requests, so this limit, a Jev win or caller cancellation all stop the call: 7
        // seconds when interactive, 20 otherwise.
        limit.CancelAfter(interactive ? TimeSpan.FromSeconds(7) : TimeSpan.FromSeconds(20));
        // A hedge delay is passed only for interactive calls with HedgeSlowRequests on; otherwise
        // null is passed.
        TimeSpan? hedge = interactive && cfg.HedgeSlowRequests ? TimeSpan.FromSeconds(1.2) : null;
        try
        {
            // Dictionary terms are joined with every replacement target, without duplicates and in
            // first-seen order. For example, ["Kubernetes"] plus targets "K8s" and "Kubernetes"
            // gives ["Kubernetes","K8s"].
            var json = JsonSerializer.Serialize(new { source, candidate, dictionary = cfg.Dictionary.Concat(cfg.Replacements.Select(x => x.To)).Distinct().ToArray() });
            var reply = await HedgedRequest.RunAsync(hedge, callToken => chat.CompleteAsync(cfg, system, json, callToken, 40, true), limit.Token);
            // A reply beginning with a brace is parsed directly; invalid JSON there becomes a
            // FormatException through the outer catch.
            if (reply.TrimStart().StartsWith('{'))
            {
                var probe = JsonSerializer.Deserialize<VerificationProbe>(reply);
                return (probe.verified, probe.corrected);
            }
            // Some models prepend chain-of-thought wrapped in <think></think>
            // or an unrelated preamble before the JSON verdict. Remove an open
            // or closed reasoning preamble, then parse the verdict only if it
            // itself starts a JSON object. Without this the whole attempt was
            // discarded and a correct candidate fell back to a local rule.
            try
            {
                // A reasoning block that opens but never closes loses everything up to and
                // including its tag, so a verdict after it can still be found.
                if (reply.Contains("<think>", StringComparison.OrdinalIgnoreCase) && !reply.Contains("</think>", StringComparison.OrdinalIgnoreCase))
                    reply = reply[(reply.IndexOf("<think>", StringComparison.OrdinalIgnoreCase) + "<think>".Length)..];
                reply = System.Text.RegularExpressions.Regex.Replace(reply, "<think>.*?</think>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Parsing starts at the first brace, so "Verdict:
                // {\"verified\":true,\"corrected\":null}" yields (true, null); any text after the
                // object makes deserialization throw, which ends in the FormatException below.
                var objectStart = reply.IndexOf('{');
                if (objectStart >= 0)
                {
                    var probe = JsonSerializer.Deserialize<VerificationProbe>(reply[objectStart..]);
                    return (probe.verified, probe.corrected);
                }
            }
            catch (JsonException) { }
            // Reached when no brace remains or the extracted object did not parse.
            throw new FormatException("Verifier did not return strict JSON");
        }
        catch (JsonException ex) { throw new FormatException("Verifier returned invalid JSON", ex); }
        }
    }

    /// <summary>
    /// Shared last step of every cleanup path: all categories get normalization and quote handling.
    /// Lists, list intros and sign-offs are laid out except in terminals and chats. Configured
    /// replacements run last, so they apply to the laid-out text.
    /// </summary>
    private static string Finish(string text, string transcript, Settings cfg, AppCategory category)
    {
        var normalized = LocalText.FinalQuotes(LocalText.Normalize(text, cfg.CjkSpacing, category is AppCategory.Terminal or AppCategory.Chat, false), transcript, category);
        var result = category is AppCategory.Terminal or AppCategory.Chat ? normalized : TextLayout.SignOff(TextLayout.SeparateListIntro(TextLayout.Lists(normalized)));
        return ApplyReplacements(result, cfg.Replacements);
    }

    /// <summary>
    /// Decides whether a prepared source may skip the model and go straight to local cleanup; any
    /// mode other than Full or Light returns false.
    /// </summary>
    public static bool FastPath(string source, Settings cfg, AppCategory category)
    {
        // When the language policy forbids removing words, no shortcut is taken.
        if (!CleanupLanguagePolicy.PermitsWordRemoval(source, cfg.Languages)) return false;
        // Full skips only short clean text: the skip setting is on, there are no custom or rewrite
        // instructions, there are at most 15 estimated tokens, and nothing needs rewriting.
        if (cfg.Mode == RewriteMode.Full)
            return cfg.SkipCleanShortText && cfg.CustomInstructions.Trim().Length == 0 && cfg.RewriteInstructions.Trim().Length == 0 && TextPolicy.TokenEstimate(source) <= 15 && !TextPolicy.NeedsRewrite(source, category, cfg.CjkSpacing, cfg.SpokenCommands);
        // Very short text counts Han characters plus whitespace-separated words. "ok thanks"
        // counts 2 with 9 text elements and passes if it has no enumeration, while "好的谢谢" counts 4
        // Han plus 1 word, which is 5, and fails. The second branch skips text that needs no
        // model.
        return cfg.Mode == RewriteMode.Light && ((cfg.SkipVeryShortText && source.EnumerateRunes().Count(TextUnicode.IsHan) + Regex.Matches(source, @"\S+").Count <= 3 && StringInfo.ParseCombiningCharacters(source).Length <= 12 && !TextPolicy.HasExplicitEnumeration(source)) ||
            (cfg.SkipCleanShortText && !TextPolicy.NeedsModel(source, cfg.CjkSpacing, cfg.SpokenCommands)));
    }

    /// <summary>
    /// Returns the text to type, a status message, whether a model was used and, after sectioned
    /// cleanup, whether a provider failed.
    /// </summary>
    public async Task<RewriteResult> ProcessAsync(string raw, Settings cfg, AppCategory category, bool translation, Action<string> status, CancellationToken token, bool allowFastPath = true, string? precedingText = null, bool allowRepair = true)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new("", "No speech detected", false);
        if (translation)
        {
            // Translation formats spoken addresses but applies no configured replacements, then
            // translates the sections one after another.
            var transcript = TextLiterals.FormatSpokenAddresses(raw);
            var translated = new List<string>();
            var target = TranslationLanguage.Find(cfg.TranslationLanguage);
            foreach (var piece in Sections(transcript))
            {
                async Task<string> Draft(bool retry)
                {
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Only this 15-second limit expiring becomes a TimeoutException; cancellation
                    // by the caller propagates unchanged.
                    limit.CancelAfter(TimeSpan.FromSeconds(15));
                    // The size argument is three per text element plus 300, kept between 300 and
                    // 16000. A 100-element section gives 600, and a 6000-element one gives 18300,
                    // capped to 16000.
                    try { return TextLiterals.FormatSpokenAddresses(ModelBody(await chat.CompleteAsync(cfg, TranslationPrompts.System(target, cfg.KeywordHints, retry), TranslationPrompts.User(piece), limit.Token, Math.Min(16000, Math.Max(300, StringInfo.ParseCombiningCharacters(piece).Length * 3 + 300))))); }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("Translation did not finish. Your recording is saved for retry."); }
                }
                var output = await Draft(false);
                // A draft with problems or lost values is drafted once more with retry set;
                // failures of that second draft throw instead of retrying again.
                if (TranslationGuard.Problems(output, piece, target).Length > 0 || !TranslationGuard.PreservesValues(output, piece, target, cfg.KeywordHints))
                {
                    // Checked between drafts so a cancelled operation sends no second request.
                    token.ThrowIfCancellationRequested();
                    output = await Draft(true);
                    if (TranslationGuard.Problems(output, piece, target).Length > 0) throw new InvalidDataException("Translation into " + target.Name + " kept Portuguese spelling after a retry. The recording was kept.");
                    if (!TranslationGuard.PreservesValues(output, piece, target, cfg.KeywordHints)) throw new InvalidDataException("Translation could not preserve the complete input. The recording was kept.");
                }
                // Every section must keep its email addresses, and an empty translation is
                // accepted only for a section that is empty or only hesitation.
                if (!EmailAddresses.Preserved(piece, output) || (string.IsNullOrWhiteSpace(output) && !LocalText.IsEmptyOrHesitationOnly(piece))) throw new InvalidDataException("Translation could not preserve the complete input. The recording was kept.");
                translated.Add(output);
            }
            return new(string.Join(" ", translated), $"Translated to {target.Native}", true);
        }
        // None mode returns the raw transcript untouched.
        if (cfg.Mode == RewriteMode.None) return new(raw, "Original transcription", false);
        // Spoken addresses and configured replacements are plain text. Fix
        // them first so a named Dictionary entry can be protected as-is and the
        // local or model rewrite then polishes the result.
        var source = TextLiterals.FormatSpokenAddresses(ApplyReplacements(raw, cfg.Replacements));
        // Local mode cleans up without a model.
        if (cfg.Mode == RewriteMode.Local) return new(Finish(LocalText.Clean(source, category, cfg.CjkSpacing, cfg.Languages), source, cfg, category), "Local cleanup", false);
        // When FastPath approves and the caller allows it, the Local cleanup route is reused with
        // its own status text.
        if (allowFastPath && FastPath(source, cfg, category)) return new(Finish(LocalText.Clean(source, category, cfg.CjkSpacing, cfg.Languages), source, cfg, category), "Clean dictation, no rewrite request", false);
        // Sections are rewritten in order, so each can receive the previous output as context.
        var pieces = Sections(source).ToArray();
        var outputs = new List<string>();
        // Indices of outputs that count as accepted rewrites when the sections
        // are joined again.
        var accepted = new HashSet<int>();
        // Set when any attempt called a model, even one whose text was later discarded.
        bool used = false;
        bool fallback = false;
        // Once set, later sections send no model requests and fall back locally.
        bool providerFailed = false;
        bool routed = false;
        for (int index = 0; index < pieces.Length;)
        {
            token.ThrowIfCancellationRequested();
            status("Polishing your words…");
            // The first section gets the caller's preceding text; a later one gets the previous
            // output only when it continues the same paragraph.
            string? preceding = index == 0 ? precedingText : outputs.Count > 0 && !TextSections.StartsParagraph(index, pieces) ? outputs[^1] : null;
            // A section that starts a new paragraph needs no preceding output as
            // context, so it runs together with the one before it. After a
            // provider failure the remaining sections skip the model.
            int count = !providerFailed && index + 1 < pieces.Length && TextSections.StartsParagraph(index + 1, pieces) ? 2 : 1;
            // Task.WhenAll keeps request order, so results line up with pieces[index] and
            // pieces[index + 1], and only the first gets context. After a provider failure, one
            // synthetic failed attempt, marked as fallen back, stands in.
            var results = providerFailed ? new[] { (new Attempt(null, false, true), true) } : await Task.WhenAll(Enumerable.Range(index, count).Select(i => ProcessPieceAsync(pieces[i], i == index ? preceding : null)));
            foreach (var (attempt, fellBack) in results)
            {
                var piece = pieces[index++];
                // A failure recorded by the first result of this same pair makes the second be
                // treated as failed too.
                var effectiveAttempt = providerFailed ? new Attempt(null, false, true) : attempt;
                used |= attempt.UsedModel;
                fallback |= fellBack;
                routed |= attempt.Routed;
                // In Full mode, text counts as accepted only when it did not fall back to Light,
                // while Light text is always accepted. Without text, Full uses FullFallback and
                // other modes keep the section as spoken.
                if (effectiveAttempt.Text != null) { outputs.Add(effectiveAttempt.Text); if (cfg.Mode != RewriteMode.Full || !fellBack) accepted.Add(outputs.Count - 1); }
                else { outputs.Add(cfg.Mode == RewriteMode.Full ? LocalText.FullFallback(piece, category, cfg.CjkSpacing, cfg.Languages) : piece); fallback = true; providerFailed |= effectiveAttempt.ProviderFailed; }
            }
        }
        var rawOutput = TextSections.Join(outputs, pieces, accepted);
        // Cleanup must not delete or edit any spoken address. If the rewrite
        // weakens one, use local output rather than emitting a misleading
        // partial address or mail link.
        if (!TextLiterals.Preserved(source, rawOutput) || !MixedLanguageGuard.Preserved(source, rawOutput))
        {
            // Full replaces every section with FullFallback and marks none accepted; Light returns
            // the prepared source.
            rawOutput = cfg.Mode == RewriteMode.Full ? TextSections.Join(pieces.Select(p => LocalText.FullFallback(p, category, cfg.CjkSpacing, cfg.Languages)).ToArray(), pieces, new HashSet<int>()) : source;
            fallback = true;
        }
        bool customGuidance = !string.IsNullOrWhiteSpace(cfg.RewriteInstructions) || !string.IsNullOrWhiteSpace(cfg.CustomInstructions);
        // Only a Full rewrite without custom guidance gets paragraph breaks;
        // terminals and chats keep a single block.
        bool paragraphs = cfg.Mode == RewriteMode.Full && !customGuidance && category is not (AppCategory.Terminal or AppCategory.Chat);
        // Email gets a different paragraph flag from other categories.
        if (paragraphs) rawOutput = TextLayout.Paragraphs(rawOutput, category != AppCategory.Email, source, !customGuidance);
        // Status priority: any fallback first, then Jev routing, worded as local cleanup for a
        // single section, then the mode's normal message.
        return new(Finish(rawOutput, source, cfg, category), fallback ? cfg.Mode == RewriteMode.Full ? "A rewrite could not be verified; checked Light or local cleanup was kept." : "A Light rewrite could not be verified; the original transcript was kept." : routed ? pieces.Length == 1 ? "Local cleanup selected by Jev" : "Full cleanup with Jev routing" : cfg.Mode == RewriteMode.Full ? "Full rewrite, meaning checked" : "Light cleanup, wording checked", used, providerFailed);

        // Light mode rewrites each section once. Full mode races a Full and a
        // Light rewrite, plus Jev routing where eligible: a verified Full result
        // wins, a confident Jev route picks local cleanup, and otherwise the
        // Light result is kept as a fallback.
        async Task<(Attempt Attempt, bool Fallback)> ProcessPieceAsync(string piece, string? preceding)
        {
            // Outside Full mode a section gets one Light rewrite with the caller's token and
            // repair always allowed, and it never counts as a fallback.
            if (cfg.Mode != RewriteMode.Full) return (await TryRewriteAsync(piece, cfg, category, RewriteMode.Light, status, token, preceding, allowRepair: true), false);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Both rewrites start together; the second-to-last argument is true only when the
            // transcript is a single section.
            var full = TryRewriteAsync(piece, cfg, category, RewriteMode.Full, status, limit.Token, preceding, pieces.Length == 1, allowRepair);
            var light = TryRewriteAsync(piece, cfg, category, RewriteMode.Light, status, limit.Token, preceding, pieces.Length == 1, allowRepair);
            // Routing runs only when Jev is configured and the section is eligible.
            var route = jevVerifier.Configured(cfg) && JevVerifier.RoutingEligible(cfg, piece, category, preceding) ? jevVerifier.RouteAsync(cfg, piece, limit.Token) : null;
            var candidates = new List<Task> { full, light };
            if (route != null) candidates.Add(route);
            Attempt? finishedFull = null, finishedLight = null;
            try
            {
                while (candidates.Count > 0)
                {
                    // Handles whichever racer finishes first; an exception from a rewrite or the
                    // route propagates out of the loop.
                    var done = await Task.WhenAny(candidates); candidates.Remove(done);
                    if (done == full)
                    {
                        finishedFull = await full;
                        // A Full result with text wins immediately, even while Light is still
                        // running.
                        if (finishedFull.Text is not null) return (finishedFull, false);
                    }
                    else if (done == light) finishedLight = await light;
                    else
                    {
                        var routeScore = await route!;
                        // A score of 0.12 or less picks local cleanup without a model: 0.1 ends
                        // the race, while 0.5 is ignored and the rewrites are awaited.
                        if (routeScore is <= 0.12) return (new(LocalText.Clean(piece, category, cfg.CjkSpacing), false, false, true), false);
                    }
                    // Once both rewrites are done and Full gave no text, Light's text, possibly
                    // null, is returned as a fallback. It reports a provider failure only if both
                    // failed, and a model use if either used one.
                    if (finishedFull is not null && finishedLight is not null) return (new(finishedLight.Text, finishedFull.UsedModel || finishedLight.UsedModel, finishedFull.ProviderFailed && finishedLight.ProviderFailed, false), true);
                }
                // The loop returns once both rewrites have finished, so this is hit only if the
                // candidates run out before that.
                throw new InvalidOperationException("Cleanup requests ended without a result.");
            }
            finally
            {
                // Cancelling stops requests still running, and the awaits swallow their outcomes
                // before the linked source is disposed.
                limit.Cancel();
                try { await full; } catch { }
                try { await light; } catch { }
                try { if (route != null) await route; } catch { }
            }
        }
    }
}
