using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>
/// Shared text helpers: Han detection, full-width folding and cached regular expressions with a
/// match timeout, so no rule can hang on a pathological transcript.
/// </summary>
public static class TextUnicode
{
    public const string HanRange = @"\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9";
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);
    static readonly ConcurrentDictionary<string, Regex> Cache = new();

    public static Regex Re(string pattern) => Cache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.CultureInvariant, Timeout));

    public static string Replace(string input, string pattern, string replacement) => Re(pattern).Replace(input, replacement);

    public static bool IsHan(Rune rune) => rune.Value is 0x3006 or 0x3007 or >= 0x3021 and <= 0x3029 or >= 0x3038 and <= 0x303A
        or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFA6D or >= 0xFA70 and <= 0xFAD9;

    public static bool HasHan(string text) => text.EnumerateRunes().Any(IsHan);

    /// Folds full-width ASCII forms (U+FF01–U+FF5E) and the ideographic space to their half-width forms.
    public static string HalfWidth(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (char c in text)
            builder.Append(c is >= '\uFF01' and <= '\uFF5E' ? (char)(c - 0xFEE0) : c == '\u3000' ? ' ' : c);
        return builder.ToString();
    }
}
