using System.Text.RegularExpressions;

namespace ValriNor.Core;

public static class RewriteGuard
{
    static readonly Regex Digits = TextUnicode.Re(@"[+-]?[0-9]+(?:[.,:/-][0-9]+)*");
    static readonly Regex ClockTime = TextUnicode.Re(@"(?i)(?<![0-9.:])([0-9]{1,2})(?::([0-9]{2}))?\s*(?:[ap]\.?\s?m\.?|o'clock)(?![\p{L}])");
    static readonly Regex LeadingListNumber = TextUnicode.Re(@"(?m)^[\t ]*[0-9]{1,2}[.)][\t ]+");
    static readonly Regex ListLine = TextUnicode.Re(@"(?mi)^[\t ]*(?:(?:[-•*]|[0-9]+[.)、])[\t ]+|(?:first(?:ly)?|second(?:ly)?|third(?:ly)?|fourth|fifth|sixth|seventh|eighth|ninth|tenth|premi[eè]rement|(?:deuxi|troisi|quatri|cinqui)[eè]mement|(?:item|number)[\t ]+(?:one|two|three|four|five|six|seven|eight|nine|ten))\b[\t ,:]*|第[一二三四五六七八九十百0-9０-９]+(?:[项項点點条條])?[\t 、，,：:]*|[一二三四五六七八九十]+是)");
    static readonly Regex ScopedLanguage = TextUnicode.Re(@"(?i)\b(?:if|unless|until|before|after|provided|except|when|only|not|never|without|cannot|no)\b|如果|只有|除非|只要|否[则則]|前提|倘若|假如|[不沒没無无別别]");
    static readonly Regex ConditionalLanguage = TextUnicode.Re(@"(?i)\b(?:if|unless|until|before|after|provided|except|when|only)\b|如果|只有|除非|只要|否[则則]|前提|倘若|假如");

    static int ContentCount(string text) => MeaningGuard.Tokens(text)
        .Count(t => t is not ("um" or "uh" or "uhm" or "umm" or "erm" or "hmm" or "呃" or "嗯"));

