using System.Linq;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

public static class TextReplacements
{
    /// <summary>
    /// Each line holds one "from =&gt; to" entry; blank lines and lines starting with '#' are
    /// skipped.
    /// </summary>
    public static List<Replacement> Parse(string text)
    {
        var parsed = new List<Replacement>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string row in text.Split('\n'))
        {
            string value = row.Trim();
            if (value.Length == 0 || value.StartsWith('#'))
            {
                continue;
            }

            // Multi-character separators are tried first, so "a => b" is not split at the "=" into
            // "a" and "> b".
            foreach (string separator in new[] { "=>", "->", "→", "=" })
            {
                int index = value.IndexOf(separator, StringComparison.Ordinal);
                if (index < 0)
                {
                    continue;
                }

                string from = value[..index].Trim();
                string to = value[(index + separator.Length)..].Trim();
                // Entries with an empty side or a '<' are dropped; a later duplicate "from"
                // (ignoring case) never replaces the first, but its line still consumes the
                // separator loop.
                if (from.Length > 0 && to.Length > 0 && !from.Contains('<') && !to.Contains('<') && seen.Add(from))
                {
                    parsed.Add(new Replacement(from, to));
                }

                break;
            }
        }

        return parsed;
    }

    public static string Apply(string text, IEnumerable<Replacement> replacements)
    {
        // Longer entries run first, so "slack ops team" is replaced before "slack ops" can break
        // it up.
        foreach (Replacement item in replacements.Where(x => !string.IsNullOrWhiteSpace(x.From)).OrderByDescending(x => x.From.Length))
        {
            bool cjk = TextUnicode.HasHan(item.From);
            // ASR writes "slack-ops" for the dictionary's "slack ops", so a separator class is
            // what lets the entry's own separator run match across a transcription break.
            string body = string.Join(cjk ? "[\\s\\-]*" : "[\\s\\-]+",
                Regex.Split(item.From, "[\\s-]+").Where(x => x.Length > 0)
                    .Select(Regex.Escape));
            // Non-Han entries must sit between non-letters, so "art" does not hit "party"; Han
            // entries match anywhere.
            Regex pattern = TextUnicode.Re(cjk ? body : "(?i)(?<![\\p{L}\\p{N}])" + body + "(?![\\p{L}\\p{N}])");
            // An entry is a name, and a name inside an address stops being one: replacing it there
            // would turn the address into a different, undeliverable one.
            List<TextSpan> addresses = EmailAddresses.Ranges(text);
            TextSpan[] resulting = TextUnicode.Re("(?i)" + Regex.Escape(item.To)).Matches(text)
                .Select(m => new TextSpan(m.Index, m.Length)).ToArray();
            var replaced = new List<TextSpan>();
            foreach (Match m in pattern.Matches(text))
            {
                var span = new TextSpan(m.Index, m.Length);
                // An address is not replaced - not even when the entry matches a strict part of it,
                // since any part of an address is still a quote.
                if (addresses.Any(email => span.Overlaps(email) && (span.Start > email.Start || span.End < email.End))) continue;
                // Where the replacement already stands around this match, that whole span is taken
                // instead, so an entry never rewrites inside its own output.
                TextSpan whole = resulting.FirstOrDefault(r => r.Start <= span.Start && r.End >= span.End && r.Length > span.Length);
                TextSpan target = whole.Length > 0 ? whole : span;
                // The first non-overlapping span wins; later overlapping ones are dropped.
                if (!replaced.Any(r => r.Overlaps(target))) replaced.Add(target);
            }

            // Replacing from the end keeps the earlier spans' offsets valid.
            foreach (TextSpan span in replaced.OrderByDescending(r => r.Start))
                text = text[..span.Start] + item.To + text[span.End..];
        }

        return text;
    }
}
