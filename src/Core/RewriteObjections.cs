using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>
/// Reads a reviewer's objection to a rewrite by what it names. A drop
/// objection is weighed against the transcript and the rewrite: a quoted
/// claim that still reads in the rewrite does not count as missing.
/// </summary>
public static class RewriteObjections
{
    private static readonly HashSet<string> SubjectPronouns =
    [
        "i", "we", "you", "he", "she", "they", "it", "je", "tu", "il", "elle",
        "nous", "vous", "on",
    ];

    /// <summary>
    /// Times, dates and quantities. A span holding one of these must be
    /// answered by a restart that holds one too.
    /// </summary>
    private static readonly HashSet<string> ValueWords =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen",
        "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety",
        "hundred", "thousand", "million", "billion", "once", "twice", "thrice", "half", "dozen",
        "first", "second", "third",
        "monday", "tuesday", "wednesday", "thursday", "friday", "saturday", "sunday",
        "today", "tomorrow", "tonight", "yesterday", "morning", "afternoon", "evening", "night",
        "noon", "midnight", "week", "weekend", "weeks", "month", "months", "year", "years",
        "day", "days", "hour", "hours", "minute", "minutes", "am", "pm",
        "january", "february", "march", "april", "may", "june", "july", "august", "september",
        "october", "november", "december",
        "零", "〇", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十", "百", "千", "万", "两", "兩",
        "天", "周", "週", "月", "年", "号", "號", "点", "點",
    ];

    /// <summary>
    /// Labels of objections about the form of the rewrite rather than a
    /// dropped claim; such an objection is never read as a drop.
    /// </summary>
    private static readonly HashSet<string> FormKinds =
    [
        "request", "question", "intent", "translated", "added", "answered", "guess",
    ];

    private static readonly HashSet<string> HanNegations =
    [
        "不", "没", "沒", "无", "無", "未", "别", "別",
    ];

    /// <summary>
    /// Words an objection's frame (the text outside its quotes) may consist
    /// of without naming any content of its own.
    /// </summary>
    private static readonly HashSet<string> ObjectionFrameWords =
    [
        "fail", "condition", "missing", "point", "fact", "hedge", "request", "scope",
        "limitation", "negation", "link", "question", "dropped", "omitted", "removed",
        "lost", "deleted", "was", "is", "are", "has", "have", "been", "the", "a", "an",
        "from", "in", "rewrite", "rewritten", "not", "kept", "included", "preserved",
        "clause", "phrase", "word", "words",
    ];

    private static readonly HashSet<string> ClauseStopWords =
    [
        "a", "an", "the", "to", "of", "and", "or", "but", "in", "on", "at", "for", "with",
        "it", "is", "are", "was", "were", "be", "i", "we", "you", "he", "she", "they", "me",
        "us", "him", "her", "them", "my", "our", "your", "his", "their", "its", "this", "that",
        "then", "so", "do", "does", "did", "have", "has", "had", "will", "would", "can",
        "could", "should", "if", "unless", "when", "just", "de", "la", "le", "les", "un",
        "une", "et", "je", "tu", "il", "elle", "nous", "vous", "ici", "ll", "re", "ve",
    ];

    /// <summary>
    /// Kinds read as asking for the rewrite to restore a claim.
    /// </summary>
    private static readonly HashSet<string> DropKinds =
        ["missing point", "missing", "dropped", "hedge", "limitation", "condition", "negation"];

    /// <summary>
    /// Frame words that complain about a changed form rather than a drop.
    /// </summary>
    private static readonly HashSet<string> FormChangeWords =
    [
        "add", "adds", "added", "adding", "insert", "inserted", "invent", "invented", "extra",
        "became", "become", "becomes", "turned", "turns", "instead", "changed", "changes",
        "replaced", "reworded", "rephrased", "paraphrased", "command", "imperative", "statement",
        "formal", "softened", "strengthened", "weakened", "moved", "reordered", "translated",
        "answered", "opposite", "reversed", "request", "question", "intent", "rendu", "made",
        "flip", "flips", "flipped", "flipping", "swap", "swaps", "swapped", "wrong", "different",
        "differs", "invert", "inverts", "inverted", "negated", "affirmative", "misattributed",
        "attached", "reattached", "applies", "applied", "shifted",
    ];

    private static readonly HashSet<string> QuoteFillers = ["like", "what", "mean", "just"];

    /// <summary>
    /// Words that carry the form of a clause (modality, person, condition);
    /// a quote holding one is not matched without its stop words.
    /// </summary>
    private static readonly HashSet<string> FormWords =
    [
        "can", "could", "would", "will", "should", "shall", "may", "might", "must", "do",
        "does", "did", "have", "has", "had", "is", "are", "was", "were", "if", "unless",
        "when", "whether", "or", "nor", "i", "we", "you", "he", "she", "they", "me", "us",
        "him", "her", "them",
    ];

    public static string[] Quotes(string reply) =>
        [.. QuotedSpan.Matches(reply).Select(m =>
            m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value.Trim())];

    private static bool Same(string a, string b) =>
        a == b || MeaningGuard.Lemmas(a).Overlaps(MeaningGuard.Lemmas(b));

    private static string[] ClauseWords(string text) =>
        [.. MeaningGuard.Tokens(text).Where(t =>
            !ClauseStopWords.Contains(t) && !MeaningGuard.FillerTokens.Contains(t) &&
            (t.Length > 1 || TextUnicode.HasHan(t)))];

    private static bool Value(string word) =>
        ValueWords.Contains(word) || (word.Length > 0 && word.All(char.IsNumber));

    /// <summary>
    /// Pairs of positions of a longest common subsequence of the two word
    /// lists, matched through <see cref="Same"/>.
    /// </summary>
    private static List<(int span, int restart)> Alignment(string[] left, string[] right)
    {
        // Table filled from the ends backwards: lengths[i, j] is the longest common subsequence of
        // left[i..] and right[j..], so the extra row and column stay zero and end the recurrence.
        var lengths = new int[left.Length + 1, right.Length + 1];
        for (var i = left.Length - 1; i >= 0; i--)
        {
            for (var j = right.Length - 1; j >= 0; j--)
            {
                lengths[i, j] = Same(left[i], right[j])
                    ? lengths[i + 1, j + 1] + 1
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
            }
        }
        // The walk forward follows the table; on a tie it skips a left word first, so the same
        // lists always give the same pairs.
        var pairs = new List<(int span, int restart)>();
        var l = 0;
        var r = 0;
        while (l < left.Length && r < right.Length)
        {
            // A Same pair is taken at once. Because Same also accepts shared lemmas, the pairs can
            // differ from those of an exact-match alignment.
            if (Same(left[l], right[r]))
                pairs.Add((l++, r++));
            else if (lengths[l + 1, r] >= lengths[l, r + 1])
                l++;
            else
                r++;
        }
        return pairs;
    }

    /// <summary>
    /// A restart replaces a span when every unmatched run of the span faces
    /// an unmatched run of the restart, and a run holding a value faces one
    /// holding a value too.
    /// </summary>
    private static bool RestartReplaces(string[] span, string[] restart)
    {
        // The sentinel pair at the lengths closes the last run, so unmatched words after the final
        // match are checked too. Starting at -1 makes the first run begin at index 0.
        var previous = (span: -1, restart: -1);
        foreach (var pair in Alignment(span, restart).Append((span: span.Length, restart: restart.Length)))
        {
            var spanRun = span[(previous.span + 1)..pair.span];
            var restartRun = restart[(previous.restart + 1)..pair.restart];
            // A span run with no facing restart run means the span's words were dropped, not
            // replaced. A value run facing a run with no value means a time or quantity was lost.
            // For example, "at five" against "at noon" passes, because both runs hold a value.
            if (spanRun.Length > 0 && (restartRun.Length == 0 ||
                (spanRun.Any(Value) && !restartRun.Any(Value))))
                return false;
            previous = pair;
        }
        return true;
    }

    /// <summary>
    /// A case-insensitive pattern for a phrase: its words separated by
    /// spaces or commas, either apostrophe accepted, and word edges kept
    /// where the phrase starts or ends in a non-Han letter or digit.
    /// </summary>
    private static Regex? PhrasePattern(string phrase)
    {
        // Only whitespace splits words here, so punctuation inside a word is escaped and matched
        // literally.
        var words = Regex.Matches(phrase, @"\S+").Select(m => m.Value).ToArray();
        if (words.Length == 0)
            return null;
        var body = string.Join(@"[\s,，]+", words.Select(w =>
            string.Concat(w.EnumerateRunes().Select(r =>
                r.Value is 0x27 or 0x2019 ? "['’]" : Regex.Escape(r.ToString())))));
        // Han text has no spaces between words, so a look-around edge is added only for other
        // letters and digits. Otherwise a Han phrase could never match inside running text.
        static bool Edge(Rune r) => Rune.IsLetterOrDigit(r) && !TextUnicode.IsHan(r);
        var runes = phrase.EnumerateRunes().ToArray();
        return TextUnicode.Re("(?i)" + (Edge(runes[0]) ? @"(?<![\p{L}\p{N}])" : "") + body +
            (Edge(runes[^1]) ? @"(?![\p{L}\p{N}])" : ""));
    }

    /// <summary>
    /// This list is the drop-objection frame list with "request" and "question" removed. Those two
    /// name a change of form, so a frame holding them does not count as naming only a drop.
    /// </summary>
    private static readonly HashSet<string> DropFrameWords = new(
        ObjectionFrameWords.Except(["request", "question"]).Concat([
            "present", "loss", "no", "yes", "already", "still", "there", "found", "exists",
            "appears", "entirely", "completely", "fully", "whole", "entire", "part", "sentence",
            "item", "list", "detail", "details", "drop", "drops", "omit", "omits", "omitting",
            "dropping", "removing", "deleting", "missing", "lost", "left", "out", "of", "as",
            "text", "version", "original", "transcript", "speaker", "said", "wait", "number",
            "name", "owner", "tone", "fact", "limitation",
        ]));

    /// <summary>
    /// Each quote style has its own capture group, and spans are capped at 200 characters. Quotes
    /// takes the first group that succeeded.
    /// </summary>
    private static readonly Regex QuotedSpan = TextUnicode.Re(
        "\"([^\"]{1,200})\"" + "|“([^”]{1,200})”" + "|「([^」]{1,200})」" + "|«([^»]{1,200})»");

    private static readonly Regex CorrectionMarker = TextUnicode.Re(
        @"[\s,，;；—–-]*(?:(?i:i\s+mean|no,?\s+sorry(?:,?\s+i\s+mean)?|sorry,?\s+i\s+mean|" +
        @"no,?\s+wait|actually,?\s+no|non,?\s+attends)\s*[,，;；:：—–-]|" +
        @"(?i:(sorry))\s*[,，;；:：—–-]|不对[\s,，;；。!！]*)");

    private static readonly Regex AdditiveRestart =
        TextUnicode.Re(@"(?i)^\s*and(?![\p{L}])|(?<![\p{L}])(?:also|too|as well|plus|additionally|another|aussi)(?![\p{L}])|还|也|另外");

    private sealed record Objection(string[] Spans, string FrameText, string[] Frame);

    private static Objection? Drop(string reply)
    {
        // A reply that is empty, longer than 400 characters or spread over several lines is never
        // read as a drop. Neither is a pass or a retracted pass.
        var report = reply.Trim();
        if (report.Length == 0 || report.Length > 400 || report.Contains('\n') ||
            RewriteGuard.IsPass(report) || RewriteGuard.IsRetractedPass(report))
            return null;
        if (report.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase))
            report = report[4..].TrimStart(" :：-—\t".ToCharArray());
        string? kind = null;
        var colon = report.IndexOfAny([':', '：']);
        if (colon >= 0)
        {
            // The text before a colon is taken as a label only when it is a known kind. Any other
            // colon stays part of the report, and kind stays null.
            var label = report[..colon].Trim().ToLowerInvariant();
            if (DropKinds.Contains(label) || FormKinds.Contains(label) ||
                label is "fact" or "owner" or "who" or "link" or "number" or "name" or "scope" or "tone")
            { kind = label; report = report[(colon + 1)..]; }
        }
        if (kind is not null && FormKinds.Contains(kind))
            return null;
        var frameText = QuotedSpan.Replace(report, " ");
        var frame = MeaningGuard.Tokens(frameText);
        // A single form-change word anywhere outside the quotes rules out a drop, even when the
        // label is a drop kind.
        if (frame.Any(FormChangeWords.Contains))
            return null;
        // Prefixes catch inflections such as "dropping", "omitted", "removal" and "deleted".
        var drop = frame.Any(w => w.StartsWith("drop", StringComparison.Ordinal) ||
            w.StartsWith("omit", StringComparison.Ordinal) ||
            w.StartsWith("remov", StringComparison.Ordinal) ||
            w.StartsWith("delet", StringComparison.Ordinal) ||
            w == "missing" || w == "lost");
        // A drop needs either a drop label or a drop verb in the frame. A label like "fact" with
        // no drop verb gives null.
        if ((kind is null || !DropKinds.Contains(kind)) && !drop) return null;
        return new(Quotes(report), frameText, frame);
    }

    /// <summary>
    /// Whether the reply is an objection that names a dropped claim.
    /// </summary>
    public static bool IsDrop(string reply) => Drop(reply) is not null;

    private static string[] QuoteWords(string span) =>
        [.. MeaningGuard.Tokens(span.Replace("…", " ", StringComparison.Ordinal)
            .Replace("...", " ", StringComparison.Ordinal)).Where(
            w => !MeaningGuard.FillerTokens.Contains(w) && !QuoteFillers.Contains(w))];

    static bool Skippable(string token) =>
        ClauseStopWords.Contains(token) || MeaningGuard.FillerTokens.Contains(token) ||
        QuoteFillers.Contains(token);

    /// <summary>
    /// The end of the phrase when its words start at <paramref name="start"/>
    /// in order, with at most three skippable tokens between two of them.
    /// </summary>
    private static int? PhraseEnd(string[] words, string[] tokens, int start)
    {
        // The first word must sit exactly at start. Skipping is allowed only between later words.
        if (words.Length == 0 || start >= tokens.Length || !Same(tokens[start], words[0]))
            return null;
        var position = start + 1;
        foreach (var word in words.Skip(1))
        {
            var skipped = 0;
            for (; position < tokens.Length && !Same(tokens[position], word); position++)
            {
                // At most three skippable tokens may lie between two phrase words, and only stop
                // words or fillers count as skippable. For example, "call … back" matches "call
                // him back" but not "call Sam back".
                if (skipped >= 3 || !Skippable(tokens[position]))
                    return null;
                skipped++;
            }
            if (position >= tokens.Length)
                return null;
            position++;
        }
        return position;
    }

    /// <summary>
    /// End positions of each place the segments occur in order, every
    /// following segment starting within twelve tokens of the one before.
    /// </summary>
    private static int[] PhraseOccurrences(string[][] segments, string[] tokens)
    {
        // An empty first segment yields no occurrences, so the caller sees the phrase as absent.
        if (segments.Length == 0 || segments[0].Length == 0)
            return [];
        var found = new List<int>();
        var start = 0;
        while (start < tokens.Length)
        {
            var end = PhraseEnd(segments[0], tokens, start);
            if (end is null)
            {
                start++;
                continue;
            }
            var complete = true;
            foreach (var segment in segments.Skip(1))
            {
                int? next = null;
                // The next segment may start anywhere from the previous end up to twelve tokens
                // later. The bound is inclusive, and Min keeps it within the token count.
                for (var i = end.Value; i <= Math.Min(tokens.Length, end.Value + 12); i++)
                {
                    next = PhraseEnd(segment, tokens, i);
                    if (next is not null)
                        break;
                }
                if (next is null)
                {
                    complete = false;
                    break;
                }
                end = next;
            }
            if (complete)
            {
                found.Add(end.Value);
                // After a full match the search resumes at its end, so occurrences never overlap
                // and repeated phrases are counted once each.
                start = end.Value;
            }
            else
                start++;
        }
        return [.. found];
    }

    /// <summary>
    /// Whether a quoted span that was heard still reads in the rewrite as
    /// often as in the resolved transcript, as a phrase in order.
    /// </summary>
    static bool QuotePresent(
        string span, string[] heard, string resolved, string[] resolvedWords,
        string rewritten, string[] output)
    {
        // Surrounding punctuation and spaces are trimmed first. A quote left with no letters after
        // trimming is never found present.
        var claim = TrimQuote(span);
        if (claim.Length == 0)
            return false;
        // Han quotes are compared by character, because word tokens do not split Han text.
        if (TextUnicode.HasHan(claim))
            return HanPresent(claim, resolved, rewritten);
        // An ellipsis in the quote splits it into segments. Each segment must occur in order,
        // within the gap PhraseOccurrences allows.
        var segments = claim.Replace("...", "…", StringComparison.Ordinal).Split('…')
            .Select(QuoteWords).Where(w => w.Length != 0).ToArray();
        var claimWords = segments.SelectMany(s => s).ToArray();
        var claimKey = claimWords.Where(w => !ClauseStopWords.Contains(w)).ToArray();
        // Every content word of the quote must have been heard in the raw transcript, before
        // corrections. A quote the speaker never said is not counted as kept.
        if (claimKey.Length == 0 || !claimKey.All(w => heard.Any(h => Same(h, w))))
            return false;
        // needsFollowingWords means the quote holds at most one content word longer than one character. Such
        // a span is too weak to match alone, so its following words are checked too.
        var needsFollowingWords = claimKey.Count(w => w.Length > 1) <= 1;
        if (OccursInOrder(segments))
            return true;
        // Modal, person or condition words carry meaning. A quote holding them must match with its
        // stop words in place and gets no second try.
        if (claimWords.Any(FormWords.Contains))
            return false;
        var clauses = segments.Select(s => s.Where(w => !ClauseStopWords.Contains(w)).ToArray())
            .Where(s => s.Length != 0).ToArray();
        // The retry drops stop words from each segment. It runs only if that actually removed
        // something; otherwise the answer would just repeat the first test.
        return !clauses.SelectMany(s => s).SequenceEqual(claimWords) && OccursInOrder(clauses);
        bool OccursInOrder(string[][] parts)
        {
            var resolvedOccurrences = PhraseOccurrences(parts, resolvedWords);
            var outputOccurrences = PhraseOccurrences(parts, output);
            // The rewrite must hold the phrase at least as often as the resolved transcript. For
            // example, two occurrences spoken need two in the output.
            if (resolvedOccurrences.Length == 0 ||
                outputOccurrences.Length < resolvedOccurrences.Length)
                return false;
            // A span of at most one content word must also keep the words
            // that follow it.
            if (!needsFollowingWords)
                return true;
            // Each resolved occurrence claims a distinct output occurrence whose next content
            // words agree. This stops one kept use from standing in for two different ones.
            var consumed = new HashSet<int>();
            foreach (var start in resolvedOccurrences)
            {
                var resolvedFollowing = FollowingWords(start, resolvedWords);
                var match = -1;
                for (var i = 0; i < outputOccurrences.Length; i++)
                {
                    if (consumed.Contains(i))
                        continue;
                    var candidate = outputOccurrences[i];
                    var outputFollowing = FollowingWords(candidate, output);
                    // The output may have more following words than the transcript, but the ones
                    // the transcript has must match one to one.
                    if (outputFollowing.Length >= resolvedFollowing.Length &&
                        resolvedFollowing.Zip(outputFollowing).All(p => Same(p.First, p.Second)))
                    {
                        match = i;
                        break;
                    }
                }
                if (match < 0)
                    return false;
                consumed.Add(match);
            }
            return true;
        }
    }

    private static string TrimQuote(string value)
    {
        // UnicodeCategory values from ConnectorPunctuation to OtherPunctuation cover all seven
        // punctuation categories, so any quote or bracket at either end is trimmed.
        static bool Skip(Rune r) => Rune.IsWhiteSpace(r) ||
            Rune.GetUnicodeCategory(r) is >= UnicodeCategory.ConnectorPunctuation and <= UnicodeCategory.OtherPunctuation;
        var runes = value.EnumerateRunes().ToArray();
        var start = 0;
        var end = runes.Length;
        while (start < end && Skip(runes[start])) start++;
        while (end > start && Skip(runes[end - 1])) end--;
        return string.Concat(runes[start..end].Select(r => r.ToString()));
    }

    /// <summary>
    /// This takes at most two non-Han content words from the ten tokens after the match. Fewer are
    /// returned near the end of the text.
    /// </summary>
    private static string[] FollowingWords(int end, string[] tokens) =>
        [.. tokens.Skip(end).Take(10).Where(t =>
            t.Length > 1 && !Skippable(t) && t.EnumerateRunes().Any(Rune.IsLetter) && !TextUnicode.HasHan(t)).Take(2)];

    /// <summary>
    /// Only letters and digits are kept, lowercased and made half-width. Spacing and punctuation
    /// differences then never affect Han matching.
    /// </summary>
    private static string[] Squeezed(string text) =>
        [.. TextUnicode.HalfWidth(text.ToLowerInvariant()).EnumerateRunes()
            .Where(r => Rune.IsLetterOrDigit(r) || Rune.IsNumber(r))
            .Select(r => r.ToString())];

    private static int[] Occurrences(string[] needle, string[] haystack)
    {
        if (needle.Length == 0)
            return [];
        var found = new List<int>();
        var start = 0;
        while (start + needle.Length <= haystack.Length)
        {
            if (haystack.Skip(start).Take(needle.Length).SequenceEqual(needle))
            { found.Add(start); start += needle.Length; }
            else
                start++;
        }
        return [.. found];
    }

    private static bool HanPresent(string quote, string resolved, string rewritten)
    {
        var needle = Squeezed(quote);
        var source = Squeezed(resolved);
        var output = Squeezed(rewritten);
        var occurrences = Occurrences(needle, source);
        if (occurrences.Length == 0)
            return false;
        // One or two characters are too common to count alone. Each occurrence is widened by one
        // character on either side, then the widened forms are grouped. The output must hold every
        // form as many times as the transcript does.
        if (needle.Length > 2)
            return Occurrences(needle, output).Length >= occurrences.Length;

        return occurrences.Select(i => source[Math.Max(0, i - 1)..
            Math.Min(source.Length, i + needle.Length + 1)])
            .GroupBy(static c => string.Concat(c))
            .All(g => Occurrences(g.First(), output).Length >= g.Count());
    }

    /// <summary>
    /// The length of the longest numbered list (1., 2., ...) in the text, or
    /// zero when it has fewer than two items.
    /// </summary>
    public static int NumberedListCount(string text)
    {
        var count = 0;
        var run = 0;
        foreach (Match item in new Regex(@"(?m)^[\t ]*([0-9]{1,2})[.)][\t ]+\S").Matches(text))
        {
            var number = int.Parse(item.Groups[1].Value);
            // A run restarts at 1 and grows only by consecutive numbers; any other number resets
            // it to 0. For example, items 1, 2, 3, 1, 2 give 3, while 1, 3 gives 1 and so 0.
            run = number == 1 ? 1 : number == run + 1 ? run + 1 : 0;
            count = Math.Max(count, run);
        }
        return count < 2 ? 0 : count;
    }

    private static int ChineseNumber(string text)
    {
        const string digits = "一二三四五六七八九";
        // Only the digits one to nine and ten are read; other characters are ignored. For example,
        // "二十三" gives 2*10+3 = 23, "十五" gives 15, "二十" gives 20 and "三" gives 3.
        var numerals = new string(text.Where(c => digits.Contains(c) || c == '十').ToArray());
        if (numerals.Length == 0)
            return 0;
        var ten = numerals.IndexOf('十');
        if (ten < 0)
            return digits.IndexOf(numerals[0]) + 1;
        var tens = ten > 0 ? digits.IndexOf(numerals[0]) + 1 : 1;
        var units = ten + 1 < numerals.Length ? digits.IndexOf(numerals[ten + 1]) + 1 : 0;
        return tens * 10 + units;
    }

    /// <summary>
    /// The position a piece of numbering talk refers to, or zero when it
    /// names none.
    /// </summary>
    private static int Ordinal(string talk)
    {
        var lower = talk.ToLowerInvariant();
        if (lower == "首先")
            return 1;
        if (lower == "其次")
            return 2;
        if (TextUnicode.HasHan(lower))
            return ChineseNumber(lower);
        if (lower.StartsWith("premi", StringComparison.Ordinal))
            return 1;
        if (lower.StartsWith("deuxi", StringComparison.Ordinal))
            return 2;
        if (lower.StartsWith("troisi", StringComparison.Ordinal))
            return 3;
        if (lower.StartsWith("quatri", StringComparison.Ordinal))
            return 4;
        var words = Regex.Matches(lower, @"[\p{L}\p{N}]+").Select(m => m.Value).ToArray();
        string[] cardinals = ["one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"];
        string[] ordinals = ["first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth"];
        // "number" followed by a digit string parses it. Followed by an unknown word, IndexOf
        // gives -1, and the result becomes 0.
        var number = Array.IndexOf(words, "number");
        if (number >= 0 && number + 1 < words.Length)
            return int.TryParse(words[number + 1], out var value)
                ? value
                : Array.IndexOf(cardinals, words[number + 1]) + 1;
        foreach (var word in words)
        {
            // Removing "ly" lets "secondly" read as "second", giving 2.
            var stem = word.EndsWith("ly", StringComparison.Ordinal) ? word[..^2] : word;
            var index = Array.IndexOf(ordinals, stem);
            if (index >= 0)
                return index + 1;
        }
        return 0;
    }

    /// <summary>
    /// A 第 followed by numerals is numbering unless a character from the listed set follows. The
    /// atomic group stops the numerals from backtracking to dodge that look-ahead.
    /// </summary>
    private static readonly Regex NumberingTalk = TextUnicode.Re("""第(?>[一二三四五六七八九十]+)(?![次天年名周週届屆期批轮輪位])(?:个|個|點|点|条|條|项|項|件)?(?:就是|是)?|(?<![\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])[一二三四五六七八九十]是|首先|其次|就是|(?i:(?<![\p{L}\p{N}])(?:(?:the\s+)?(?:first(?:ly)?|second(?:ly)?|third(?:ly)?|fourth|fifth|sixth|seventh|eighth|ninth|tenth)(?:\s+(?:one|thing|point|question|item))?(?:\s+is)?|number\s+(?:one|two|three|four|five|six|seven|eight|nine|ten|[0-9]{1,2})(?:\s+is)?|premi[eè]rement|deuxi[eè]mement|troisi[eè]mement|quatri[eè]mement)(?![\p{L}\p{N}]))""");

    /// <summary>
    /// The span with its numbering talk erased, when the rewrite holds a
    /// numbered list of at least two items that covers every position the
    /// talk names; otherwise null.
    /// </summary>
    public static string? WithoutNumberingTalk(string span, int listCount)
    {
        if (listCount < 2)
            return null;
        var talks = NumberingTalk.Matches(span);
        // Every position the span names must exist in the rewrite's list. If talk names item 4
        // against a three-item list, the span is kept whole.
        if (talks.Count == 0 || talks.Max(m => Ordinal(m.Value)) > listCount)
            return null;
        return NumberingTalk.Replace(span, " ");
    }

    /// <summary>
    /// A span left with nothing but stop words once its numbering talk is
    /// erased holds no content that must survive.
    /// </summary>
    private static bool HoldsNoContent(string span) =>
        QuoteWords(span).All(ClauseStopWords.Contains);

    private static bool KeptQuote(
        string span, string[] heard, string resolved, string[] resolvedWords,
        string candidate, string[] output, int count)
    {
        // With numbering talk erased, a span that only says "first" and similar counts as kept
        // when the rewrite has the list.
        var stripped = WithoutNumberingTalk(span, count);
        return stripped is null
            ? QuotePresent(span, heard, resolved, resolvedWords, candidate, output)
            : HoldsNoContent(stripped) ||
              QuotePresent(stripped, heard, resolved, resolvedWords, candidate, output);
    }

    /// <summary>
    /// Whether a drop objection whose frame names nothing but the drop quotes
    /// only claims the rewrite still holds.
    /// </summary>
    public static bool QuoteIsPresent(
        string reply, string transcript, string rewritten)
    {
        var claim = Drop(reply);
        // Only objections whose frame is pure drop wording qualify. Any other content word in the
        // frame means the reply claims more than its quotes, so the answer is false.
        if (claim is null || claim.Spans.Length == 0 ||
            !claim.Frame.All(w => DropFrameWords.Contains(w) || ClauseStopWords.Contains(w) ||
                MeaningGuard.FillerTokens.Contains(w)))
            return false;
        // Spoken addresses are formatted before tokenizing, so they compare in the same form as in
        // a rewrite. Corrections are resolved only for the counting side; heard keeps the raw
        // words.
        var raw = TextLiterals.FormatSpokenAddresses(transcript);
        var resolved = MeaningGuard.ResolveCorrections(raw);
        var heard = MeaningGuard.Tokens(raw);
        var resolvedWords = MeaningGuard.Tokens(resolved);
        var output = MeaningGuard.Tokens(rewritten);
        var count = NumberedListCount(rewritten);
        return claim.Spans.All(s => KeptQuote(
            s, heard, resolved, resolvedWords, rewritten, output, count));
    }

    /// <summary>
    /// Whether a drop objection quotes only material that is neither in the
    /// transcript nor in the rewrite.
    /// </summary>
    public static bool QuotesUnspoken(
        string reply, string transcript, string rewritten)
    {
        var claim = Drop(reply);
        if (claim is null || claim.Spans.Length == 0 ||
            !claim.Frame.All(w => DropFrameWords.Contains(w) || ClauseStopWords.Contains(w) ||
                MeaningGuard.FillerTokens.Contains(w)))
            return false;
        var heard = MeaningGuard.Tokens(TextLiterals.FormatSpokenAddresses(transcript));
        var output = MeaningGuard.Tokens(rewritten);
        return claim.Spans.All(s =>
        {
            var key = QuoteWords(s).Where(w => !ClauseStopWords.Contains(w)).ToArray();
            // A quote with no content words is not counted as unspoken. A single content word
            // heard or present is enough to make it spoken.
            return key.Length != 0 && !key.Any(w =>
                heard.Any(h => Same(h, w)) || output.Any(o => Same(o, w)));
        });
    }

    /// <summary>
    /// Whether a drop objection is answered by the candidate as it stands:
    /// without quotes, the frame's own material must be kept; with quotes,
    /// every heard content word of the frame and every quote must be kept.
    /// </summary>
    public static bool UnchangedConfirms(string reply, string transcript, string candidate)
    {
        var claim = Drop(reply);
        if (claim is null)
            return false;
        var raw = TextLiterals.FormatSpokenAddresses(transcript);
        var resolved = MeaningGuard.ResolveCorrections(raw);
        var heard = MeaningGuard.Tokens(raw);
        var resolvedWords = MeaningGuard.Tokens(resolved);
        var output = MeaningGuard.Tokens(candidate);
        var count = NumberedListCount(candidate);
        if (claim.Spans.Length == 0)
        {
            // With no quotes, the frame's own non-frame words are the claim. "not" and "no" are
            // kept in it, because losing a negation is what such an objection reports.
            var material = claim.Frame.Where(w =>
                !DropFrameWords.Contains(w) || w is "not" or "no").ToArray();
            return material.Length != 0 && KeptQuote(
                string.Join(" ", material), heard, resolved, resolvedWords, candidate, output, count);
        }
        // Frame content words the speaker never said are ignored. The heard ones must appear in
        // the candidate, and every quote must be kept.
        return claim.Frame.Where(w => !DropFrameWords.Contains(w) && !ClauseStopWords.Contains(w) &&
                !MeaningGuard.FillerTokens.Contains(w))
            .All(w => !heard.Any(h => Same(h, w)) || output.Any(o => Same(o, w))) &&
            claim.Spans.All(quote =>
                KeptQuote(quote, heard, resolved, resolvedWords, candidate, output, count));
    }
}
