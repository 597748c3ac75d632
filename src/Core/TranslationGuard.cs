/*
 * Vets a machine translation against its source. For Catalan, Galician and Basque targets,
 * PreservesValues rejects output that changes the numbers, drops a dictionary term or loses a
 * quoted token. For Galician targets, Problems lists output words that look Portuguese. All
 * matching is ordinal, so accents and case must agree exactly.
 */
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// Conservative safeguards for external translation output.
public static class TranslationGuard
{
    /// <summary>
    /// These entries are compared with tokens that Words has lower-cased and normalized, so each
    /// entry must be lower case and in composed form.
    /// </summary>
    public static readonly HashSet<string> PortugueseWords = new(StringComparer.Ordinal)
    {
        "você","vocês","não","obrigado","obrigada","também","muito","muita","muitos",
        "muitas","uma","umas","com","em","minha","minhas","senhor","senhora","nenhum",
        "nenhuma","isso","então",
    };

    public static bool PreservesValues(
        string output,
        string source,
        TranslationLanguage target,
        IEnumerable<string>? dictionary = null
    )
    {
        if (target.Code is not ("ca" or "gl" or "eu"))
        {
            return true;
        }
        var (missing, added) = RewriteGuard.NumberDifferences(source, output);
        if (missing.Length > 0 || added.Length > 0)
        {
            return false;
        }
        foreach (var entry in dictionary ?? [])
        {
            if (entry.Length == 0)
            {
                continue;
            }
            // The source needs the term as a whole token, but the output check has only a left
            // boundary, so the term followed by a suffix still counts.
            var sourcePattern =
                "(?<![\\p{L}\\p{M}\\p{N}_])" + Regex.Escape(entry)
                + "(?![\\p{L}\\p{M}\\p{N}_])";
            if (
                Regex.IsMatch(source, sourcePattern, RegexOptions.CultureInvariant)
                && !Regex.IsMatch(
                    output,
                    "(?<![\\p{L}\\p{M}\\p{N}_])" + Regex.Escape(entry),
                    RegexOptions.CultureInvariant
                )
            )
            {
                return false;
            }
        }
        var words = Regex
            .Matches(output, @"[\p{L}\p{M}\p{N}_-]+")
            .Select(x => x.Value)
            .ToHashSet(StringComparer.Ordinal);
        // Each single token quoted in the source, such as «Ordre» or "v2", must reappear as a
        // whole token of the output; hyphens and underscores count as part of the token.
        return Regex
            .Matches(source, "[«“\"]([\\p{L}\\p{M}\\p{N}_-]+)[»”\"]")
            .All(x => words.Contains(x.Groups[1].Value));
    }

    public static string[] Problems(string output, string source, TranslationLanguage target)
    {
        return target.Code == "gl" ? PortugueseMarkers(output, source) : [];
    }

    public static string[] PortugueseMarkers(string output, string source)
    {
        var sourceWords = Words(source).ToHashSet(StringComparer.Ordinal);
        var found = new List<string>();
        foreach (var word in Words(output))
        {
            // Words that already occur in the source are never flagged, and each flagged word is
            // listed once, in first-seen order.
            if (sourceWords.Contains(word) || found.Contains(word))
            {
                continue;
            }
            if (
                word.Contains('ã')
                || word.Contains('õ')
                || word.Contains('ç')
                || (word.Contains("lh", StringComparison.Ordinal)
                    && !word.StartsWith("malhumor", StringComparison.Ordinal))
                || PortugueseWords.Contains(word)
                || word.EndsWith("agem", StringComparison.Ordinal)
                || word.EndsWith("agens", StringComparison.Ordinal)
            )
            {
                found.Add(word);
            }
        }
        return [.. found];
    }

    public static string[] Words(string text)
    {
        // FormC merges a decomposed ã into one character so that the Contains checks match; digits
        // split tokens, so "año2024" yields "año".
        return Regex
            .Matches(text.Normalize(System.Text.NormalizationForm.FormC).ToLowerInvariant(), @"[\p{L}\p{M}]+")
            .Select(x => x.Value)
            .ToArray();
    }
}
