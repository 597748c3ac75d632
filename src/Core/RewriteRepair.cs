using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>Operations used by Rewrite: Spoken-language repair.</summary>
public static class RewriteRepair
{
    public const string UnspokenListNumbersProblem = """
        list: this message cannot use list numbers: start each item with "- " instead of its number and keep every item, its words and its order
        """;

    /// <summary>
    /// The words said around a phrase, one kept word and one line gap at a time, with
    /// newlines, quotes and parentheses turned into spaces so the words stand on their own.
    /// </summary>
    public static string SpokenContext(string text, TextSpan range, int before = 5, int after = 6)
    {
        // spoken words are what is counted — combining marks (cafe + U0301) count with their word
        var offsets = StringInfo.ParseCombiningCharacters(text).Append(text.Length).ToArray();
        // Both ends of the range must fall on text-element boundaries; a range that starts or ends
        // inside a combined character gives an empty context instead of a split word.
        var from = Array.BinarySearch(offsets, range.Start);
        var to = Array.BinarySearch(offsets, range.End);
        if (from < 0 || to < 0)
        {
            return "";
        }
        // Each entry is one whole text element, so an index below counts elements, not chars, and
        // a base letter is never parted from its combining mark.
        var chars = Enumerable.Range(0, offsets.Length - 1).Select(i => text[offsets[i]..offsets[i + 1]]).ToArray();
        bool blank(int i) => chars[i].All(char.IsWhiteSpace);
        bool lineBreak(int i) => chars[i].Any(c => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029');
        // An ASCII full stop ends a clause only when a blank or the end of text follows, so "3.5"
        // or "e.g" inside a word doesn't stop the walk; the CJK marks end a clause wherever they
        // stand.
        bool clauseEnd(int i) => lineBreak(i) || chars[i].Length == 1 && "。！？".Contains(chars[i][0]) || chars[i].Length == 1 && ".!?".Contains(chars[i][0]) && (i + 1 >= chars.Length || blank(i + 1));
        // A run of only punctuation or symbols, such as "—", is taken into the context but doesn't
        // use up one of the counted words.
        bool contentBetween(int from, int to) => chars[from..to].Any(c => c.EnumerateRunes().Any(r => Rune.IsLetterOrDigit(r) || Rune.IsNumber(r)));
        int start = from;
        int kept = 0;
        while (kept < before)
        {
            var gap = start;                       // look before kept words for the gap
            // Blanks are skipped but a line break is not, so a new line stops the walk the same as
            // a sentence end.
            while (gap > 0 && blank(gap - 1) && !lineBreak(gap - 1))
            {
                gap--;
            }
            if (gap == 0 || clauseEnd(gap - 1))
            {
                break;                                  // no words either side and across a sentence end
            }
            var next = gap;                             // from there, words before the next gap
            while (next > 0 && !blank(next - 1) && !clauseEnd(next - 1))
            {
                next--;
            }
            if (contentBetween(next, gap))
            {
                kept++;
            }
            // The run just passed is kept even when it ends at a clause boundary; the boundary
            // itself stays outside the result.
            start = next;
            if (next > 0 && clauseEnd(next - 1))
            {
                break;
            }
        }
        int end = to;
        kept = 0;
        while (kept < after)
        {
            var gap = end;
            while (gap < chars.Length && blank(gap) && !lineBreak(gap))
            {
                gap++;
            }
            if (gap >= chars.Length || clauseEnd(gap))
            {
                break;
            }
            var next = gap;
            while (next < chars.Length && !blank(next) && !clauseEnd(next))
            {
                next++;
            }
            if (contentBetween(gap, next))
            {
                kept++;
            }
            end = next;
            if (next < chars.Length && clauseEnd(next))
            {
                break;
            }
        }
        // Every whitespace run, newlines included, becomes one space, and dangling dashes and
        // separators at either edge are trimmed, so "said, — then" style fragments don't open or
        // close the phrase.
        return string.Join(" ", Regex.Matches(string.Concat(chars.Skip(start).Take(end - start)), @"\S+").Select(m => m.Value)).Trim(",;:—–- \t\r\n".ToCharArray());
    }

    // how the retry asks for a dropped sticky word, by what kind of word it is;
    // for a number it names the value, not the words the speaker happened to use
    public static string StickyProblem(Sticky word)
    {
        if (word.Label == "number")
        {
            // When the spoken words don't parse as a number, the words themselves are named as the
            // value not to write.
            var value = SpokenNumbers.Phrases(word.Spoken).FirstOrDefault()?.Value.ToString(CultureInfo.InvariantCulture) ?? word.Spoken;
            var perCent = TextUnicode.Re(@"(?i)per\s*cent$").IsMatch(word.Spoken);
            // A number said as "hundred" or "thousand" with no leading count also warns against "a
            // hundred" style wording, because the speaker said only the bare word.
            var bigNumber = TextUnicode.Re(@"(?i)^(?:hundred|thousand|million|billion)(?![\p{L}])").IsMatch(word.Spoken) ? @"""a " + word.Spoken + @""", " : "";
            return "number: \"" + word.Spoken + "\" must stay in words as spoken ("
                + bigNumber + "never "
                + (perCent ? "\"" + value + "%\" or \"" + value + " percent\"" : "\"" + value + "\"") + ")";
        }
        if (word.Contexts.Length == 0)
        {
            return "missing word: \"" + word.Spoken + "\" (the speaker said it; put it back where it belongs)";
        }
        var places = string.Join(" and in ", word.Contexts.Select(c => $"\"{c}\""));
        return $"missing word: \"{word.Spoken}\", said in {places} (put it back into "
            + (word.Contexts.Length == 1 ? "that phrase" : "those phrases") + " and nowhere else)";
    }

    /// <summary>
    /// Takes out a French "ne" the rewrite added to negations the speaker said without it,
    /// or returns null when there is none to take out.
    /// </summary>
    public static string WithoutAddedFrenchNe(string raw, string rewritten)
    {
        // Spoken addresses are formatted first and literals taken out, so a "ne" inside quoted or
        // literal text is never counted.
        var source = TextLiterals.Prose(TextLiterals.FormatSpokenAddresses(raw));
        if (!AddedFrenchNegation(source, rewritten))
        {
            return null;
        }
        // how many more "ne" the rewrite has than the transcript
        var missing = FrenchNe.Matches(TextLiterals.Prose(rewritten)).Count - FrenchNe.Matches(source).Count;
        // The transcript is cut into sentences at the same punctuation the rewrite's clauses are
        // cut at below, so the two are matched piece against piece.
        var heard = Regex.Split(source, @"[,.;:?!…\n]").Select(s => s.Trim([' ', '\t'])).Where(s => s.Length > 0).ToArray();
        // the negation words themselves don't tell one clause from another
        var ignored = new HashSet<string> { "ne", "n", "pas" };
        var literals = TextLiterals.Ranges(rewritten);
        var added = new List<TextSpan>();
        foreach (var clause in TextUnicode.Re("[^,.;:?!…\\n]+").Matches(rewritten).Cast<Match>())
        {
            if (missing <= 0)
            {
                break;
            }
            // Marks inside literals are left alone, as is "n'importe", where the "n'" is part of a
            // fixed expression and not a negation.
            var marks = FrenchNe.Matches(clause.Value)
                .Select(m => new TextSpan(clause.Index + m.Index, m.Length))
                .Where(m => !literals.Any(r => r.Overlaps(m))
                    && !rewritten[m.End..].StartsWith("importe", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (marks.Length == 0)
            {
                continue;
            }
            // the spoken sentence sharing most words with the clause tells how many of its marks were said
            var words = MeaningGuard.Tokens(clause.Value).Except(ignored).ToHashSet();
            var closestSentence = heard
                .Select(s => (Sentence: s, Score: MeaningGuard.Tokens(s).Except(ignored).Intersect(words).Count()))
                .Where(s => s.Score > 0)
                .OrderByDescending(s => s.Score)
                .FirstOrDefault();
            // With no matching spoken sentence, every mark in the clause counts as added;
            // otherwise only those beyond the spoken sentence's own count do.
            var count = marks.Length - (closestSentence.Sentence == null ? 0 : FrenchNe.Matches(closestSentence.Sentence).Count);
            if (count <= 0)
            {
                continue;
            }
            var remove = Math.Min(count, missing);
            // The first marks of a clause are taken, so with two marks and one added, the earlier
            // one goes.
            added.AddRange(marks.Take(remove));
            missing -= remove;
        }
        if (added.Count == 0)
        {
            return null;
        }
        var fixedText = rewritten;
        // Marks are removed from the last to the first so the offsets of earlier marks still point
        // into the unchanged prefix.
        foreach (var mark in added.AsEnumerable().Reverse())
        {
            // an elided "n'" after a pronoun leaves the pronoun elided instead ("je n'ai" becomes
            // "j'ai"); any other "ne" goes together with the space after it
            var (start, end, elided) = (mark.Start, mark.End, "");
            // The pronoun search and the replacement text read from the original rewrite, which is
            // still valid because later marks were already cut from the end.
            var attached = rewritten[start..mark.End];
            var upper = char.IsUpper(attached[0]);
            if (attached.EndsWith('\'') || attached.EndsWith('’'))
            {
                // Only a pronoun standing alone and followed by blanks is merged, e.g. "je n'ai"
                // becomes "j'ai" (start moves back to "je", the apostrophe kind of the "n'" is
                // kept); otherwise the "n'" alone is cut.
                var subject = TextUnicode.Re(@"(?i)(?<![\p{L}'’])(je|ce|me|te|se|de|le|la|que)[\t ]+$").Match(rewritten[..start]);
                if (subject.Success)
                {
                    var pronoun = subject.Groups[1].Value;               // elided pronoun keeps its case
                    start = subject.Index;
                    elided = pronoun[..^1] + attached[^1];
                }
            }
            else
            {
                var following = Regex.Match(rewritten[end..], @"^[\t ]+");
                if (following.Success)
                {
                    end += following.Length;
                }
            }
            fixedText = fixedText[..start] + elided + fixedText[end..];
            // A capitalised "Ne" starting a sentence passes its capital to the next letter, e.g.
            // "Ne sais pas" becomes "Sais pas".
            if (upper && elided.Length == 0 && start < fixedText.Length)
            {
                var letter = StringInfo.GetNextTextElement(fixedText, start);
                fixedText = fixedText[..start] + letter.ToUpperInvariant() + fixedText[(start + letter.Length)..];
            }
        }
        // Null also when every removal left the text the same, so callers can treat null as no
        // change.
        return fixedText != rewritten ? fixedText : null;
    }

    /// <summary>
    /// A straight apostrophe in a phrase also matches a curly one, and any whitespace run matches a
    /// space; the lookarounds keep "also" from matching inside "alsoa" or "l'also".
    /// </summary>
    static Regex Phrase(params string[] words) => TextUnicode.Re(@"(?i)(?<![\p{L}\p{N}'’])(?:" + string.Join("|", words.Select(w => w.Replace("'", "['’]", StringComparison.Ordinal).Replace(" ", @"\s+", StringComparison.Ordinal))) + @")(?![\p{L}\p{N}])");
    /// <summary>
    /// Group picks which regex group is the spoken word; 0 is the whole match, while "reply" uses 1
    /// so only the reply word, not the rest of the sentence, is reported.
    /// </summary>
    static readonly (string Label, Regex Spoken, Regex Output, int Group)[] StickyGroups =
    [
        ("also", Phrase("also"), Phrase("also", "as well", "additionally", "plus"), 0),

        ("too", Phrase("too"), Phrase("too", "as well"), 0),        // "disagreed too" is not "disagreed"
        ("only", Phrase("only"), Phrase("only", "just", "solely", "alone"), 0),
        ("still", Phrase("still"), Phrase("still"), 0),

        // a spoken negation may come back as any negative word
        ("negation", TextUnicode.Re(@"(?i)(?<![\p{L}])(?:not|cannot|\p{L}+n['’]t)(?![\p{L}])"),
            TextUnicode.Re(@"(?i)(?<![\p{L}])(?:not|cannot|never|no|none|nothing|nobody|neither|nor|without|\p{L}+n['’]t)(?![\p{L}])"), 0),

        ("because", Phrase("because", "'cause", "cuz"), Phrase("because", "since", "cause", "due to"), 0),

        ("hedge", Phrase("I think"), Phrase("I think", "I thought", "I believe"), 0),
        ("hedge", Phrase("I'd say", "I would say"), Phrase("I'd say", "I would say"), 0),
        ("hedge", Phrase("maybe"), Phrase("maybe", "perhaps", "might", "possibly", "may"), 0),
        ("hedge", Phrase("probably"), Phrase("probably", "likely"), 0),
        ("hedge", Phrase("honestly"), Phrase("honestly", "honest", "frankly", "truthfully"), 0),
        ("please", Phrase("please"), Phrase("please"), 0),                                    // the speaker's softened, asking tone

        ("rank", Phrase("main question", "main thing", "main issue", "main problem", "key question", "biggest", "most important", "most importantly"),
            Phrase("main", "key", "biggest", "most important", "most importantly", "primary", "top"), 0),

        // a reply word opening a sentence that ends in "then"
        ("reply", TextUnicode.Re(@"(?i)(?:^|[.!?]\s+)(okay|ok|yeah|sure|alright|all right)\s*,\s*[^.!?\n]{1,80}?\bthen\s*[.!?]"),
            Phrase("okay", "ok", "yeah", "sure", "alright", "all right"), 1),
    ];

    /// <summary>A word or number the speaker said that the rewrite lost, with the phrases it was said in.</summary>
    public sealed record Sticky(string Label, string Spoken, string[] Contexts);

    static readonly Regex FrenchMarkers = TextUnicode.Re(@"(?i)(?<![\p{L}'’])(je|tu|on|nous|c['’]est|pas|pour|avec|est)(?![\p{L}'’])");
    /// <summary>
    /// "ne" counts only before whitespace and "n'" only before a letter, so "nez" or a trailing
    /// "n'" is not a negation mark.
    /// </summary>
    static readonly Regex FrenchNe = TextUnicode.Re(@"(?i)(?<![\p{L}])(?:ne(?=\s)|n['’](?=\p{L}))");
    static readonly HashSet<string> VerifierKinds = ["fact", "owner", "request", "question", "negation", "condition", "limitation", "hedge",
        "missing point", "missing", "guess", "answered", "translated", "tone", "link", "number", "name", "added", "dropped", "intent", "scope", "who"];
    internal static string WithoutBackticks(string literal) => literal.Replace("`", "", StringComparison.Ordinal).Trim();
    static readonly HashSet<string> Common = new() { "a", "an", "the", "i", "we", "you", "it", "is", "are", "was", "were", "be", "been", "to", "of", "and", "that", "this", "there", "in", "on", "for", "with", "as", "or", "but", "by", "from", "into", "became", "becomes", "dropped", "added", "missing", "changed", "removed", "lost", "turned", "statement", "request", "question", "command", "point", "word", "words" };
    public static Sticky[] MissingSticky(string raw, string rewritten)
    {
        var formatted = TextLiterals.FormatSpokenAddresses(raw);
        var sources = new[] { formatted, MeaningGuard.ResolveCorrections(formatted) };
        var output = TextLiterals.Prose(rewritten);
        var problems = new List<Sticky>();
        foreach (var (label, spoken, written, group) in StickyGroups)
        {
            // A word counts as said only if it is found, outside literals, in both the formatted
            // transcript and its corrected reading, so a word the speaker took back is not asked
            // for.
            var said = sources.Select(s => spoken.Matches(s).Cast<Match>().Select(m => m.Groups[group]).Where(g => g.Success && !TextLiterals.Ranges(s).Any(r => r.Overlaps(new TextSpan(g.Index, g.Length)))).ToArray()).ToArray();
            if (said.All(f => f.Length > 0) && !written.IsMatch(output))
            {
                // Up to three places are quoted, from the formatted transcript; empty or repeated
                // contexts are dropped.
                problems.Add(new Sticky(label, said[0][0].Value, said[0].Take(3).Select(g => SpokenContext(formatted, new TextSpan(g.Index, g.Length))).Where(c => c.Length > 0).Distinct().ToArray()));
            }
        }
        // a spoken number the rewrite turned into digits, in both readings of the transcript,
        // is asked back in words
        var numbers = Array.ConvertAll(sources, source => SpokenNumbers.Phrases(source).Where(p => !p.IsSmall)
            .Where(p => !TextLiterals.Ranges(source).Any(r => r.Overlaps(new TextSpan(p.Start, p.Length))))
            .Where(p => SpokenNumbers.Phrases(output).Count(o => o.Value == p.Value) < SpokenNumbers.Phrases(source).Count(o => !o.IsSmall && o.Value == p.Value)
                && RewriteGuard.NumericTokens(output).Count(t => SpokenNumbers.CanonicalDigits(t) == p.Value.ToString(CultureInfo.InvariantCulture))
                    > RewriteGuard.NumericTokens(TextLiterals.Prose(source)).Count(t => SpokenNumbers.CanonicalDigits(t) == p.Value.ToString(CultureInfo.InvariantCulture)))
            .GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.First()));
        // Reported in transcript order, once per value, and only when both readings of the
        // transcript agree on it.
        foreach (var phrase in numbers[0].Values.OrderBy(p => p.Start))
        {
            if (numbers.All(r => r.ContainsKey(phrase.Value)))
            {
                var number = formatted.Substring(phrase.Start, phrase.Length);
                // A leading "a" or "an" is kept with the number so "a hundred" is asked for whole,
                // not as "hundred".
                var determiner = TextUnicode.Re(@"(?i)(?<![\p{L}])(an?)\s+$").Match(formatted[..phrase.Start]);
                if (determiner.Success)
                {
                    number = determiner.Groups[1].Value + " " + number;
                }
                var percentWord = TextUnicode.Re(@"(?i)^\s+(percent|per\s+cent)(?![\p{L}])").Match(formatted[(phrase.Start + phrase.Length)..]);
                if (percentWord.Success)
                {
                    number += " " + percentWord.Groups[1].Value;
                }
                problems.Add(new Sticky("number", number, [.. new[] { SpokenContext(formatted, new TextSpan(phrase.Start, phrase.Length)) }.Where(c => c.Length > 0)]));
            }
        }
        return problems.ToArray();
    }

    static string Quote(IEnumerable<string> words) => string.Join(", ", words.Select(w => $"\"{w}\""));

    /// <summary>
    /// The problems a rewrite has against its transcript, one line each for the repair prompt:
    /// what the basic check found, the sticky words it lost, and the verifier's objection.
    /// </summary>
    public static string[] Problems(string source, string candidate, string basic = null, string verdict = null, bool sticky = true, bool bullets = true)
    {
        var problems = new List<string>();
        // The non-short-circuit "&" still yields true only when both sides are; the list-number
        // case replaces the general number report.
        if (basic == "numbers" & bullets && RewriteGuard.OnlyUnspokenListNumbersDiffer(source, candidate))
        {
            problems.Add(UnspokenListNumbersProblem);
        }
        else if (basic == "numbers")
        {
            var (missing, added) = RewriteGuard.NumberDifferences(source, candidate);
            var spoken = RewriteGuard.NumericTokens(MeaningGuard.ResolveCorrections(source)).ToList();
            // Removing each missing number from the spoken list once only reports numbers the
            // corrected transcript still has, and as many times as it has them.
            var dropped = missing.Where(spoken.Remove).ToArray();
            if (dropped.Length != 0)
            {
                problems.Add("number: " + Quote(dropped) + " from the transcript is missing or changed");
            }
            if (added.Length != 0)
            {
                problems.Add("number: " + Quote(added) + " is not in the transcript; write each number as the transcript says it");
            }
        }
        else if (basic == "brackets")
        {
            var added = RewriteGuard.AddedBrackets(source, candidate);
            if (added.Length != 0)
            {
                problems.Add("added: the characters " + Quote(added.Select(c => c.ToString())) + " are not in the transcript: remove them");
            }
        }
        else if (basic == "literal")
        {
            var (missing, added) = TextLiterals.Differences(TextLiterals.FormatSpokenAddresses(source), candidate);
            // A literal the rewrite only wrapped in backticks is not an addition; it is reported
            // as backticks to remove.
            var wrapped = added.Where(l => l.Contains('`') && WithoutBackticks(l).Length > 0 && source.Contains(WithoutBackticks(l), StringComparison.Ordinal)).ToArray();
            var inner = wrapped.Select(WithoutBackticks).ToArray();
            // A missing literal that reappears inside backticks is not reported missing as well.
            var missingLiterals = missing.Where(w => !inner.Any(i => i.Contains(w, StringComparison.Ordinal))).ToArray();
            var addedLiterals = added.Except(wrapped).ToArray();
            if (missingLiterals.Length != 0) problems.Add("literal: " + Quote(missingLiterals) + " must be copied exactly as in the transcript");
            if (addedLiterals.Length != 0) problems.Add("literal: " + Quote(addedLiterals) + " is not in the transcript");
            if (inner.Length != 0) problems.Add("literal: remove the backticks around " + Quote(inner) + " (the transcript has none there)");
        }
        else if (basic == "email")
        {
            var proposed = EmailAddresses.Values(candidate).ToList();
            // Each address in the rewrite pays off one transcript address, so duplicates are
            // counted and whatever is left over was added.
            var dropped = EmailAddresses.Values(TextLiterals.FormatSpokenAddresses(source)).Where(a => !proposed.Remove(a)).ToArray();
            if (dropped.Length != 0) problems.Add("email: " + Quote(dropped) + " must be copied exactly");
            if (proposed.Count > 0) problems.Add("email: " + Quote(proposed) + " is not in the transcript");
        }
        else if (basic == "mixed")
        {
            var heard = TextLiterals.FormatSpokenAddresses(source);
            var (missing, added) = MixedLanguageGuard.Differences(heard, candidate);
            var translated = missing;
            var invented = Array.Empty<string>();
            // when the rewrite brought in Chinese, the discourse words it dropped count as
            // translated too, and the Chinese it put in their place is named
            if (!MixedLanguageGuard.AddsNoHan(heard, candidate))
            {
                translated = MixedLanguageGuard.InTranscriptOrder([.. missing, .. MixedLanguageGuard.MissingDiscourse(heard, candidate)], heard);
                invented = translated.Length != 0 ? MixedLanguageGuard.AddedHan(heard, candidate) : [];
            }
            if (translated.Length != 0)
                problems.Add("translated: the English words " + Quote(translated) + " must stay in English, as spoken and in order");
            if (invented.Length != 0)
                problems.Add("added: the Chinese words " + Quote(invented.Distinct()) +
                    " are not in the transcript: remove them and put back what the speaker said at that spot (the English word if they said one there, otherwise their own Chinese words)");
            if (added.Length != 0)
                problems.Add("added: the English words " + Quote(added) + " are not in the transcript");
            // The mixed-language check failed even when no single word could be named, so a
            // general rule is still sent.
            if (problems.Count == 0)
                problems.Add("translated: every English word must stay English, unchanged and in the order spoken");
        }
        if (sticky)
        {
            foreach (var word in MissingSticky(source, candidate))
            {
                problems.Add(StickyProblem(word));
            }
        }
        // a Chinese list introduction the speaker didn't say is an addition
        string[] introductions = ["如下", "以下"];
        // The check runs only for a transcript with Chinese that never used either introduction
        // itself.
        if (TextUnicode.HasHan(source) && !introductions.Any(i => source.Contains(i, StringComparison.Ordinal)))
        {
            var introduced = introductions.Where(i => candidate.Contains(i, StringComparison.Ordinal)).ToArray();
            if (introduced.Length != 0)
            {
                problems.Add("added: the Chinese words " + Quote(introduced) + " are not in the transcript: " +
                    "the list introduction keeps the speaker's own words (for example \"有几个问题：\", never \"问题如下：\")");
            }
        }
        if (AddedFrenchNegation(source, candidate))
        {
            problems.Add("tone: \"ne\" added to a negation the speaker said without it: keep every negation exactly as said");
        }
        if (verdict != null)
        {
            var objection = VerifierProblem(verdict, source);
            if (objection != null)
            {
                problems.Add(objection);
            }
        }
        return problems.ToArray();
    }

    // a rewrite added a French "ne" when the transcript reads as French and the rewrite has more of them
    public static bool AddedFrenchNegation(string source, string output)
    {
        // the transcript reads as French when at least three different common French words are in its prose
        var sourceText = TextLiterals.Prose(source);
        // Curly apostrophes are folded into straight ones so "c’est" and "c'est" count as one
        // marker.
        return FrenchMarkers.Matches(sourceText).Select(m => m.Groups[1].Value.ToLowerInvariant().Replace('’', '\'')).Distinct().Count() >= 3
            && FrenchNe.Matches(TextLiterals.Prose(output)).Count > FrenchNe.Matches(sourceText).Count;
    }

    /// <summary>
    /// what the verifier objected to, in the transcript's own words, or none when what it
    /// heard would take something out or say too little to be a real objection
    /// </summary>
    public static string VerifierProblem(string reply, string transcript)
    {
        // empty, overlong and passing replies are no objection
        var review = reply.Trim();
        // Replies over 400 characters are ignored as too long to be a single objection.
        if (review.Length == 0 || review.Length > 400 || RewriteGuard.IsPass(review) || RewriteGuard.IsRetractedPass(review))
        {
            return null;
        }
        // a leading FAIL is taken off
        if (review.StartsWith("FAIL", StringComparison.OrdinalIgnoreCase))
        {
            review = review[4..].TrimStart(" :：-—\t".ToCharArray());
        }
        if (review.Length == 0)
        {
            return null;       // an empty review counts as a pass
        }
        var quotes = RewriteObjections.Quotes(review);
        var colon = review.IndexOfAny([':', '：']);
        // The text before the first colon, half- or full-width, must be a known kind name for an
        // unquoted review to count.
        var named = colon >= 0 && VerifierKinds.Contains(review[..colon].Trim().ToLowerInvariant());
        if (!named && quotes.Length == 0)
        {
            return null;
        }
        // the objection counts only when it names a word the speaker actually said
        var complaint = quotes.Length != 0 ? string.Join(" ", quotes) : review[(colon + 1)..];
        var heard = new HashSet<string>(MeaningGuard.Tokens(transcript));
        // The review counts only if it names a word from the transcript that is not a common word;
        // a single letter counts only when it is a Han character.
        return MeaningGuard.Tokens(complaint).Any(w => !Common.Contains(w) && (w.Length > 1 || TextUnicode.HasHan(w)) && heard.Contains(w)) ? review : null;
    }

    public static string User(string transcript, string candidate, IEnumerable<string> problems) =>
        "<transcript>" + transcript + "</transcript>\n<rewrite>" + candidate + "</rewrite>\n" +
        "<problem>" + string.Join("\n", problems) + "</problem>\nReturn only the corrected rewrite.";

    static Dictionary<string, int> Windows(string text)
    {
        // every run of five words, fillers left out, with how often it occurs
        var words = MeaningGuard.Tokens(text).Where(w => !MeaningGuard.FillerTokens.Contains(w) && w != "like").ToArray();
        // A text of fewer than five kept words has no runs and gives an empty dictionary.
        return Enumerable.Range(0, Math.Max(0, words.Length - 4)).Select(i => string.Join(" ", words.Skip(i).Take(5))).GroupBy(w => w).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// What a repaired draft did wrong that the draft it repaired didn't, if anything:
    /// "filler" it put hesitations back in ("um", "basically", "like,", "you know", "I mean", "so yeah")
    /// "duplicate" a run of five words occurs more often than in the draft and in the transcript
    /// "ordinal" a list item now opens with an ordinal ("first", "第一", "premièrement") the draft didn't have
    /// "sticky" an embellishment or a number has been left behind
    /// </summary>
    public static string Defect(string repaired, string candidate, string transcript)
    {
        // A new hesitation word is judged by count, so a draft that already had one "um" may keep
        // it but not gain another.
        if (Enumerable.Any(new[] { "um", "uh", "uhm", "umm", "erm", "basically" },
            s => MeaningGuard.Tokens(repaired).Count(w => w == s) > MeaningGuard.Tokens(candidate).Count(w => w == s)))
        {
            return "filler";
        }
        // spoken fillers made of ordinary words, told apart by where they stand
        var amount = @"(?=[0-9]|(?:a\s+)?(?:couple|few|half|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|fifteen|twenty|thirty|forty|fifty|hundred|thousand)(?![\p{L}]))";
        var fillers = new[]
        {
            @"(?i)(?<![\p{L}])like(?:\s*,|\s+" + amount + ")",
            @"(?i)(?:^|[.!?,;—–]\s*)you\s+know\s*(?:[,;—–.!?]|$)",
            @"(?i)(?:^|[.!?,;—–]\s*)i\s+mean\s*[,;—–]",
            @"(?i)(?<![\p{L}])so,?\s+yeah(?![\p{L}])",
            @"(?i),\s*what\s*,\s*" + amount,
        };
        if (fillers.Any(p => TextUnicode.Re(p).Matches(repaired).Count > TextUnicode.Re(p).Matches(candidate).Count))
        {
            return "filler";
        }
        var before = Windows(candidate);
        var spoken = Windows(transcript);
        // A run must occur at least twice and more often than in both the draft and the
        // transcript, so repetition the speaker said stays.
        if (Windows(repaired).Any(w => w.Value >= 2 && w.Value > before.GetValueOrDefault(w.Key) && w.Value > spoken.GetValueOrDefault(w.Key)))
        {
            return "duplicate";
        }
        // The ordinal must follow a list marker at a line start; "第一" before a word like 次 or 年 is
        // ordinary counting and is not matched.
        var ordinal = TextUnicode.Re("(?m)^[\\t ]*(?:[0-9]{1,2}[.)]|[-•*])[\\t ]+(?:第(?>[一二三四五六七八九十]+)(?![次天年名周週届屆期批轮輪位])|[一二三四五六七八九十]是|首先|其次|(?i:(?:the\\s+)?(?:first|second|third|fourth|fifth)(?![\\p{L}\\p{N}'’-])|number\\s+(?:one|two|three|four|five)(?![\\p{L}\\p{N}])|premi[eè]rement|deuxi[eè]mement|troisi[eè]mement))");
        if (ordinal.Matches(repaired).Count > ordinal.Matches(candidate).Count)
        {
            return "ordinal";
        }
        // only a sticky word the draft still had and the repair lost counts
        var alreadyMissing = MissingSticky(transcript, candidate);
        // Sticky words are matched by label and spoken text, so a word the draft had already lost
        // doesn't fault the repair.
        if (MissingSticky(transcript, repaired).Any(w => !alreadyMissing.Any(k => k.Label == w.Label && k.Spoken == w.Spoken)))
        {
            return "sticky";
        }
        return null;
    }

    // takes off a rewrite tag the model echoed at the start and chat or prompt tags left at the end
    public static string StripLeakedTags(string text, string transcript)
    {
        // a literal tag inside the speaker's own words is part of the message, never a leak
        if (transcript.Contains('<'))
        {
            return text;
        }
        var withoutOpener = TextUnicode.Replace(text, @"(?i)^\s*<(?:rewrite|final|output)>\s*", "");
        // Repeated trailing tags are all taken off, with or without the pipes and the closing
        // bracket.
        return TextUnicode.Replace(withoutOpener, @"(?i)(?:\s*</?\|?(?:im_end|im_start|endoftext|final|rewrite|output|answer|problem|transcript)\|?>?)+\s*$", "");
    }
}
