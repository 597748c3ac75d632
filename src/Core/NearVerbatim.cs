/*
 * Decides whether an output text repeats a source text almost word for word. Tokens splits text
 * into lowercase words and single Han characters with UTF-16 spans, expanding contractions and
 * normalising am/pm. MarkFree flags source tokens that may be skipped: filler sounds, discourse
 * "like" and "you know", and repeated phrases. Align then walks an edit grid between source and
 * output tokens. It allows only small edits within fixed budgets: dropping or adding short
 * function words, article or verb agreement swaps, stem variants, and joined or split words.
 * Matches first requires equal question-mark counts and then tries both the raw source and its
 * corrected form.
 */
using System.Text;

namespace ValriNor.Core;

public static class NearVerbatim
{
    /// <summary>
    /// Start and Length are UTF-16 offsets into the tokenised text. Han marks a single Han
    /// character. Tokens that come from one contraction share the same span.
    /// </summary>
    public sealed record Token(string Text, int Start, int Length, bool Han)
    {
        /// <summary>
        /// Mutable even though this is a record: MarkFree sets it in place, and `with` copies carry
        /// the current value.
        /// </summary>
        public bool Free { get; set; }
        public int End => Start + Length;
    }

    private static readonly HashSet<string> FunctionWords = ["a", "an", "the", "to", "for", "of", "in", "on", "at", "with", "and", "but", "so", "is", "are", "was", "were", "be", "it", "that", "this"];
    /// <summary>
    /// Words that Align may drop from the source or add to the output, each at a cost of one
    /// function edit.
    /// </summary>
    private static readonly HashSet<string> Droppable = ["a", "an", "the", "that", "to", "it", "is", "are", "be", "and"];
    /// <summary>
    /// Repetitions that contain any of these words, or any number word or digit, are never treated
    /// as stutters. This keeps a doubled "no no" or "two two" meaningful.
    /// </summary>
    private static readonly HashSet<string> Negations = ["no", "not", "never", "neither", "nor", "without", "none", "nothing", "nobody", "nowhere"];
    private static readonly HashSet<string> Numbers = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "hundred", "thousand", "million", "billion", "half", "once", "twice"];
    private static readonly Dictionary<string, string[]> Contractions = new()
    {
        ["can't"] = ["can", "not"],
        ["cannot"] = ["can", "not"],
        ["won't"] = ["will", "not"],
        ["shan't"] = ["shall", "not"],
        ["ain't"] = ["is", "not"],
        ["let's"] = ["let", "us"],
        ["i'm"] = ["i", "am"],
    };
    /// <summary>
    /// "'s" is expanded to "is" only after these words, so possessives such as "dog's" stay one
    /// token.
    /// </summary>
    private static readonly HashSet<string> IsHosts = ["it", "that", "there", "here", "what", "who", "where", "how", "he", "she", "this", "everything", "nothing", "someone", "somebody", "everyone", "everybody"];

    /// <summary>
    /// Returns the word itself when no rule applies. The dictionary is checked first because the
    /// suffix rule would turn "won't" into "wo" and "not".
    /// </summary>
    private static IEnumerable<string> Expand(string word)
    {
        if (Contractions.TryGetValue(word, out var expansion))
            return expansion;
        // Only the first matching suffix is used, for example "don't" becomes "do" and "not", and
        // "we're" becomes "we" and "are".
        foreach (var (suffix, replacement) in new[] { ("n't", "not"), ("'re", "are"), ("'ve", "have"), ("'ll", "will"), ("'d", "would"), ("'m", "am") })
        {
            if (word.EndsWith(suffix, StringComparison.Ordinal))
                return [word[..^suffix.Length], replacement];
        }
        if (word.EndsWith("'s", StringComparison.Ordinal) && IsHosts.Contains(word[..^2]))
            return [word[..^2], "is"];
        return [word];
    }

    /// <summary>
    /// Works on runes so that surrogate pairs stay whole, while offsets count UTF-16 units to match
    /// string indexing.
    /// </summary>
    public static List<Token> Tokens(string text)
    {
        var raw = new List<Token>();
        var runes = text.EnumerateRunes().ToArray();
        var word = new System.Text.StringBuilder();
        int start = 0;
        int offset = 0;
        void Flush()
        {
            if (word.Length == 0) return;
            raw.Add(new Token(word.ToString(), start, offset - start, false));
            word.Clear();
        }
        for (int i = 0; i < runes.Length; i++)
        {
            var rune = runes[i];
            // Each Han character becomes its own token and ends any word in progress.
            if (TextUnicode.IsHan(rune))
            {
                Flush();
                raw.Add(new Token(rune.ToString(), offset, rune.Utf16SequenceLength, true));
            }
            else if (Rune.IsLetterOrDigit(rune) || Rune.IsNumber(rune))
            {
                if (word.Length == 0) start = offset;
                word.Append(rune);
            }
            else if ((rune.Value is '\'' or '\u2019') && word.Length > 0 && i + 1 < runes.Length
                && Rune.IsLetter(runes[i + 1]) && !TextUnicode.IsHan(runes[i + 1]))
            {
                // An apostrophe, straight or curly, is kept inside a word only when the next rune
                // is a non-Han letter. All apostrophes are stored as '\''. This way "don't" stays
                // one word, but a trailing quote ends the word.
                word.Append('\'');
            }
            else Flush();
            offset += rune.Utf16SequenceLength;
        }
        Flush();
        // Lowercasing and half-width folding happen after the spans are fixed. Expansion parts
        // keep the span of the original word.
        var tokens = raw.SelectMany(t => Expand(t.Han ? t.Text.ToLowerInvariant() : TextUnicode.HalfWidth(t.Text.ToLowerInvariant())).Select(part => t with { Text = part })).ToList();
        var split = new List<Token>();
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            // "7pm" is split into "7" and "pm" so it matches "7 pm". The next branch rejoins "p"
            // and "m" after a number, so "7 p.m." also yields "7" and "pm".
            if (!t.Han && System.Text.RegularExpressions.Regex.IsMatch(t.Text, "^[0-9]+(am|pm)$"))
            {
                split.Add(t with { Text = t.Text[..^2] });
                split.Add(t with { Text = t.Text[^2..] });
            }
            else if (t.Text is "a" or "p" && i + 1 < tokens.Count && tokens[i + 1].Text == "m" && split.Count > 0 && split[^1].Text.All(char.IsDigit))
            {
                split.Add(t with { Text = t.Text + "m" });
                i++;
            }
            else split.Add(t);
        }
        return split;
    }

    /// <summary>
    /// Returns the whole rune at an offset. If the offset lands on a low surrogate, it steps back
    /// one unit. It returns null outside the string.
    /// </summary>
    private static Rune? Character(string text, int offset)
        => offset is >= 0 and < int.MaxValue && offset < text.Length
            ? Rune.GetRuneAt(text, char.IsLowSurrogate(text[offset]) ? offset - 1 : offset)
            : null;

    private static bool Han(Rune? rune) => rune is { } r && TextUnicode.IsHan(r);

    /// <summary>
    /// Skips only spaces and tabs. Other whitespace counts as a visible character.
    /// </summary>
    private static Rune? PreviousVisible(string text, int offset)
    {
        int i = offset - 1;
        while (i >= 0 && text[i] is ' ' or '\t') i--;
        return Character(text, i);
    }

    private static Rune? NextVisible(string text, int offset)
    {
        while (offset < text.Length && text[offset] is ' ' or '\t') offset++;
        return Character(text, offset);
    }

    /// <summary>
    /// The sound check reads the original text of the span, not the expanded lowercase token.
    /// </summary>
    private static void MarkFree(List<Token> tokens, string text)
    {
        var fillerSpans = LocalText.LeadingChineseFillers.Matches(text).Select(m => new TextSpan(m.Index, m.Length)).ToArray();
        for (int index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (token.Han)
            {
                // "额" counts as filler only when no Han character touches it on either side. Any
                // Han token that starts inside a leading filler match counts as filler.
                if (token.Text is "嗯" or "呃"
                    || token.Text is "额" && !Han(Character(text, token.Start - 1)) && !Han(Character(text, token.End))
                    || fillerSpans.Any(range => range.Start <= token.Start && token.Start < range.End))
                    token.Free = true;
            }
            else
            {
                var sound = TextUnicode.HalfWidth(text[token.Start..(token.Start + token.Length)]);
                // The flag passed to IsFillerSound is true when the previous token is all digits.
                bool afterNumber = index > 0 && !tokens[index - 1].Han && tokens[index - 1].Text.All(char.IsDigit);
                if (LocalText.IsFillerSound(sound, afterNumber))
                    token.Free = true;
                else if (token.Text is "like"
                    && (index > 0 && tokens[index - 1].Free && !tokens[index - 1].Han || Comma(PreviousVisible(text, token.Start)) || Comma(NextVisible(text, token.End))))
                    token.Free = true;
                else if (token.Text is "know" && index > 0 && tokens[index - 1].Text is "you"
                    && Comma(NextVisible(text, token.End)))
                {
                    // "you know" followed by a comma is freed as a pair, so both tokens are
                    // skipped together.
                    token.Free = true;
                    tokens[index - 1].Free = true;
                }
            }
        }
        var keptIndexes = Enumerable.Range(0, tokens.Count).Where(i => !tokens[i].Free).ToArray();
        bool Comma(Rune? r) => r is { Value: ',' or '，' };
        int k = 0;
        while (k < keptIndexes.Length)
        {
            bool repetition = false;
            for (int length = Math.Min(4, (keptIndexes.Length - k) / 2); length >= 1; length--)
            {
                var a = keptIndexes[k..(k + length)].Select(i => tokens[i]).ToArray();
                var b = keptIndexes[(k + length)..(k + 2 * length)].Select(i => tokens[i]).ToArray();
                if (a.Select(t => t.Text).SequenceEqual(b.Select(t => t.Text)))
                {
                    if (a.Any(t => Negations.Contains(t.Text) || t.Text.Any(char.IsDigit) || Numbers.Contains(t.Text)))
                        continue;
                    // A repeated Han phrase is freed only if it is a known stutter, or if a comma
                    // or whitespace separates the copies and no Han character follows the second
                    // copy. A single-character stutter also needs no Han character just before it.
                    if (a.All(t => t.Han))
                    {
                        string phrase = string.Concat(a.Select(t => t.Text));
                        int gapStart = a[^1].End;
                        int gapEnd = b[0].Start;
                        string gap = gapEnd <= gapStart ? "" : text[gapStart..gapEnd];
                        bool pause = gap.Any(c => c is ',' or '，' || char.IsWhiteSpace(c));
                        bool stutter = LocalText.ChineseStutters.Contains(phrase) && (a.Length > 1 || !Han(PreviousVisible(text, a[0].Start)));
                        if (!stutter && (!pause || Han(Character(text, b[^1].End))))
                            continue;
                    }
                    else if (length == 1 && LocalText.KeptDoubles.Contains(a[0].Text))
                        continue;
                    // The first copy is freed and the second is kept, so the output must still
                    // contain one copy.
                    foreach (var t in a) t.Free = true;
                    k += length;
                    repetition = true;
                    break;
                }
            }
            // With no repetition at k, the scan moves on by one token. Overlapping repeats are
            // therefore still found.
            if (!repetition) k++;
        }
    }

    /// <summary>
    /// Letters and apostrophes only. Negations and number words are excluded so their forms can
    /// never be treated as variants.
    /// </summary>
    private static bool IsPlain(Token t) => !t.Han && t.Text.All(c => char.IsLetter(c) || c == '\'') && !Negations.Contains(t.Text) && !Numbers.Contains(t.Text);

    /// <summary>
    /// Returns the word plus candidate stems of at least 3 letters. For example, "stopped" gives
    /// "stopp", "stoppe" and "stop", and "tries" and "tried" both contain "try", "tri" and "trie".
    /// </summary>
    public static HashSet<string> StemSet(string word)
    {
        word = word.ToLowerInvariant();
        var result = new HashSet<string> { word };
        if (!IsPlain(new Token(word, 0, 0, false)) || word.Length < 3) return result;
        void Add(string value)
        {
            if (value.Length >= 3) result.Add(value);
        }
        if (word.EndsWith("ies", StringComparison.Ordinal) || word.EndsWith("ied", StringComparison.Ordinal))
            Add(word[..^3] + "y");
        if (word.EndsWith("es", StringComparison.Ordinal)) Add(word[..^2]);
        if (word.EndsWith('s') && !word.EndsWith("ss", StringComparison.Ordinal)) Add(word[..^1]);
        foreach (var suffix in new[] { "ed", "ing" })
            if (word.EndsWith(suffix, StringComparison.Ordinal))
            {
                var stem = word[..^suffix.Length];
                Add(stem);
                if (stem.Length >= 3) Add(stem + "e");
                // Undoes doubled final consonants. Vowels are excluded so "agreed" is not cut to
                // "agr".
                if (stem.Length >= 2 && stem[^1] == stem[^2] && !"aeiou".Contains(stem[^1])) Add(stem[..^1]);
            }
        return result;
    }

    /// <summary>
    /// Two different plain words are variants when their stem sets share any entry.
    /// </summary>
    private static bool SameStem(Token a, Token b) => IsPlain(a) && IsPlain(b) && a.Text != b.Text && a.Text.Length >= 3 && b.Text.Length >= 3 && StemSet(a.Text).Overlaps(StemSet(b.Text));
    private static bool IsFunction(Token t) => !t.Han && FunctionWords.Contains(t.Text);
    private static bool IsDroppable(Token t) => !t.Han && Droppable.Contains(t.Text);

    /// <summary>
    /// Swapping within one group, such as "a" for "an" or "is" for "are", costs one function edit.
    /// </summary>
    private static bool Agreement(Token a, Token b)
        => !a.Han && !b.Han && a.Text != b.Text && (new[]
        {
            new[] { "a", "an", "the" },
            new[] { "is", "are" },
            new[] { "was", "were" },
        }).Any(c => c.Contains(a.Text) && c.Contains(b.Text));

    public static bool Matches(string source, string output)
    {
        int Questions(string s) => s.Count(c => c is '?' or '？');

        var spoken = TextLiterals.Prose(source);
        // The question-mark check applies only when the source prose contains sentence
        // punctuation.
        if (spoken.Any(".!?。！？".Contains) && Questions(spoken) != Questions(TextLiterals.Prose(output))) return false;
        var outputTokens = Tokens(output);
        // Distinct avoids aligning twice when the correction changes nothing. A fresh tokenisation
        // for each input keeps the Free flags from mixing.
        foreach (var input in new[] { source, MeaningGuard.ResolveCorrections(source) }.Distinct())
        {
            var tokens = Tokens(input);
            MarkFree(tokens, input);
            if (Align(tokens, outputTokens)) return true;
        }
        return false;
    }

    private static bool Align(List<Token> source, List<Token> output)
    {
        int rows = source.Count;
        int columns = output.Count;
        int width = columns + 1;
        // The search is rejected early if kept source tokens and output tokens differ in count by
        // more than 9, or if the grid would exceed 4,000,000 cells.
        if (Math.Abs(source.Count(t => !t.Free) - columns) > 9 || (long)(rows + 1) * width > 4000000) return false;
        int size = (rows + 1) * width;
        var cost = Enumerable.Repeat(int.MaxValue, size).ToArray();
        var functions = new int[size];
        var forms = new int[size];
        var previous = Enumerable.Repeat(-1, size).ToArray();
        var removed = Enumerable.Repeat(-1, size).ToArray();
        var added = Enumerable.Repeat(-1, size).ToArray();
        cost[0] = 0;

        void Add(int from, int i, int j, int function, int form, int remove = -1, int add = -1)
        {
            int to = i * width + j;
            int totalFunctions = functions[from] + function;
            int totalForms = forms[from] + form;
            int total = cost[from] + function + form;
            // Budgets are at most 3 function edits, at most 3 form edits and at most 6 in total.
            // Paths over any limit are dropped.
            if (totalFunctions > 3 || totalForms > 3 || total > 6) return;
            // Among paths of equal cost, the one with fewer function edits wins.
            if (total < cost[to] || total == cost[to] && totalFunctions < functions[to])
            {
                cost[to] = total; functions[to] = totalFunctions; forms[to] = totalForms;
                previous[to] = from; removed[to] = remove; added[to] = add;
            }
        }

        // Every move increases i or j, so row-major order finishes each cell before any cell it
        // feeds.
        for (int i = 0; i <= rows; i++)
            for (int j = 0; j <= columns; j++)
            {
                int at = i * width + j;
                if (cost[at] == int.MaxValue) continue;
                if (i < rows && j < columns && source[i].Text == output[j].Text)
                    Add(at, i + 1, j + 1, 0, 0);
                // Free source tokens are skipped at no cost.
                if (i < rows && source[i].Free)
                    Add(at, i + 1, j, 0, 0);
                if (i < rows && IsDroppable(source[i]))
                    Add(at, i + 1, j, 1, 0, remove: i);
                if (j < columns && IsDroppable(output[j]))
                    Add(at, i, j + 1, 1, 0, add: j);
                if (i < rows && j < columns && Agreement(source[i], output[j]))
                    Add(at, i + 1, j + 1, 1, 0, i, j);
                if (i < rows && j < columns && SameStem(source[i], output[j]))
                    Add(at, i + 1, j + 1, 0, 1);
                if (i < rows && j < columns && IsPlain(source[i]) && IsPlain(output[j]))
                {
                    // Joins source word i with a plain word up to three tokens later when their
                    // concatenation equals output word j. For example, "some thing" becomes
                    // "something" at one form edit. Non-free function words in between are charged
                    // as function edits in used.
                    int span = i + 1, used = 0;
                    for (; span < rows && span <= i + 3; span++)
                    {
                        if (IsPlain(source[span]) && source[i].Text + source[span].Text == output[j].Text)
                            Add(at, span + 1, j + 1, used, 1);
                        // Stops at the first token in between that is neither a function word nor
                        // free.
                        if (!(IsFunction(source[span]) || source[span].Free)) break;
                        if (!source[span].Free) used++;
                    }
                    // The reverse case splits one source word into two output words, for example
                    // "cannot" becomes "can not".
                    if (j + 1 < columns && IsPlain(output[j + 1]) && output[j].Text + output[j + 1].Text == source[i].Text)
                        Add(at, i + 1, j + 2, 0, 1);
                }
            }
        int final = rows * width + columns;
        if (cost[final] == int.MaxValue) return false;
        var removedWords = new HashSet<string>();
        var addedWords = new HashSet<string>();
        // Walks the chosen path back to the origin and gathers the texts of dropped and added
        // words.
        for (int at = final; at > 0 && previous[at] >= 0; at = previous[at])
        {
            if (removed[at] >= 0) removedWords.Add(source[removed[at]].Text);
            if (added[at] >= 0) addedWords.Add(output[added[at]].Text);
        }
        // A word dropped in one place and added in another counts as reordering, so the match
        // fails.
        return !removedWords.Overlaps(addedWords);
    }
}
