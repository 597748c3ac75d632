/*
 * Adjusts dictated text before it is inserted at a caret. Continues reports whether the text
 * before the caret ends mid-sentence. Echoes rejects output that opens with stray punctuation or
 * repeats text already before the caret. Spacing adds leading and trailing spaces around Latin,
 * digit and Han boundaries, and can lower-case a leading capital unless KeepsCapital protects it.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>
/// Spacing, capitalization and continuation rules for text inserted at a caret.
/// </summary>
public static class CaretText
{
    const string Closers = ")]}'\"”’」』）";
    const string CjkPunctuation = "，。！？、；：（）「」『』“”‘’…—";

    /// <summary>
    /// First and Last work on grapheme clusters, so a letter with combining marks counts as one
    /// unit.
    /// </summary>
    static string First(string text) => System.Globalization.StringInfo.GetNextTextElement(text);
    static string Last(string text)
    {
        var starts = System.Globalization.StringInfo.ParseCombiningCharacters(text);
        return text[starts[^1]..];
    }
    static bool Han(string text) => TextUnicode.IsHan(text.EnumerateRunes().FirstOrDefault());
    static bool Letter(string text) => text.EnumerateRunes().Any(Rune.IsLetter);
    static bool Number(string text) => text.EnumerateRunes().Any(Rune.IsNumber);

    /// <summary>Whether the preceding text on the current line ends mid-sentence.</summary>
    public static bool Continues(string? preceding)
    {
        // Only spaces and tabs are trimmed, so a trailing line break survives to the next check
        // and means a new line has begun.
        var trimmed = (preceding ?? "").TrimEnd(' ', '\t');
        if (trimmed.Length == 0 || Last(trimmed).Any(c => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029'))
            return false;
        // Closing brackets and quotes are peeled off first, so 'He said "Stop."' ends on the
        // period and does not continue.
        while (trimmed.Length > 0 && Closers.Contains(Last(trimmed), StringComparison.Ordinal))
        {
            trimmed = trimmed[..^Last(trimmed).Length];
        }
        return trimmed.Length > 0 && !".!?。！？…".Contains(Last(trimmed), StringComparison.Ordinal);
    }

    /// <summary>Whether output starts with stray punctuation or copies preceding text absent from the source.</summary>
    public static bool Echoes(string output, string source, string? preceding, bool continues = false)
    {
        string trimmed = output.Trim(), original = source.Trim();
        // Stray punctuation is only checked when the sentence continues or there is text before
        // the caret. A source that starts with the same mark makes the output's mark acceptable.
        if (((continues || preceding != null && preceding.Any(c => !char.IsWhiteSpace(c)))
            && trimmed.Length > 0 && ",.;:，。；：".Contains(trimmed[0]) && (original.Length == 0 || original[0] != trimmed[0])))
        {
            // A leading dot followed by a letter or digit is not stray punctuation.
            if (trimmed[0] != '.' || trimmed.Length == 1 || !Rune.IsLetter(Rune.GetRuneAt(trimmed, 1)) && !Rune.IsNumber(Rune.GetRuneAt(trimmed, 1)))
            return true;
        }
        string[] Letters(string text)
        {
            string lower = text.ToLowerInvariant();
            return [.. System.Globalization.StringInfo.ParseCombiningCharacters(lower)
                .Select(j => System.Globalization.StringInfo.GetNextTextElement(lower, j))
                .Where(x => Letter(x) || Number(x))];
        }
        string[] prior = Letters(preceding ?? "");
        if (prior.Length < 20) return false;
        string outputLetters = string.Concat(Letters(output)), sourceLetters = string.Concat(Letters(source));
        // Every 20-element run of the preceding text is tried. A run found in the output but not
        // in the source means the output copies text that already sits before the caret.
        for (int index = 0; index <= prior.Length - 20; index++)
        {
            string run = string.Concat(prior.Skip(index).Take(20));
            if (outputLetters.Contains(run, StringComparison.Ordinal) && !sourceLetters.Contains(run, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The capital is kept for forms of I, for all-caps words of two or more letters, and for
    /// dictionary terms whose first word matches and starts upper-case.
    /// </summary>
    public static bool KeepsCapital(string text, IEnumerable<string>? dictionary = null)
    {
        string first = Regex.Match(text, @"^[\p{L}\p{M}\p{N}'’]+").Value;
        if (first.Length == 0) return false;
        string[] spellings = ["I", "I'm", "I'll", "I've", "I'd"];
        if (spellings.Contains(first.Replace('’', '\''))
            || first.EnumerateRunes().Where(Rune.IsLetter).Count() >= 2 && first.EnumerateRunes().Where(Rune.IsLetter).All(Rune.IsUpper)) return true;
        if ((dictionary ?? []).Any(term => Regex.Match(term, @"^[\p{L}\p{M}\p{N}'’]+").Value == first && Rune.IsUpper(Rune.GetRuneAt(first, 0)))) return true;
        foreach (Match match in Regex.Matches(text, @"[\p{L}\p{M}\p{N}'’]+"))
        {
            if (match.Index == 0 || match.Value != first) continue;
            int previous = match.Index - 1;
            while (previous >= 0 && (text[previous] == '\t' || text[previous] == ' ')) previous--;
            if (previous >= 0 && !".!?。！？\n\r…".Contains(text[previous])) return true;
        }
        return false;
    }

    public static string Spacing(string text, string? preceding, string? following, int selectedLength, bool chromium, bool cjkSpacing, IEnumerable<string>? dictionary = null)
    {
        if (text.Length == 0) return text;
        string first = First(text);
        string result = text;
        bool firstLetter = Letter(first) && !Han(first) || Number(first), firstHan = Han(first);
        if (!string.IsNullOrEmpty(preceding))
        {
            string lastText = Last(preceding);
            if (!lastText.All(char.IsWhiteSpace) && !"([{\"'“‘「『（".Contains(lastText, StringComparison.Ordinal))
            {
                if (firstHan)
                {
                    // Before Han text, a space follows a Latin letter or digit only when
                    // cjkSpacing is on. A space always follows ASCII sentence punctuation.
                    if (!Han(lastText) && !CjkPunctuation.Contains(lastText, StringComparison.Ordinal)
                        && (Letter(lastText) || Number(lastText)) && cjkSpacing || ".,!?;:".Contains(lastText, StringComparison.Ordinal)) result = " " + result;
                }
                else if (firstLetter)
                {
                    if (Han(lastText))
                    { if (cjkSpacing) result = " " + result; }
                    else if (!CjkPunctuation.Contains(lastText, StringComparison.Ordinal)) result = " " + result;
                }
                // Outside Chromium, a capital after a letter or comma is lower-cased, so "World
                // is" after "hello" becomes " world is". This is skipped for a leading email
                // address, a single-element text, a second element that is not lowercase, or a
                // word KeepsCapital protects.
                if (firstLetter && !chromium && (Letter(lastText) || lastText == ",") && !Han(lastText)
                    && !EmailAddresses.Ranges(text).Any(r => r.Start == 0) && text.Length > first.Length
                    && First(text[first.Length..]).EnumerateRunes().Any(Rune.IsLower)
                    && !KeepsCapital(text, dictionary))
                    result = new string(result.TakeWhile(c => c == ' ').ToArray()) + first.ToLowerInvariant() + text[first.Length..];
            }
        }
        // When a selection exists, the text replaces it, so no trailing space is added. Otherwise
        // a space goes before a following letter or digit when the inserted text ends in one or in
        // ASCII punctuation.
        if (string.IsNullOrEmpty(following) || selectedLength != 0) return result;
        string next = First(following), last = Last(result);
        return (Letter(next) || Number(next)) && !Han(next)
            && (Letter(last) || Number(last) || ".,!?;:".Contains(last, StringComparison.Ordinal)) && !Han(last)
            ? result + " " : result;
    }
}
