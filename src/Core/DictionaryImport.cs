/*
 * Parses an imported term list into new terms plus counts of duplicates and rejected entries, then
 * turns those counts into a short message for the user.
 */
using System.Linq;

namespace ValriNor.Core;

public static class DictionaryImport
{
    public const int MaximumBytes = 1000000;

    // Comma-separated terms, one or more per line.
    // Lines beginning with # are comments.
    public static Result Merge(IEnumerable<string> existing, string file)
    {
        // Terms are compared trimmed and lower-cased, so importing "Foo" when " foo" exists counts
        // as a duplicate. The same set also catches repeats within the file.
        var seen = existing.Select(x => x.Trim().ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        var added = new List<string>();
        var duplicates = 0;
        var rejected = 0;
        // Drops a leading byte-order mark and turns CRLF and lone CR into LF, so each row is one
        // line whatever the platform.
        var normalized = (file.StartsWith('\uFEFF') ? file[1..] : file).Replace("\r\n", "\n").Replace('\r', '\n');
        foreach (var row in normalized.Split('\n'))
        {
            var line = row.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            foreach (var field in line.Split(','))
            {
                var term = field.Trim();
                if (term.Length == 0) continue;
                // These length and angle-bracket limits must match the wording that Summary
                // prints.
                if (term.Length > 100 || term.Contains('<') || term.Contains('>')) { rejected++; continue; }
                // Added terms keep their original casing; only the comparison key is lower-cased.
                if (seen.Add(term.ToLowerInvariant())) added.Add(term);
                else duplicates++;
            }
        }
        return new Result(added.ToArray(), duplicates, rejected);
    }

    public static string Summary(Result result, string fileName)
    {
        var parts = new List<string>
        {
            result.Added.Length == 1 ? $"Added 1 term from {fileName}." : $"Added {result.Added.Length} terms from {fileName}.",
        };
        if (result.Duplicates > 0)
        {
            parts.Add(result.Duplicates == 1 ? "1 was already in your dictionary." : $"{result.Duplicates} were already in your dictionary.");
        }
        if (result.Rejected > 0)
        {
            parts.Add(result.Rejected == 1 ? "1 entry was skipped (over 100 characters or containing < or >)." : $"{result.Rejected} entries were skipped (over 100 characters or containing < or >).");
        }
        return string.Join(" ", parts);
    }

    public sealed record Result(string[] Added, int Duplicates, int Rejected);
}
