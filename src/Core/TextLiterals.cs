using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>
/// Literals are the parts of a transcript a rewrite must keep character for character: e-mail
/// addresses, URLs, file paths, quoted text and code. The other passes read or change only the
/// prose around them.
/// </summary>
public static class TextLiterals
{
    // Trailing sentence punctuation after a URL or path belongs to the sentence, not the literal.
    const string Trailing = ".,;:!?。，；：！？";
    static readonly Regex Url = TextUnicode.Re(@"(?i)(?<![\p{L}\p{N}])(?:[a-z][a-z0-9+.\-]*://|www\.)[^\s<>""“”`]+");
    static readonly Regex WindowsPath = TextUnicode.Re(@"(?i)(?<![\p{L}\p{N}])[a-z]:\\[^\s<>""|?*]*|\\\\[^\s\\<>""|?*]+\\[^\s<>""|?*]+");
    // A relative path needs a letter before its first slash and a file extension, so "1/2.5" or
    // "and/or" stay prose.
    static readonly Regex UnixPath = TextUnicode.Re(@"(?<![\p{L}\p{N}_./~\\])(?:~|\.{1,2})?/[\w.\-]+(?:/[\w.\-]*)*|(?<![\p{L}\p{N}_./\\])[\w.\-]*[A-Za-z_][\w.\-]*(?:/[\w.\-]+)+\.[A-Za-z][A-Za-z0-9]{0,7}(?![\p{L}\p{N}])");
    static readonly Regex Quoted = TextUnicode.Re(@"""[^""\r\n]{1,200}""|“[^“”\r\n]{1,200}”");
    static readonly Regex Code = TextUnicode.Re(@"```[\s\S]*?```|`[^`\r\n]+`");

    public static string FormatSpokenAddresses(string text) => EmailAddresses.Format(text);

    /// <summary>
    /// Composes the text (NFC, never the compatibility NFKC) and writes the ASCII punctuation that
    /// follows a Han character in its full-width form: "我觉得,好" becomes "我觉得，好".
    /// Literals are left as they are.
    /// </summary>
    public static string NormalizeChinese(string text) => Preserve(text.Normalize(NormalizationForm.FormC), prose =>
    {
        if (!TextUnicode.HasHan(prose)) return prose;
        var han = "[" + TextUnicode.HanRange + "]";
        prose = TextUnicode.Replace(prose, $@"(?<={han})[ \t]*,[ \t]*", "，");
        prose = TextUnicode.Replace(prose, $@"(?<={han})[ \t]*\.(?=\s|$)", "。");
        prose = TextUnicode.Replace(prose, $@"(?<={han})[ \t]*\?", "？");
        prose = TextUnicode.Replace(prose, $@"(?<={han})[ \t]*!", "！");
        prose = TextUnicode.Replace(prose, $@"(?<={han})[ \t]*;[ \t]*", "；");
        return TextUnicode.Replace(prose, $@"(?<={han})[ \t]*:[ \t]*(?=\D|$)", "：");
    });

    /// <summary>
    /// The literals of a text in order. Where two candidates overlap the earlier one wins, and of
    /// two starting at the same place the longer one.
    /// </summary>
    public static List<TextSpan> Ranges(string text)
    {
        var found = EmailAddresses.Ranges(text);
        foreach (var pattern in new[] { Url, WindowsPath, UnixPath })
            foreach (Match m in pattern.Matches(text))
            {
                int end = m.Index + m.Length;
                // A closing bracket stays only when the literal opened one.
                while (end > m.Index + 1 && (Trailing.Contains(text[end - 1]) || text[end - 1] == ')' && text[m.Index..end].Count(c => c == '(') < text[m.Index..end].Count(c => c == ')'))) end--;
                found.Add(new TextSpan(m.Index, end - m.Index));
            }
        foreach (var pattern in new[] { Quoted, Code })
            foreach (Match m in pattern.Matches(text)) found.Add(new TextSpan(m.Index, m.Length));
        var kept = new List<TextSpan>();
        foreach (var span in found.OrderBy(s => s.Start).ThenByDescending(s => s.Length))
            if (!kept.Any(span.Overlaps)) kept.Add(span);
        return kept;
    }

    static string[] Values(string text) => [.. Ranges(text).Select(r => text.Substring(r.Start, r.Length))];

    /// <summary>The text with every literal replaced by a space.</summary>
    public static string Prose(string text)
    {
        var builder = new StringBuilder();
        int cursor = 0;
        foreach (var span in Ranges(text))
        {
            builder.Append(text, cursor, span.Start - cursor).Append(' ');
            cursor = span.End;
        }
        return builder.Append(text, cursor, text.Length - cursor).ToString();
    }

    /// <summary>
    /// Applies the transform to the prose only. Each literal is stood in for by one private-use
    /// character the text does not hold, so spacing rules still see a word there, and is put back
    /// unchanged afterwards.
    /// </summary>
    public static string Preserve(string text, Func<string, string> transform)
    {
        var spans = Ranges(text);
        if (spans.Count == 0) return transform(text);
        var marks = new Dictionary<char, string>();
        var builder = new StringBuilder();
        char next = '\uE000';
        int cursor = 0;
        foreach (var span in spans)
        {
            while (text.Contains(next)) next++;
            marks[next] = text.Substring(span.Start, span.Length);
            builder.Append(text, cursor, span.Start - cursor).Append(next++);
            cursor = span.End;
        }
        builder.Append(text, cursor, text.Length - cursor);
        var output = new StringBuilder();
        foreach (char c in transform(builder.ToString()))
            if (marks.TryGetValue(c, out var literal)) output.Append(literal); else output.Append(c);
        return output.ToString();
    }

    /// <summary>
    /// The literals of the source that the candidate lacks, and those the candidate has that the
    /// source doesn't, each counted as often as it occurs.
    /// </summary>
    public static (string[] Missing, string[] Added) Differences(string source, string candidate)
    {
        var added = Values(candidate).ToList();
        var missing = Values(source).Where(v => !added.Remove(v)).ToArray();
        return (missing, added.ToArray());
    }

    /// <summary>Whether the candidate keeps every literal of the source exactly and adds none.</summary>
    public static bool Preserved(string source, string candidate)
    {
        var (missing, added) = Differences(source, candidate);
        return missing.Length == 0 && added.Length == 0;
    }
}
