using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>Meaning-preservation checks for mixed Chinese/English transcripts (not a polishing dictionary).</summary>
public static class MixedLanguageGuard
{
    private static readonly HashSet<string> Sounds = new()
    {
        "um", "uh", "uhm", "umm", "er", "erm", "ah", "mm", "hmm", "huh"
    };

    public static bool IsMixed(string text)
    {
        var prose = TextLiterals.Prose(text);
        // Only hesitation sounds written in Han are ignored, so a transcript whose Han is just
        // those sounds still counts as unmixed.
        return prose.EnumerateRunes().Any(r => TextUnicode.IsHan(r) && !"嗯呃啊哦额".Contains(r.ToString(), StringComparison.Ordinal));
    }

    // English words in lower case, hesitation sounds dropped, immediate repeats of up to
    // four words collapsed, articles left out.
    private static string[] Tokens(string text, bool dropDiscourse)
    {
        // The lookbehind stops a match from starting inside a run of letters or digits, so "3D"
        // yields no token. The curly apostrophe is then normalised so "don’t" and "don't" compare
        // equal.
        var tokens = Regex.Matches(TextLiterals.Prose(text), @"(?<![A-Za-z0-9])[A-Za-z][A-Za-z0-9]*(?:['’][A-Za-z]+)?")
            .Select(m => m.Value.ToLowerInvariant().Replace('’', '\''))
            .Where(t => !Sounds.Contains(t) && !(dropDiscourse && MeaningGuard.FillerTokens.Contains(t)))
            .ToList();
        for (var i = 0; i < tokens.Count;)
        {
            var matched = false;
            // The repeat length is capped at four words and at half of what is left, so "we can we
            // can go" collapses to "we can go". The check retries at the same index after each
            // removal, which also collapses triple repeats.
            for (var unit = Math.Min(4, (tokens.Count - i) / 2); unit >= 1; unit--)
            {
                if (tokens.Skip(i).Take(unit).SequenceEqual(tokens.Skip(i + unit).Take(unit)))
                {
                    tokens.RemoveRange(i, unit);
                    matched = true;
                    break;
                }
            }
            if (!matched) i++;
        }
        return [.. tokens.Where(t => t != "a" && t != "an" && t != "the")];
    }

    /// <summary>True when the output keeps the English words of the transcript (or of its
    /// corrected reading) in the same order, or keeps them apart from fillers while adding
    /// no Han characters.</summary>
    public static bool Preserved(string source, string output)
    {
        // Unmixed transcripts are never checked and always pass.
        if (!IsMixed(source)) return true;
        var corrected = MeaningGuard.ResolveCorrections(source);
        var sources = new[] { source, corrected };
        var proposed = Tokens(output, false);
        // An exact match of the tokens, fillers included, against either reading passes without
        // looking at Han characters.
        if (sources.Any(c => Tokens(c, false).SequenceEqual(proposed))) return true;
        var outputHan = TextLiterals.Prose(output).EnumerateRunes().Where(TextUnicode.IsHan).GroupBy(r => r.Value).ToDictionary(g => g.Key, g => g.Count());
        return sources.Any(c =>
        {
            var available = TextLiterals.Prose(c).EnumerateRunes().Where(TextUnicode.IsHan).GroupBy(r => r.Value).ToDictionary(g => g.Key, g => g.Count());
            // The fallback accepts dropped fillers only if the output also adds no Han character
            // beyond the counts of that same reading.
            return outputHan.All(kv => available.GetValueOrDefault(kv.Key) >= kv.Value) && Tokens(c, true).SequenceEqual(Tokens(output, true));
        });
    }

    /// <summary>The English words removed and added, fillers left out, taken from whichever
    /// reading of the transcript (as spoken or corrected) needs the fewest changes.</summary>
    public static (string[] Removed, string[] Added) Differences(string source, string output)
    {
        if (!IsMixed(source)) return (Array.Empty<string>(), Array.Empty<string>());
        (string[] Removed, string[] Added)? best = null;
        foreach (var version in new[] { source, MeaningGuard.ResolveCorrections(source) })
        {
            var remaining = Tokens(output, true).ToList();
            // The removal is one-for-one, so a word spoken twice but kept once shows up once in
            // Removed. Whatever is left in remaining is what the output added.
            var removed = Tokens(version, true).Where(w => !remaining.Remove(w)).ToArray();
            // A tie keeps the reading as spoken, because the comparison is strict.
            if (best is null || removed.Length + remaining.Count < best.Value.Removed.Length + best.Value.Added.Length)
                best = (removed, remaining.ToArray());
        }
        return best ?? (Array.Empty<string>(), Array.Empty<string>());
    }