    static HashSet<int> SentenceStarts(string text)
    {
        var boundaries = new HashSet<int> { 0 };
        var spans = TextLiterals.Ranges(text);
        for (int i = 0; i < text.Length; i++)
        {
            // Terminators inside literal spans, such as a period in a quoted string, do not end a
            // sentence.
            if (spans.Any(r => r.Start <= i && i < r.End)) continue;
            var c = text[i];
            // ASCII terminators count only before whitespace or at the end, so "3.5" or "a.b" is
            // not split. CJK marks and newlines always count.
            bool terminal = "。！？；\n".Contains(c)
                || (".!?;".Contains(c) && (i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])));
            // Boundaries are recorded as content-token counts, not character offsets, so they line
            // up with the marker positions computed for the rewrite.
            if (terminal) boundaries.Add(ContentCount(text[..(i + 1)]));
        }
        return boundaries;
    }

    // Scoped words such as "if" or "no" combined with moved list markers may
    // change which facts a condition applies to. Without conditional language,
    // markers that only land on existing sentence starts are accepted.
    // Content-token counts ignore speech fillers when comparing marker positions.
    public static bool RequiresLayoutVerification(string raw, string rewritten)
    {
        // A marker's position is the number of content tokens before it. This lets raw and
        // rewritten text be compared even when wording width differs.
        int[] Positions(string text) => [.. ListLine.Matches(text).Select(m => ContentCount(text[..m.Index]))];

        var source = TextLiterals.Prose(raw);
        // Speech without any scoped word cannot have a condition's reach changed by layout.
        if (!ScopedLanguage.IsMatch(source)) return false;
        var before = Positions(raw);
        var after = Positions(rewritten);
        // No list in the rewrite, or markers at the same token positions as in the speech, leaves
        // scope unchanged.
        if (after.Length == 0 || before.SequenceEqual(after)) return false;
        if (before.Length == 0 && !ConditionalLanguage.IsMatch(source)
            && after.All(SentenceStarts(raw).Contains)) return false;
        return true;
    }

    static readonly Regex LaterNumberLabel = TextUnicode.Re(@"(?i)\b(?:number|step|item|part|phase|option|point)\s+(?:two|three|four|five|six|seven|eight|nine|ten)\b");
    static readonly Regex FirstNumberLabel = TextUnicode.Re(@"(?i)\b(?:number|step|item|part|phase|option|point)\s+one\b");
    static readonly Regex LaterOrdinalOpening = TextUnicode.Re(@"(?i)\A\W*(?:and\s+)?(?:the\s+)?(?:second|third|fourth|fifth)(?:ly)?\b");

    public static string[] NumericTokens(string text)
    {
        // Clock times and Latin-script digit sequences. Times are masked before
        // plain digits are extracted so an hour is not read twice.
        var found = new List<string>();
        var remaining = text;
        // Matches are walked from last to first so that splicing one out of the remaining text
        // never shifts the indices of earlier matches.
        foreach (var match in ClockTime.Matches(text).Reverse())
        {
            var hour = match.Groups[1].Value;
            var minute = match.Groups[2].Success ? match.Groups[2].Value : "00";
            // A bare hour and an hour with ":00" give the same token, so "3 pm" and "3:00 pm"
            // compare equal. "3:30 pm" yields "3:30".
            found.Add(minute == "00" ? hour : $"{hour}:{minute}");
            // The time is swapped for a space rather than removed, so digits on either side do not
            // merge into one number.
            remaining = remaining[..match.Index] + " " + remaining[(match.Index + match.Length)..];
        }
        found.AddRange(Digits.Matches(remaining).Select(m => m.Value));
        // Ordinal sort makes the result independent of match order, so token lists can be compared
        // directly.
        return [.. found.Order(StringComparer.Ordinal)];
    }

    public static string? BasicFailure(string raw, string rewritten)
    {
        if (string.IsNullOrWhiteSpace(rewritten))
            return LocalText.IsEmptyOrHesitationOnly(raw) ? null : "empty";
        // Dictated punctuation ("dot", "period") is formatting, not a literal, so
        // verify preservation against the converted form.
        var rawFormatted = TextLiterals.FormatSpokenAddresses(raw);
        if (!EmailAddresses.Preserved(rawFormatted, rewritten)) return "email";
        if (!TextLiterals.Preserved(rawFormatted, rewritten)) return "literal";
        if (!MixedLanguageGuard.Preserved(rawFormatted, rewritten)) return "mixed";
        var (missing, added) = NumberDifferences(rawFormatted, rewritten);
        if (missing.Length > 0 || added.Length > 0) return "numbers";
        return AddedBrackets(rawFormatted, rewritten).Length > 0 ? "brackets" : null;
    }

    // Leading list numbers written by the model are not facts when they run
    // 1, 2, 3, ... in order and every other figure still matches.
    public static bool OnlyUnspokenListNumbersDiffer(string raw, string rewritten)
    {
        // A labelled later step without a first one carries its number as payload.
        if (LaterNumberLabel.IsMatch(raw) && !FirstNumberLabel.IsMatch(raw)) return false;
        // Speech opening with a later ordinal carries its numerals as information.
        if (LaterOrdinalOpening.IsMatch(raw)) return false;
        // At least two model-written markers must run 1, 2, 3 before they are masked.
        var rewrittenMarkers = LeadingListNumber.Matches(rewritten)
            .Select(m => int.Parse(Regex.Match(m.Value, "[0-9]+").Value))
            .ToArray();
        // Markers must be exactly 1..n with n ≥ 2. A single "1." or a run such as 2, 3 is kept as
        // content.
        if (rewrittenMarkers.Length < 2 || !rewrittenMarkers.SequenceEqual(Enumerable.Range(1, rewrittenMarkers.Length)))
            return false;
        var (missing, added) = NumberDifferences(
            raw,
            LeadingListNumber.Replace(rewritten, ""));
        return missing.Length == 0 && added.Length == 0;
    }

    /// <summary>
    /// Best-fit comparison of figures: the speech is read both as transcribed and with corrections
    /// resolved. Each reading is checked against the rewrite, and a second time with list markers
    /// removed when they qualify. The first pairing with no difference returns empty arrays at
    /// once.
    /// </summary>
    public static (string[] Missing, string[] Added) NumberDifferences(string raw, string rewritten)
    {
        var formatted = TextLiterals.FormatSpokenAddresses(raw);
        var rewriteTokenSets = new List<string[]> { NumericTokens(rewritten) };
        var rewrittenMarkers = LeadingListNumber.Matches(rewritten)
            .Select(m => int.Parse(Regex.Match(m.Value, "[0-9]+").Value))
            .ToArray();
        // Spoken enumeration rendered as a contiguous numbered list may also be
        // compared with its leading markers removed.
        if (TextPolicy.HasSpokenEnumeration(formatted)
            && rewrittenMarkers.Length >= 2
            && rewrittenMarkers.SequenceEqual(Enumerable.Range(1, rewrittenMarkers.Length)))
            rewriteTokenSets.Add(NumericTokens(LeadingListNumber.Replace(rewritten, "")));
        // Literal transcription and an explicit replacement imply different source
        // figures; the assignment with the fewest differences wins.
        (string[] Missing, string[] Added)? best = null;
        foreach (var source in new[] { formatted, MeaningGuard.ResolveCorrections(formatted) })
        {
            foreach (var target in rewriteTokenSets)
            {
                var remaining = target.ToList();
                var missing = new List<string>();
                // Multiset match: each source token consumes one equal rewrite token. A figure
                // repeated in speech must therefore appear as many times in the rewrite.
                foreach (var token in NumericTokens(source))
                    if (!remaining.Remove(token)) missing.Add(token);
                // A figure written as digits is accepted when the speech says it in words.
                var spelled = SpokenNumbers.Values(source, true).ToList();
                // Rewrite figures left unmatched count as added only if no spoken-word number
                // accounts for them. Each spoken value is consumed once, so "two ... two" covers
                // at most two 2s.
                var added = remaining.Where(word => !spelled.Remove(SpokenNumbers.CanonicalDigits(word))).ToArray();
                if (best is null || missing.Count + added.Length < best.Value.Missing.Length + best.Value.Added.Length)
                    best = (missing.ToArray(), added);
                if (missing.Count == 0 && added.Length == 0) return ([], []);
            }
        }
        return best ?? ([], []);
    }

    // A bracket in the rewrite that the speech did not contain is fabrication.
    const string BracketCharacters = "【】「」『』〔〕〖〗[]{}<>";

    public static char[] AddedBrackets(string raw, string rewritten)
    {
        // Brackets from the speech are consumed one per occurrence, so a rewrite that repeats an
        // existing bracket more often still reports it.
        var remaining = raw.Where(BracketCharacters.Contains).ToList();
        return rewritten.Where(c => BracketCharacters.Contains(c) && !remaining.Remove(c)).Distinct().ToArray();
    }

    public static bool IsNearVerbatim(string raw, string rewritten) =>
        BasicFailure(raw, rewritten) is null && !RequiresLayoutVerification(raw, rewritten) &&
        NearVerbatim.Matches(TextLiterals.FormatSpokenAddresses(raw), rewritten);

    // A reply that reasons aloud and then ends on a separate PASS, after wording
    // that claims nothing was lost and not negating it, is a retracted finding.
    public static bool IsRetractedPass(string reply)
    {
        var answer = reply.Trim().TrimEnd('.', '!', '。', ' ', '\t', '\r', '\n');
        // A plain PASS reply is not a retraction. The text must end in PASS with reasoning before
        // it.
        if (!answer.EndsWith("PASS", StringComparison.Ordinal) || IsPass(answer)) return false;
        var body = answer[..^4].TrimEnd(' ', '\t');
        // PASS must stand apart after punctuation or a line break. "...TOPASS" or "it is a PASS"
        // inline does not qualify.
        if (body.Length == 0 || !"\r\n.;:!?。；：！？—".Contains(body[^1])) return false;
        // Needs a no-loss claim ("retained", "no change") and no negation of preservation such as
        // "wasn't preserved" anywhere in the reply.
        return TextUnicode.Re(@"(?i)\b(?:wait|no loss|no change|is preserved|are preserved|retained|is kept|still there)\b").IsMatch(answer)
            && !TextUnicode.Re(@"(?i)\b(?:not|never|isn[’']t|aren[’']t|wasn[’']t|weren[’']t)\s+(?:(?:been|being|still|really|fully)\s+)?(?:preserved|retained|kept|there)\b").IsMatch(answer);
    }

    /// <summary>
    /// Case-insensitive here, unlike the ordinal PASS check in IsRetractedPass.
    /// </summary>
    public static bool IsPass(string reply) => reply.Trim().ToUpperInvariant().TrimEnd('.', '!', '。') == "PASS";
}
