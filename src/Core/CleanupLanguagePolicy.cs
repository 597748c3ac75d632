using System.Text;
using System.Text.RegularExpressions;
using ValriNor.Platform;

namespace ValriNor.Core;

/// <summary>
/// Decides whether word-level deletion-repair candidates are eligible for the
/// detected language of one final STT hypothesis.
/// </summary>
public static class CleanupLanguagePolicy
{
    /// <summary>
    /// Language tags are reduced to their primary subtag: " EN-us " becomes "en".
    /// </summary>
    static string Base(string code) => code.Trim().ToLowerInvariant().Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";

    public static bool PermitsWordRemoval(string text, IEnumerable<string>? languages)
    {
        // A null list means no language restriction, unlike an empty list, which turns removal
        // off.
        if (languages == null) return true;
        string[] desired = [.. languages.Select(Base).Where(x => x.Length > 0)];
        // No opt-in or any unsupported language: do not alter clean text speculatively.
        if (desired.Length == 0 || desired.Any(x => x is not ("en" or "zh")))
            return false;
        // Too little lexical evidence to judge the language; allow the cleanup.
        if (text.EnumerateRunes().Count(Rune.IsLetter) < 20) return true;
        // When detection gives no answer, the declared languages are trusted.
        string? detected = LanguageDetection.Detect(text);
        if (detected == null) return true;
        string language = Base(detected);
        if (language is "en" or "zh") return true;
        // A leading filler such as "um," can mislead the detector; retry once
        // without it.  The original text still governs editing.
        string neutralized = Regex.Replace(text, @"(?i)^\s*(?:um+|uh+|erm+|er)[,，]\s*", "");
        if (neutralized != text)
        {
            string? retry = LanguageDetection.Detect(neutralized);
            // The retry only confirms English, since the filler list is English.
            if (retry != null && Base(retry) == "en") return true;
        }
        return false;
    }
}
