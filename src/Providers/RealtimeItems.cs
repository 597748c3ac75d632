using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ValriNor.Core;

namespace ValriNor.Providers;

/// <summary>Tracks changing realtime items from Qwen and SiliconFlow.</summary>
public sealed class RealtimeItems
{
    private static readonly Regex OmissionEllipsis = new(@"\.{3,}|…+|⋯+", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    private static readonly Regex ExplicitCorrection = new(@"(?i)\b(?:no|not|sorry|actually|rather|instead|correction|wait)\b|\bi\s+(?:mean|meant)\b|\b(?:make|scratch)\s+that\b|不对|不對|不是|说错|說錯|更正|改成|应该是|應該是|算了|我[说說]的是", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
    private bool pieces;
    private sealed class Item
    {
        public string Partial = "";
        public string? Final;
        public string? Previous;
        public bool Waiting;
        public bool EllipsisGrace;
        public int GraceCharacters;
    }

    private readonly Dictionary<string, Item> items;
    private readonly List<string> order, seen;
    private readonly HashSet<string> acknowledged;
    private int outstanding;
    private const string Single = "single";
    private int anonymous;
    private bool finishing;

    public RealtimeItems(bool pieces) { this.pieces = pieces; items = []; order = []; seen = []; acknowledged = []; }
    private string Anonymous => "anonymous-" + anonymous;
    private void Note(string id)
    {
        items.TryAdd(id, new());
        if (!seen.Contains(id)) seen.Add(id);
    }

    public void SentCommit() => outstanding++;
    public void BeginFinish() => finishing = true;
    public void EmptyCommit() => outstanding = Math.Max(0, outstanding - 1);
    public void Acknowledge(string id, string? previous = null)
    {
        if (!pieces) id = Single;
        Note(id);
        if (previous != null) items[id].Previous = previous;
        // A duplicate acknowledgement only updates Previous and re-sorts. It never consumes
        // another outstanding commit and never adds a second order entry.
        if (acknowledged.Add(id))
        {
            outstanding = Math.Max(0, outstanding - 1);
            order.Add(id);
            // Once the current anonymous id is acknowledged, the counter advances so later id-less
            // deltas start a new item instead of joining a closed one.
            if (id == Anonymous) anonymous++;
        }

        // Do not trust arrival order. Audio-buffer indexes reveal server order.
        for (var attempt = 0; attempt < order.Count; attempt++)
            for (var i = 0; i < order.Count; i++)
            {
                var item = order[i];
                var predecessor = items[item].Previous;
                if (predecessor == null) continue;
                // Only items whose predecessor is already in the order move. Each pass settles at
                // least one link, so order.Count passes are enough for a chain that arrives fully
                // reversed.
                var before = order.IndexOf(predecessor);
                if (before < 0 || before + 1 == i) continue;
                order.RemoveAt(i);
                // The predecessor's index is looked up again after removal, because removing an
                // item ahead of it shifts it one place left.
                var target = order.IndexOf(predecessor) + 1;
                order.Insert(target, item);
            }
    }

    /// <summary>Qwen sends one growing partial string, not per-item deltas.</summary>
    public void Delta(string? id, string delta)
    {
        if (!pieces) id = Single;
        id ??= Anonymous;
        Note(id);
        // Deltas that arrive after a final is set are dropped, so a late partial cannot change
        // accepted text.
        if (items[id].Final == null) items[id].Partial += delta;
    }

    public static bool SuspiciousFinal(string final, string partial)
    {
        final = final.Trim();
        partial = partial.Trim();
        // This flags a final below 70% of the partial's characters that is a literal prefix of it.
        // For example, "hello wor" against "hello world again" counts 8 against 15 × 0.7 = 10.5.
        return partial.Length > 0
            && TranscriptText.Characters(final) < TranscriptText.Characters(partial) * 0.7
            && partial.StartsWith(final, StringComparison.Ordinal);
    }

    /// <summary>Detects a trailing ellipsis that omitted words of a revised segment.</summary>
    public static bool HasEllipsisOmission(string final, string partial)
    {
        if (final.Length > 32 * 1024 || partial.Length > 32 * 1024) return false;
        var trimmedFinal = final.Trim();
        var trimmedPartial = partial.Trim();
        var omissions = OmissionEllipsis.Matches(trimmedFinal);
        // An ellipsis in the partial, or a correction word in either text, means the shortening
        // may be intended, so it is not treated as omission.
        if (omissions.Count == 0 || omissions.Count > 8 || trimmedPartial.Length == 0 || OmissionEllipsis.IsMatch(trimmedPartial) || ExplicitCorrection.IsMatch(trimmedPartial) || ExplicitCorrection.IsMatch(trimmedFinal)) return false;
        var literals = Core.TextLiterals.Ranges(trimmedFinal);
        // Ellipses inside literal ranges of the final are quoted text, not omissions.
        if (omissions.Cast<Match>().Any(match => literals.Any(span => span.Overlaps(new(match.Index, match.Length))))) return false;
        var finalPieces = new List<string[]>();
        var start = 0;
        foreach (Match match in omissions)
        {
            finalPieces.Add(OmissionTokens(trimmedFinal[start..match.Index]));
            start = match.Index + match.Length;
        }
        finalPieces.Add(OmissionTokens(trimmedFinal[start..]));
        var tokens = OmissionTokens(trimmedPartial);
        var minimum = finalPieces.Sum(values => values.Length);
        // At least two leading tokens and four tokens overall must anchor the match, and the
        // partial must be strictly longer. This keeps short or unrelated finals from matching.
        if (finalPieces[0].Length < 2 || minimum < 4 || tokens.Length > 2048 || tokens.Length <= minimum || !tokens.Take(finalPieces[0].Length).SequenceEqual(finalPieces[0])) return false;
        var spoken = SpokenEllipsisSpans(tokens);
        bool Gap(int begin, int end) => begin < end && !spoken.Any(span => span.Start >= begin && span.End <= end);

        // positions holds every partial token index where matching could continue after the pieces
        // aligned so far. It starts right after the literal first piece.
        var positions = new HashSet<int> { finalPieces[0].Length };
        for (var i = 1; i < finalPieces.Count; i++)
        {
            var piece = finalPieces[i];
            if (piece.Length == 0)
                return i == finalPieces.Count - 1 && positions.Any(position => Gap(position, tokens.Length));
            var earliest = positions.Min();
            if (earliest + 1 + piece.Length > tokens.Length) return false;
            var next = new HashSet<int>();
            // A later piece may match anywhere after the earliest position
            // reached so far instead of one literally identical position.
            for (var offset = earliest + 1; offset <= tokens.Length - piece.Length; offset++)
            {
                // A later ellipsis may still bridge text omitted after this
                // literal, but the bridge itself must not consume a spoken
                // ellipsis.
                if (tokens.AsSpan(offset, piece.Length).SequenceEqual(piece))
                    if (positions.Any(position => Gap(position, offset)))
                        next.Add(offset + piece.Length);
            }
            if (next.Count == 0) return false;
            positions = next;
        }
        // Every piece must align, with the last one ending exactly at the end of the partial.
        return positions.Contains(tokens.Length);
    }

    private static string[] OmissionTokens(string text)
    {
        var tokens = new List<string>();
        var word = new StringBuilder();
        void Flush()
        {
            if (word.Length == 0) return;
            tokens.Add(word.ToString().Trim('\'', '’'));
            word.Clear();
        }

        foreach (var character in text.ToLowerInvariant().EnumerateRunes())
        {
            // Han characters each become a token, because Chinese text has no spaces to split
            // words.
            if (TextUnicode.IsHan(character))
            {
                Flush();
                tokens.Add(character.ToString());
                continue;
            }
            if (Rune.IsLetter(character) || Rune.IsNumber(character))
            {
                word.Append(character.ToString());
                continue;
            }
            // An apostrophe or right single quote stays inside a word, so "don't" is one token.
            // Flush trims it at word edges.
            if (character.Value is 39 or 8217 && word.Length > 0) word.Append('\'');
            else Flush();
        }
        Flush();
        return tokens.ToArray();
    }

    private static List<TextSpan> SpokenEllipsisSpans(string[] words)
    {
        // Phrases are matched against lowercase tokens, so the Chinese entries are listed one
        // character per token, as OmissionTokens splits them.
        string[][] spoken = [["ellipsis"], ["ellipses"], ["dot", "dot", "dot"], ["period", "period", "period"], ["three", "dots"], ["three", "periods"], ["省", "略", "号"], ["省", "略", "號"]];
        var spans = new List<TextSpan>();
        for (var i = 0; i < words.Length; i++)
            foreach (var phrase in spoken)
                if (i + phrase.Length <= words.Length && words[i..(i+phrase.Length)].SequenceEqual(phrase))
                    spans.Add(new(i, phrase.Length));
        return spans;
    }

    /// <summary>Records the selected transcript and returns the only segment awaiting a final transcript.</summary>
    public string? Completed(string? id, string? text)
    {
        // SiliconFlow streaming uploads speech ahead of time. Until Stop has
        // been requested, completion is a fragment event, not an input commit.
        if (!pieces && !finishing)
        {
            Note(Single);
            items[Single].Partial = text ?? items[Single].Partial;
            return null;
        }
        // Without an id, completion goes to the earliest ordered item that has no final yet.
        id = !pieces ? Single : id ?? order.FirstOrDefault(item => items[item].Final == null) ?? Anonymous;
        Note(id);
        Acknowledge(id);
        var item = items[id];
        if (item.Final != null) return null;
        var final = text ?? item.Partial;
        // The API's completed event can be a trimmed accumulation of its own
        // realtime event, without any later input event correcting it.
        var characters = TranscriptText.Characters(final.Trim());
        var suspect = SuspiciousFinal(final, item.Partial);
        // A word omitted and pronounced "ellipsis" is unsafe to splice, but
        // waiting until all commits are acknowledged must not destroy it.
        var ellipsisOmission = HasEllipsisOmission(final, item.Partial);
        // A waiting item also stays held when the new final is shorter than the one that first
        // raised suspicion, unless the hold came from the ellipsis check alone.
        if (suspect || ellipsisOmission || (item.Waiting && !item.EllipsisGrace && characters < item.GraceCharacters))
        {
            // Only the first suspicious completion returns the id. Repeats return null, so a
            // caller starts one grace wait per item.
            if (item.Waiting) return null;
            item.Waiting = true;
            item.EllipsisGrace = ellipsisOmission && !suspect;
            item.GraceCharacters = characters;
            // The returned id is the segment whose final was held back for the caller to wait on.
            return id;
        }
        item.Waiting = false;
        item.EllipsisGrace = false;
        item.Final = final;
        return null;
    }

    public void FinishGrace(string id)
    {
        // Silence is evidence that the user stopped, but protocol acknowledgements may
        // arrive later. Publish the partial text as the item's final.
        if (!items.TryGetValue(id, out var item) || item.Final != null || !item.Waiting) return;
        item.Waiting = false;
        item.EllipsisGrace = false;
        item.Final = item.Partial;
    }
    public bool HasUncommittedPartial => seen.Any(id => !acknowledged.Contains(id) && items[id].Partial.Trim().Length > 0);

    public string Partial => TranscriptText.JoinPieces(order.Select(id => items[id].Final ?? items[id].Partial)
        .Concat(seen.Where(id => !acknowledged.Contains(id)).Select(id => items[id].Partial)));
    /// <summary>Qwen can rewrite an in-progress item, so callers compare snapshots.</summary>
    public string Stable => TranscriptText.StablePrefix(order.TakeWhile(id => items[id].Final != null).Select(id => items[id].Final!));
    /// <summary>
    /// Once all commits are acknowledged and the only unresolved items are waiting, held items fall
    /// back to their partial text.
    /// </summary>
    public string? StreamedFallback => outstanding == 0 && order.Count > 0 && order.Any(id => items[id].Waiting) && order.All(id => items[id].Final != null || items[id].Waiting)
        ? TranscriptText.JoinPieces(order.Select(id => items[id].Final ?? items[id].Partial)) : null;
    /// <summary>
    /// This stays null until finishing has begun, every commit is acknowledged, and every ordered
    /// item has a final.
    /// </summary>
    public string? Complete => finishing && outstanding == 0 && order.All(id => items[id].Final != null)
        ? TranscriptText.JoinPieces(order.Select(id => items[id].Final!)) : null;
}
