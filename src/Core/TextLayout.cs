/*
 * Reshapes dictated text into paragraphs and tidies lists and sign-offs, mostly by splitting on
 * '\n' and working line by line. Paragraphs is the main entry point. It skips its prose steps when
 * the transcript holds a spoken break. For prose it first rejoins split fragments, then may
 * collapse one-line paragraphs into one, and otherwise splits long lines. Text with no line break
 * is split at topic markers once it is long. Sentences underlies most decisions. The patterns and
 * word sets are static and read-only, and no method keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

public static class TextLayout
{
    /// <summary>
    /// True when the transcript has a literal newline or a spoken "new paragraph"/"next line" style
    /// command in one of several languages; Paragraphs then skips its prose joining and splitting
    /// steps.
    /// </summary>
    public static bool HasSpokenBreak(string text) => TextUnicode.Re(
        @"(?i)\n|\b(?:new|next) (?:paragraph|line)\b|下一段|新段落|另起一段|换行|換行|nouveau paragraphe|à la ligne").IsMatch(text);

    /// <summary>
    /// Quote and bracket characters that may trail sentence-end punctuation; Sentences keeps them
    /// with the sentence, and JoinedShortMessage strips them before checking the final stop.
    /// </summary>
    private const string Closers = "\"'”’)）」』]";

    /// <summary>
    /// A line counts as a list item when it opens with a bullet, a one- or two-digit number
    /// followed by '.', ')' or '、', or a single letter with '.' or ')', and then whitespace.
    /// </summary>
    private static readonly Regex ListItem = TextUnicode.Re(
        @"^[\t ]*(?:[-•*]|[0-9]{1,2}[.)、]|[a-z][.)])[\t ]+");
    /// <summary>
    /// The whole line must be a greeting: a greeting word, up to 40 characters with no sentence
    /// stop, and an optional comma, colon or bang, so "Hi Sam," matches but "Hi Sam. How are you?"
    /// does not.
    /// </summary>
    private static readonly Regex Greeting = TextUnicode.Re(@"(?i)^[\t ]*(?:hi|hey|hello|dear|good (?:morning|afternoon|evening)|bonjour|salut|coucou|你好|您好|嗨)\b[^.!?。！？]{0,40}[,，:：!！]?[\t ]*$");
    /// <summary>
    /// The whole line must be one sign-off phrase, optionally followed by a comma or bang; anything
    /// more after it means no match.
    /// </summary>
    private static readonly Regex Closing = TextUnicode.Re(@"(?i)^[\t ]*(?:best|best regards|kind regards|warm regards|warmly|regards|thanks|thank you|thanks again|many thanks|cheers|sincerely|yours|all the best|talk soon|take care|love|xoxo|merci|bien à vous|cordialement|à bientôt|bises)[\t ]*[,!]?[\t ]*$");

    /// <summary>
    /// Stored without the final dot because Sentences takes the word before the '.' it is testing,
    /// so "e.g." is seen as "e.g".
    /// </summary>
    private static readonly HashSet<string> Abbreviations = new() { "mr", "mrs", "ms", "dr", "st", "vs", "etc", "e.g", "i.e", "jr", "sr", "inc", "ltd", "no", "a.m", "p.m", "approx", "fig", "u.s" };
    private static readonly string[] Markers = [
        "another thing", "the other thing", "one more thing", "by the way", "also",
        "as for", "separately", "anyway", "另外", "还有", "還有", "其次", "最后", "最後"
    ];
    /// <summary>
    /// Markers that also count after a leading "and ", so "And also, ..." opens a topic.
    /// </summary>
    private static readonly HashSet<string> AndMarkers = new(StringComparer.Ordinal) {
        "another thing", "the other thing", "one more thing", "by the way", "also" };

    /// <summary>
    /// One leading "and"/"so" (with optional comma) is dropped before the check, and a curly
    /// apostrophe is made straight. "And could you send it?" passes; "pleased to help" fails
    /// because a letter follows "please".
    /// </summary>
    private static bool StartsRequest(string sentence)
    {
        string lower = sentence.Trim(' ', '\t').ToLowerInvariant().Replace('’', '\'');
        foreach (string lead in new[] { "and ", "and, ", "so ", "so, " })
        {
            if (lower.StartsWith(lead, StringComparison.Ordinal))
            {
                lower = lower[lead.Length..];
                break;
            }
        }
        return new[] { "can you", "could you", "can we", "could we", "please", "we need", "we really need", "i need" }
            .Any(m => lower.StartsWith(m, StringComparison.Ordinal)
                && (lower.Length == m.Length || !char.IsLetter(lower[m.Length])));
    }

    /// <summary>
    /// Counts text elements, weighting a Han element 3 and any other 1, so "你好 ok" weighs 3+3+1+1+1
    /// = 9.
    /// </summary>
    private static int WeightedLength(string text)
        => StringInfo.ParseCombiningCharacters(text).Sum(i => TextUnicode.IsHan(Rune.GetRuneAt(text, i)) ? 3 : 1);

    // A short note dictated in one breath can come back as separate
    // one-line paragraphs. When every line is a closed sentence, none is a
    // list item, greeting or sign-off, and the whole note is short, the
    // lines are joined into a single paragraph.
    public static string? JoinedShortMessage(string text, string? transcript = null)
    {
        string trimmed = text.Trim();
        // A single-line note has nothing to join, and notes heavier than 700 are left as laid out.
        if (!trimmed.Contains('\n') || WeightedLength(trimmed) > 700) return null;

        // Groups non-blank lines into paragraphs separated by blank lines.
        var paragraphs = new List<List<string>>();
        var current = new List<string>();
        foreach (string rawLine in trimmed.Split('\n'))
        {
            string line = rawLine.Trim(' ', '\t');
            if (line.Length == 0)
            {
                if (current.Count > 0) { paragraphs.Add(current); current = []; }
                continue;
            }
            current.Add(line);
        }
        if (current.Count > 0) paragraphs.Add(current);
        // Needs at least two paragraphs, each exactly one line; a multi-line paragraph shows
        // deliberate layout.
        if (paragraphs.Count < 2 || paragraphs.Any(p => p.Count != 1)) return null;

        string[] lines = paragraphs.Select(p => p[0]).ToArray();
        int sentenceCount = 0;
        foreach (string line in lines)
        {
            // Trailing quotes and brackets are stripped so a line ending in .") still counts as
            // closed.
            string unclosed = line.TrimEnd(Closers.ToCharArray());
            if (ListItem.IsMatch(line) || Greeting.IsMatch(line) || Closing.IsMatch(line)
                || unclosed.Length == 0 || ".!?…。！？".IndexOf(unclosed[^1]) < 0) return null;
            sentenceCount += Sentences(line).Count;
        }
        // More than six sentences in all is too long to be one breath.
        if (sentenceCount > 6) return null;
        var spoken = transcript is null ? new HashSet<string>() : TextTopicPolicy.QualifyingMarkers(transcript);
        if (spoken.Count > 0)
        {
            var all = new List<string>();
            // starts holds the index in all of each line's first sentence, so a topic marker can
            // be checked where each line begins.
            var starts = new List<int>();
            foreach (string line in lines)
            {
                starts.Add(all.Count);
                all.AddRange(Sentences(line).Select(s => s.Trim()).Where(s => s.Length > 0));
            }
            // When every later line opens on a topic marker the speaker
            // actually said, the breaks were meant and the layout stays.
            if (starts.Skip(1).All(start => start < all.Count
                && TextTopicPolicy.StrongMarker(all[start]) is { } marker
                && spoken.Contains(marker) && TextTopicPolicy.OpensTail(all, start))) return null;
        }
        string joined = "";
        foreach (string line in lines)
        {
            // Lines ending in a CJK stop are joined without a space; others get one space.
            if (joined.Length > 0 && "。！？".IndexOf(joined[^1]) < 0) joined += " ";
            joined += line;
        }
        // Trim dropped any trailing newline, so a single one is put back when the input had it.
        return text.EndsWith('\n') ? joined + "\n" : joined;
    }

    // A phrase can come back cut in two, each half standing alone between
    // blank lines. The halves are joined when the first ends in a letter,
    // digit or comma and is neither a list item, a greeting nor a sign-off,
    // the second starts with a lowercase letter and is no list item, and
    // the transcript says the words around the break in that order.
    public static string RejoinedFragments(string text, string transcript)
    {
        List<string> lines = [.. text.Split('\n')];
        bool Blank(int p) => string.IsNullOrWhiteSpace(lines[p]);
        bool changed = false;
        for (int i = 0; i < lines.Count;)
        {
            if (Blank(i)) { i++; continue; }
            int j = i + 1;
            while (j < lines.Count && Blank(j)) j++;
            // j <= i + 1 means the next line follows with no blank line between, and j reaching
            // the end means there is no second half; either way scanning resumes at j.
            if (j <= i + 1 || j >= lines.Count) { i = j; continue; }
            string before = lines[i].Trim(' ', '\t');
            string after = lines[j].Trim(' ', '\t');
            // Each half must be its own paragraph, with a blank line or the text edge on both
            // sides.
            bool standsAlone = (i == 0 || Blank(i - 1)) && (j + 1 == lines.Count || Blank(j + 1));
            // On an empty line LastOrDefault gives U+0000, which the Length checks below reject.
            var lead = before.EnumerateRunes().LastOrDefault();
            var wordStart = after.EnumerateRunes().FirstOrDefault();
            bool endsOpen = before.Length > 0 && (Rune.IsLetter(lead) || Rune.IsNumber(lead) || lead.Value is ',' or '，');
            bool freestanding = endsOpen && !ListItem.IsMatch(before)
                && !Greeting.IsMatch(before) && !Closing.IsMatch(before);
            bool continues = after.Length > 0 && Rune.IsLetter(wordStart)
                && Rune.IsLower(wordStart) && !ListItem.IsMatch(after);
            if (standsAlone && freestanding && continues && TranscriptSays(transcript, before, after))
            {
                lines[i] = before + " " + after;
                lines.RemoveRange(i + 1, j - i);
                changed = true;
                // A line joined here may still join the next one on this
                // same pass.
                continue;
            }
            i = j;
        }
        // Returns the input string itself when nothing was joined.
        return changed ? string.Join("\n", lines) : text;
    }

    // The last two words before the break and the first two after it must
    // stand next to each other in the transcript, with at most a comma
    // between them.
    private static bool TranscriptSays(string transcript, string before, string after)
    {
        // Words are runs of letters, digits and apostrophes.
        string[] lead = Regex.Matches(before, @"[\p{L}\p{N}'’]+")
            .Select(m => m.Value).TakeLast(2).ToArray();
        string[] tail = Regex.Matches(after, @"[\p{L}\p{N}'’]+")
            .Select(m => m.Value).Take(2).ToArray();
        string Run(string[] part) => string.Join(@"\s+", part.Select(Regex.Escape));
        // For "sent to the" and "office today" the pattern is "to\s+the[,，]?\s+office\s+today",
        // case-insensitive, with lookarounds so no word inside a longer one matches.
        return lead.Length > 0 && tail.Length > 0 && TextUnicode.Re(
            @"(?i)(?<![\p{L}\p{N}'’])" + Run(lead) + @"[,，]?\s+" + Run(tail) + @"(?![\p{L}\p{N}'’])"
        ).IsMatch(transcript);
    }

    // Once the text holds at least seven sentences, a line of more than
    // four is split into paragraphs at topic markers and at the first of a
    // run of requests.
    public static string SplitLongParagraphs(string text)
    {
        string[] lines = text.Split('\n');
        // The sentence count covers all lines together, not just the line being split.
        if (lines.Sum(l => Sentences(l).Count) < 7) return text;
        for (int i = 0; i < lines.Length; i++)
        {
            var items = Sentences(lines[i]);
            // Lines of four or fewer sentences, list items, greetings and sign-offs are left
            // whole.
            if (items.Count <= 4 || ListItem.IsMatch(lines[i]) || Greeting.IsMatch(lines[i]) || Closing.IsMatch(lines[i])) continue;
            var pending = new Queue<List<string>>();
            pending.Enqueue(items);
            var paragraphs = new List<List<string>>();
            while (pending.Count > 0)
            {
                var part = pending.Dequeue();
                int at = -1;
                // A split point is sought only from index 2 to Count - 2, so each piece keeps at
                // least two sentences; pieces of four or fewer are final.
                if (part.Count > 4)
                    for (int j = 2; j <= part.Count - 2; j++)
                        if (StartsMarker(part[j]) || (StartsRequest(part[j]) && !StartsRequest(part[j - 1])))
                        { at = j; break; }
                if (at < 0) { paragraphs.Add(part); continue; }
                // Both halves go to the front of the queue ahead of the pieces still waiting, so
                // paragraphs come out in text order. With nine sentences and a marker at index 3,
                // the first three become a paragraph and the other six are searched again.
                var rest = pending.ToArray();
                pending.Clear();
                pending.Enqueue([.. part.Take(at)]);
                pending.Enqueue([.. part.Skip(at)]);
                foreach (var later in rest) pending.Enqueue(later);
            }
            // Sentences carry their trailing spaces, so all but the last paragraph are trimmed
            // before the blank line; the last keeps its original ending.
            if (paragraphs.Count > 1) lines[i] = string.Join("\n\n",
                paragraphs.Select((p, n) => n < paragraphs.Count - 1 ? string.Concat(p).TrimEnd(' ', '\t') : string.Concat(p)));
        }
        return string.Join("\n", lines);
    }

    // A lead-in ending in a colon that shares its line with earlier
    // sentences gets a paragraph of its own above the list.
    public static string SeparateListIntro(string text)
    {
        if (!text.Contains('\n')) return text;
        string[] lines = text.Split('\n');
        var intros = new List<int>();
        // For each run of list lines, the nearest non-blank line above the first item is taken as
        // its lead-in.
        for (int i = 0; i < lines.Length;)
        {
            if (!ListItem.IsMatch(lines[i])) { i++; continue; }
            int intro = i - 1;
            while (intro >= 0 && string.IsNullOrWhiteSpace(lines[intro])) intro--;
            if (intro >= 0) intros.Add(intro);
            // Skips the rest of the current run of items.
            while (++i < lines.Length && ListItem.IsMatch(lines[i])) { }
        }
        foreach (int intro in intros.AsEnumerable().Reverse())
        {
            string line = lines[intro];
            // Only a lead-in ending in a colon is split, and never one that is itself a list item
            // or greeting.
            if (line.TrimEnd().LastOrDefault() is not (':' or '：')
                || ListItem.IsMatch(line) || Greeting.IsMatch(line)) continue;
            var parts = Sentences(line);
            // "Thanks for the call. Here is what we need:" becomes "Thanks for the call." and
            // "Here is what we need:" with a blank line between.
            if (parts.Count >= 2) lines[intro] = string.Concat(parts.Take(parts.Count - 1)).TrimEnd(' ', '\t') + "\n\n" + parts[^1];
        }
        return string.Join("\n", lines);
    }

    // A name straight under a sign-off loses the full stop dictation gave
    // it, unless it is a single letter or ends in a company or name suffix.
    public static string SignOff(string text)
    {
        string[] lines = text.Split('\n');
        // The name must be the last non-blank line, with the sign-off on the line directly above
        // it.
        int last = Array.FindLastIndex(lines, l => !string.IsNullOrWhiteSpace(l));
        if (last <= 0 || !Closing.IsMatch(lines[last - 1])) return text;
        // One to three capitalised words ending in a full stop; group 1 is the line without the
        // stop.
        var name = TextUnicode.Re(@"^([\t ]*\p{Lu}[\p{L}'’-]*(?:[\t ]+\p{Lu}[\p{L}'’-]*){0,2})\.[\t ]*$").Match(lines[last]);
        if (!name.Success) return text;
        string alone = name.Groups[1].Value;
        // "J." keeps its stop, and so does a name whose last word is a listed suffix, such as
        // "Acme Inc.".
        if (alone.Trim().Length <= 1 || new[] { "Inc", "Ltd", "Co", "Corp", "Jr", "Sr" }
            .Contains(Regex.Matches(alone, @"\S+").Last().Value)) return text;
        lines[last] = alone;
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Splits text into sentences that keep their stops, closers and following spaces, so joining
    /// the items gives back the text apart from pieces that are only whitespace.
    /// </summary>
    public static List<string> Sentences(string text)
    {
        // Punctuation inside ranges from TextLiterals.Ranges does not end a sentence, except stops
        // trimmed from the end of a range.
        TextSpan[] literals = TextLiterals.Ranges(text).Select(r =>
        {
            // Punctuation trailing a literal still ends a sentence.
            int end = r.End;
            while (end > r.Start + 1 && ".,;:!?)".IndexOf(text[end - 1]) >= 0) end--;
            return new TextSpan(r.Start, end - r.Start);
        }).ToArray();
        var items = new List<string>();
        int start = 0;
        for (int i = 0; i < text.Length;)
        {
            int at = i;
            char c = text[i++];
            if (literals.Any(r => r.Start <= at && at < r.End)) continue;
            // CJK stops end a sentence with no following space needed.
            bool cjk = "。！？".Contains(c);
            if (!cjk && ".!?".IndexOf(c) < 0) continue;
            int end = i;
            while (end < text.Length && (Closers.Contains(text[end]) || (cjk ? "。！？" : ".!?").Contains(text[end]))) end++;
            if (!cjk)
            {
                int j = end;
                while (j < text.Length && (text[j] is ' ' or '\t')) j++;
                // A Latin stop needs whitespace after it and more text to follow, so "3.5" does
                // not split; a stop at the very end is picked up by the remainder step below.
                if (j == end || j == text.Length) continue;
                char next = text[j];
                // The next sentence must open with an uppercase letter, a digit, a closer, an
                // opening quote or bracket, or a Han character; "e.g. the" does not split.
                if (!char.IsUpper(next) && !char.IsNumber(next) && !Closers.Contains(next) && !"“‘(".Contains(next) && !TextUnicode.IsHan(Rune.GetRuneAt(text, j))) continue;
                if (c == '.')
                {
                    // The word before a '.' is checked against Abbreviations and single letters,
                    // so "Dr. Smith" and "J. Smith" stay in one sentence.
                    string word = Regex.Matches(text[start..at], @"\S+").LastOrDefault()?.Value.ToLowerInvariant() ?? "";
                    if (Abbreviations.Contains(word) || (word.Length == 1 && char.IsLetter(word[0]))) continue;
                }
            }
            while (end < text.Length && (text[end] is ' ' or '\t')) end++;
            items.Add(text[start..end]);
            start = i = end;
        }
        if (start < text.Length) items.Add(text[start..]);
        return items.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    // Whether value opens with marker as a whole word; Han markers need no
    // word boundary.
    internal static bool StartsWithMarker(string marker, string value)
        => value.StartsWith(marker, StringComparison.Ordinal)
            && (TextUnicode.HasHan(marker) || value.Length == marker.Length || !char.IsLetter(value[marker.Length]));

    /// <summary>
    /// Case-insensitive test on the trimmed sentence: "Anyway, ..." and "And by the way ..." pass,
    /// "Alsop said" does not.
    /// </summary>
    private static bool StartsMarker(string text)
    {
        string lower = text.Trim().ToLowerInvariant();
        return Markers.Any(m => StartsWithMarker(m, lower)) || (lower.StartsWith("and ", StringComparison.Ordinal) && AndMarkers.Any(m => StartsWithMarker(m, lower[4..])));
    }

    /// <summary>
    /// Same weights and thresholds as Paragraphs uses for single-line text: over 600, or at least
    /// seven sentences and at least 300.
    /// </summary>
    public static bool IsLong(string text)
    {
        int weighted = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext()) weighted += TextUnicode.HasHan(elements.GetTextElement()) ? 3 : 1;
        return weighted > 600 || (Sentences(text).Count >= 7 && weighted >= 300);
    }

    public static string Paragraphs(string text, bool prose = false, string? transcript = null, bool rejoinFragments = true)
    {
        // A spoken break turns off all the prose steps below.
        bool spokenBreak = transcript is not null && HasSpokenBreak(transcript);
        // Fragments are rejoined first, so JoinedShortMessage sees each rejoined phrase as one
        // line.
        if (prose && !spokenBreak && rejoinFragments && transcript is not null) text = RejoinedFragments(text, transcript);
        if (prose && !spokenBreak && JoinedShortMessage(text, transcript) is { } flat) return flat;
        // Text that already has line breaks is only split further when it is prose; otherwise it
        // is returned as is.
        if (text.Any(c => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029'))
            return prose && !spokenBreak ? SplitLongParagraphs(text) : text;
        // Inline lists with two or more markers, such as "1. milk 2. eggs", are left unchanged.
        if (text.Any(c => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029') || Regex.IsMatch(text, @"(?:^|\s)(?:[0-9]{1,2}[.)]|[-•*])\s+\S[\s\S]*\s(?:[0-9]{1,2}[.)]|[-•*])\s+\S")) return text;
        var items = Sentences(text);
        int weight = 0;
        var e = StringInfo.GetTextElementEnumerator(text);
        while (e.MoveNext()) weight += TextUnicode.HasHan(e.GetTextElement()) ? 3 : 1;
        // Short text is returned unchanged: 600 or less, and either fewer than seven sentences or
        // under 300.
        if (weight <= 600 && (items.Count < 7 || weight < 300)) return text;
        var parts = new List<string>();
        int begin = 0;
        for (int i = 0; i < items.Count; i++)
            if (i - begin >= 2 && items.Count - i >= 2 && (StartsMarker(items[i]) || (prose && items.Count >= 7 && StartsRequest(items[i]) && !StartsRequest(items[i - 1]))))
            { parts.Add(string.Concat(items.Skip(begin).Take(i - begin)).Trim()); begin = i; }
        // With no break point the text is returned untrimmed.
        if (parts.Count == 0) return text;
        parts.Add(string.Concat(items.Skip(begin)).Trim());
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Removes the full stop dictation adds to the last item of a list whose other items end in a
    /// letter or digit.
    /// </summary>
    public static string Lists(string text)
    {
        // Unlike ListItem, this needs a non-space after the marker, and the letter marker may be A
        // to Z or a to z.
        static bool Item(string line) => Regex.IsMatch(line, @"^[\t ]*(?:[-•*]|[0-9]{1,2}[.)]|[A-Za-z][.)])[\t ]+\S");
        if (!text.Contains('\n')) return text;
        string[] lines = text.Split('\n');
        var abbr = new HashSet<string> { "etc", "e.g", "i.e", "inc", "ltd", "co", "corp", "jr", "sr", "st", "vs", "a.m", "p.m", "no", "approx", "dept", "u.s" };
        for (int i = 0; i < lines.Length;)
        {
            if (!Item(lines[i])) { i++; continue; }
            int end = i;
            while (end + 1 < lines.Length && Item(lines[end + 1])) end++;
            // A run needs at least two items, and every item before the last must end in a letter
            // or digit.
            if (end <= i || !lines[i..end].All(line => line.TrimEnd().Length > 0 && char.IsLetterOrDigit(line.TrimEnd()[^1]))) { i = end + 1; continue; }
            string value = Regex.Replace(lines[end], @"^[\t ]*(?:[-•*]|[0-9]{1,2}[.)]|[A-Za-z][.)])[\t ]+", "").Trim();
            // The last item's text after its marker must end in '.' or '。'.
            if (value.Length < 2 || value[^1] is not ('.' or '。')) { i = end + 1; continue; }
            string core = value[..^1];
            string word = Regex.Matches(core, @"\S+").LastOrDefault()?.Value.ToLowerInvariant() ?? "";
            // The stop stays when the item holds its own sentence stop, or ends in an abbreviation
            // or single letter; "- milk\n- eggs\n- bread." loses only the final stop.
            if (!char.IsLetterOrDigit(core[^1]) || Regex.IsMatch(core, @"[.!?](?:\s|$)|[。！？]") || abbr.Contains(word)
                || (word.Length == 1 && char.IsLetter(word[0]))) { i = end + 1; continue; }
            // Removes the last occurrence of that stop in the line, keeping any whitespace after
            // it.
            lines[end] = lines[end][..lines[end].LastIndexOf(value[^1])] + lines[end][(lines[end].LastIndexOf(value[^1]) + 1)..];
            i = end + 1;
        }
        return string.Join("\n", lines);
    }
}
