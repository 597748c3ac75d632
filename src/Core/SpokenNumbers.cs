/*
 * Finds runs of English number words in text and turns each run into its numeric value. Phrases
 * matches whole letter-only words, looks each one up in Number, and asks Continues whether it
 * extends the current run or starts a new one. Values lists the run values, and Comparison writes
 * them back into the text as digits, normalising percent wording and digit-grouping commas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

public static class SpokenNumbers
{
    private static readonly string[] Units = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen"];
    private static readonly string[] Tens = ["twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety"];
    /// <summary>
    /// Start and Length are character offsets into the scanned text, and Words counts number words
    /// only, never a joining "and".
    /// </summary>
    public sealed record Phrase(int Start, int Length, long Value, int Words)
    {
        /// <summary>
        /// A single word up to ten, such as "seven", is small; "twelve" or "two hundred" are not.
        /// </summary>
        public bool IsSmall => Words == 1 && Value <= 10;
    }

    private enum Kind
    {
        Unit, Teen, Ten, Hundred, Scale
    }

    public static Phrase[] Phrases(string text)
    {
        var result = new List<Phrase>();
        int? start = null;
        int end = 0, count = 0, pendingEnd = -1;
        // For "two thousand three hundred five": two sets current to 2, thousand moves 2000 into
        // total, three hundred makes current 300, five makes it 305, and Flush emits 2305.
        long total = 0, current = 0;
        Kind? last = null;
        long? scale = null;
        void Flush()
        {
            if (start is int value)
                result.Add(new Phrase(value, end - value, total + current, count));
            start = null; end = count = 0; total = current = 0;
            last = null; scale = null; pendingEnd = -1;
        }
        // Only spaces, tabs or hyphens may separate words, so "forty-two" joins but "forty, two"
        // splits.
        bool SpaceOnly(int from, int to)
            => text[from..to].All(static c => c is ' ' or '\t' or '-');

        foreach (Match match in TextUnicode.Re(@"(?<![\p{L}\p{N}'’])\p{L}+(?![\p{L}'’])").Matches(text))
        {
            string word = match.Value.ToLowerInvariant();
            // An "and" joins only once, directly after hundred or a scale word, so "one hundred
            // and five" gives 105.
            if (word == "and" && last is Kind.Hundred or Kind.Scale && pendingEnd < 0 && SpaceOnly(end, match.Index))
            {
                // The end of "and" is not stored in end, so a run ending in "and" leaves it out of
                // the phrase's length.
                pendingEnd = match.Index + match.Length;
                continue;
            }
            var number = Number(word);
            if (number is null) { Flush(); continue; }
            if (last is null || !SpaceOnly(pendingEnd >= 0 ? pendingEnd : end, match.Index) || !Continues(last.Value, number.Value.Kind, scale, number.Value.Value))
                Flush();
            start ??= match.Index; pendingEnd = -1;
            switch (number.Value.Kind)
            {
                case Kind.Unit or Kind.Teen or Kind.Ten: current += number.Value.Value; break;
                // A bare "hundred" counts as one hundred and multiplies only the group under the
                // current scale.
                case Kind.Hundred: current = Math.Max(current, 1) * 100; break;
                // Later scales must be smaller, so "two million three thousand" joins while
                // "thousand thousand" splits into two runs.
                case Kind.Scale: total += Math.Max(current, 1) * number.Value.Value; current = 0; scale = number.Value.Value; break;
            }
            last = number.Value.Kind;
            end = match.Index + match.Length;
            count++;
        }
        Flush();
        return result.ToArray();
    }

    private static (Kind Kind, long Value)? Number(string word)
    {
        int index = Array.IndexOf(Units, word);
        // Indices 0 to 9 are units and 10 to 19 are teens.
        if (index >= 0) return (index < 10 ? Kind.Unit : Kind.Teen, index);
        index = Array.IndexOf(Tens, word);
        // Index 0 is twenty, so (0 + 2) * 10 gives 20.
        if (index >= 0) return (Kind.Ten, (index + 2) * 10);
        return word switch
        {
            "hundred" => (Kind.Hundred, 100),
            "thousand" => (Kind.Scale, 1_000),
            "million" => (Kind.Scale, 1_000_000),
            "billion" => (Kind.Scale, 1_000_000_000),
            _ => null,
        };
    }

    /// <summary>
    /// A ten may take a unit ("twenty one") but not a teen or another ten, and a unit never follows
    /// another unit.
    /// </summary>
    private static bool Continues(Kind previous, Kind next, long? scale, long value) => previous switch
    {
        Kind.Hundred => next is Kind.Unit or Kind.Teen or Kind.Ten || next is Kind.Scale && (scale is null || value < scale),
        Kind.Scale => next is Kind.Unit or Kind.Ten or Kind.Teen,
        Kind.Unit or Kind.Teen => next is Kind.Hundred || next is Kind.Scale && (scale is null || value < scale),
        Kind.Ten => next is Kind.Unit or Kind.Hundred || next is Kind.Scale && (scale is null || value < scale),
        _ => false,
    };

    public static string[] Values(string text, bool includeSmall)
        => Phrases(text).Where(p => includeSmall || !p.IsSmall).Select(p => p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Only commas between groups of exactly three digits go: "1,234,567" becomes "1234567" but
    /// "1,2345" stays.
    /// </summary>
    public static string CanonicalDigits(string text) => TextUnicode.Replace(text, @"(?<=[0-9]),(?=[0-9]{3}(?![0-9]))", "");

    public static string Comparison(string text)
    {
        // Replacing from the last phrase backwards keeps earlier Start offsets valid.
        foreach (var phrase in Phrases(text).Reverse().Where(p => !p.IsSmall))
            text = text[..phrase.Start] + phrase.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + text[(phrase.Start + phrase.Length)..];
        // "50%" and "50 per cent" both become "50 percent".
        return CanonicalDigits(TextUnicode.Replace(TextUnicode.Replace(text, @"(?i)\bper\s+cent\b", "percent"), @"\s*%", " percent"));
    }
}