    /// <summary>True when every Han character of the output occurs in the source at least as often.</summary>
    public static bool AddsNoHan(string source, string output)
    {
        var available = TextLiterals.Prose(source).EnumerateRunes().Where(TextUnicode.IsHan).GroupBy(r => r.Value).ToDictionary(g => g.Key, g => g.Count());
        return TextLiterals.Prose(output).EnumerateRunes().Where(TextUnicode.IsHan).GroupBy(r => r.Value).All(g => available.GetValueOrDefault(g.Key) >= g.Count());
    }

    /// <summary>Fillers the original contained that the output lost, one by one so a repeat
    /// still protects the copy it echoes.</summary>
    public static string[] MissingDiscourse(string source, string output)
    {
        if (!IsMixed(source)) return [];
        var remaining = Tokens(output, false).ToList();
        return [.. Tokens(source, false).Where(MeaningGuard.FillerTokens.Contains).Where(w => !remaining.Remove(w))];
    }

    /// <summary>The words in the order they were spoken, words not found in the transcript
    /// last, in their given order.</summary>
    public static string[] InTranscriptOrder(IEnumerable<string> words, string source)
    {
        var spoken = Tokens(source, false);
        var used = new HashSet<int>();
        // The "is var a" and tuple trick records each claimed transcript position inside the
        // projection, so a repeated word takes the next unused occurrence. Words not found get
        // int.MaxValue and sort last, with ties kept in their given order.
        return words
            .Select((word, offset) => (word, offset, at: Enumerable.Range(0, spoken.Length).FirstOrDefault(i => !used.Contains(i) && spoken[i] == word, -1) is var a && (used.Add(a), true).Item2 ? (a < 0 ? int.MaxValue : a) : 0))
            .OrderBy(w => w.at).ThenBy(w => w.offset)
            .Select(w => w.word).ToArray();
    }

    /// <summary>The runs of Han characters the output has beyond the source's; characters
    /// forming a pair the source also contains are counted as added only after the others.</summary>
    public static string[] AddedHan(string source, string output)
    {
        var sourceProse = TextLiterals.Prose(source);
        var proposed = TextLiterals.Prose(output).EnumerateRunes().ToArray();
        var remaining = proposed.Where(TextUnicode.IsHan).GroupBy(r => r.Value).ToDictionary(g => g.Key, g => g.Count());
        foreach (var g in sourceProse.EnumerateRunes().Where(TextUnicode.IsHan).GroupBy(r => r.Value))
            remaining[g.Key] = remaining.GetValueOrDefault(g.Key) - g.Count();
        var paired = new bool[proposed.Length];
        for (var i = 0; i + 1 < proposed.Length; i++)
            if (TextUnicode.IsHan(proposed[i]) && TextUnicode.IsHan(proposed[i + 1]) &&
                sourceProse.Contains(proposed[i].ToString() + proposed[i + 1], StringComparison.Ordinal))
                paired[i] = paired[i + 1] = true;
        var matched = new bool[proposed.Length];
        // Unpaired characters claim the surplus first, so characters inside a pair the source also
        // has are reported as added only when nothing else can absorb the excess.
        foreach (var onlyPaired in new[] { false, true })
            for (var i = 0; i < proposed.Length; i++)
                if (TextUnicode.IsHan(proposed[i]) && !matched[i] && paired[i] == onlyPaired && remaining.GetValueOrDefault(proposed[i].Value) > 0)
                {
                    remaining[proposed[i].Value]--;
                    matched[i] = true;
                }
        var result = new List<string>();
        var current = "";
        for (var i = 0; i < proposed.Length; i++)
            if (matched[i]) current += proposed[i].ToString();
            else if (current.Length > 0) { result.Add(current); current = ""; }
        if (current.Length > 0) result.Add(current);
        return [.. result];
    }
}
