/*
 * Chooses a leading run of complete sentences that can be split off from the rest of a transcript
 * as its own block. NextBlock builds prefixes one sentence at a time and keeps the longest one
 * that fits its length limits. That prefix must pass SafeBoundary, and the remaining text must not
 * look like a correction of what came before. SafeBoundary pairs CompleteSentence, applied to the
 * block's last sentence, with StartsIndependently, applied to the following text. Remainder maps a
 * typed prefix onto finalized text while ignoring differences in whitespace.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ValriNor.Providers;

namespace ValriNor.Core;

public static class EarlyCleanupPlanner
{
    /// <summary>
    /// Closing quotes and brackets are stripped before the final punctuation is tested, so `He said
    /// "ok."` still ends in a period.
    /// </summary>
    private const string Closers = "\"'”’)）」』]";
    private static readonly HashSet<string> DanglingWords = new(["the", "a", "an", "to", "of", "and", "or", "but", "with", "for", "my", "your", "our", "their", "his", "its", "um", "uh", "er", "because", "than", "into", "from", "by", "at", "in", "on", "is", "are", "was", "were", "if", "whether", "these", "those", "whose", "which"]);
    /// <summary>
    /// Openers in several languages that tie a sentence to the previous one. A following sentence
    /// that starts with one of them is not independent.
    /// </summary>
    private static readonly HashSet<string> BackReferenceCues = new(["actually", "no", "wait", "sorry", "i mean", "i meant", "scratch that", "make that", "never mind", "nevermind", "correction", "or rather", "rather", "oops", "second", "secondly", "third", "thirdly", "fourth", "fifth", "sixth", "next", "finally", "lastly", "last", "the second", "the third", "the next", "the last", "number two", "number three", "number four", "after that", "and", "but", "or", "nor", "so", "because", "cause", "'cause", "since", "as", "which", "whereas", "then", "also", "plus", "yet", "though", "although", "otherwise", "instead", "hence", "therefore", "thus", "unless", "except", "especially", "including", "for example", "for instance", "such as", "that's why", "that is why", "this is why", "which is why", "that's because", "that means", "this means", "not", "same", "either", "neither", "etc", "these", "those", "oh", "um", "uh", "er", "erm", "hmm", "ah", "et", "mais", "donc", "parce que", "car", "puis", "alors", "ou", "sinon", "ensuite", "aussi", "enfin", "non", "pardon", "plutôt", "en fait", "je veux dire", "c'est-à-dire", "ce qui", "ces", "qui", "que", "dont", "不，", "不,", "不对", "不對", "不是", "我是说", "我是說", "说错了", "說錯了", "改成", "第二", "第三", "其次", "最后", "最後", "因为", "因為", "所以", "但", "可是", "不过", "不過", "而且", "而", "并且", "並且", "然后", "然後", "还有", "還有", "或者", "另外", "这些", "這些", "那", "于是", "於是", "接着", "接著", "也", "就"]);
    /// <summary>
    /// Verbs and question words that usually mean the subject was carried over from the previous
    /// sentence. They are ignored when the sentence is a question.
    /// </summary>
    private static readonly HashSet<string> SubjectlessStarts = new(["should", "would", "could", "can", "will", "must", "might", "may", "shall", "need", "needs", "needed", "want", "wants", "wanted", "gonna", "gotta", "got", "has", "have", "had", "is", "are", "was", "were", "does", "do", "did", "am", "looks", "seems", "sounds", "makes", "means", "depends", "hope", "guess", "wish", "think", "thought", "feel", "feels", "felt", "know", "knew", "going", "who", "whom", "whose", "where", "when", "what", "how", "why", "whatever", "whichever", "whoever", "wherever", "whenever"]);
    private static readonly HashSet<string> PrepositionStarts = new(["in", "on", "at", "for", "with", "by", "from", "to", "into", "onto", "about", "after", "before", "until", "till", "during", "without", "within", "of", "like", "unlike", "than", "via", "per", "toward", "towards", "under", "over", "between", "among", "through", "throughout", "around", "across", "against", "behind", "beyond", "despite", "near", "off", "upon"]);
    /// <summary>
    /// Matches a pronoun or auxiliary followed by an emphatic "actually", as in "it was actually
    /// fine". MayCorrectEarlier removes that "actually" before it checks for a self-correction.
    /// </summary>
    private static readonly Regex Emphatic = TextUnicode.Re("(?i)\\b(i|we|you|they|he|she|it|it's|that's|this|that|is|was|are|were|be|been|do|does|did|don't|doesn't|didn't|isn't|wasn't|aren't|weren't|can|can't|could|couldn't|will|won't|would|wouldn't|should|shouldn't|might|may|must|have|has|had|really|not|never)\\s+actually\\b");

    /// <summary>
    /// Turns every whitespace run into one space and trims both ends, giving prefix and text the
    /// same form.
    /// </summary>
    public static string Normalize(string text)
        => string.Join(" ", Regex.Matches(text, @"\S+").Select(m => m.Value));

    // Null when the finalized text no longer starts with the typed prefix.
    public static string? Remainder(string text, string prefix)
    {
        var expected = Normalize(prefix);
        if (expected.Length == 0) return text;
        var actual = Normalize(text);
        if (!actual.StartsWith(expected, StringComparison.Ordinal)) return null;
        // Rejects a match that ends in the middle of a word: prefix "car" fails against "cart"
        // when the prefix ends in an ASCII character. After non-ASCII text, such as Han script
        // without spaces, a match in the middle of a run is allowed.
        if (actual.Length > expected.Length && char.IsAscii(expected[^1]) && actual[expected.Length] != ' ')
            return null;
        // Skips as many non-whitespace runes in the raw text as the prefix contains. For example,
        // prefix "a b" against "a  b c" skips a and b, and the result is "c".
        var remaining = expected.EnumerateRunes().Count(r => !Rune.IsWhiteSpace(r));
        var offset = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            if (remaining == 0) break;
            if (!Rune.IsWhiteSpace(rune)) remaining--;
            offset += rune.Utf16SequenceLength;
        }
        return text[offset..].TrimStart();
    }

    public static bool CompleteSentence(string text)
    {
        var trimmed = text.Trim().TrimEnd(Closers.ToCharArray());
        // An ending of ".." counts as trailing off, not as a finished sentence.
        if (trimmed.Length == 0 || !".!?。！？".Contains(trimmed[^1]) || trimmed.EndsWith("..", StringComparison.Ordinal)) return false;
        if (trimmed[^1] == '.')
        {
            // Only sentences ending in a period are checked for a dangling last word; "?" and "!"
            // endings pass.
            var word = Regex.Matches(trimmed.ToLowerInvariant(), @"[\p{L}']+").LastOrDefault()?.Value ?? "";
            if (DanglingWords.Contains(word)) return false;
        }
        return true;
    }

    public static bool StartsIndependently(string next)
    {
        var sentence = TextLayout.Sentences(next).FirstOrDefault() ?? next;
        var trimmed = sentence.TrimStart(" \t\r\n\"'“‘(（「".ToCharArray());
        // A first rune in lower case marks a continuation. Runes without case, such as Han
        // characters, pass this check.
        if (trimmed.Length == 0 || Rune.IsLower(trimmed.EnumerateRunes().First())) return false;
        var lower = trimmed.ToLowerInvariant();
        // A cue matches when the text starts with it and either the cue contains Han characters or
        // the next character is not a letter or digit. So "so" blocks "So we left" but not "Some
        // days".
        if (BackReferenceCues.Any(c => lower.StartsWith(c, StringComparison.Ordinal) && (TextUnicode.HasHan(c) || (lower.Length > c.Length && char.IsLetterOrDigit(lower[c.Length])) == false))) return false;
        var first = Regex.Match(lower, @"^[\p{L}'’]+").Value;
        var original = sentence.Trim().TrimEnd(Closers.ToCharArray());
        var question = original.EndsWith('?') || original.EndsWith('？');
        // Fails in three cases: a subjectless verb start that is not a question, a preposition
        // start in a sentence with no comma, and an "-ing" word of five or more letters other than
        // the listed pronouns. "Thinking about it." fails on the last rule.
        if ((SubjectlessStarts.Contains(first) && !question)
            || (PrepositionStarts.Contains(first) && !original.Contains(','))
            || (first.Length > 4 && first.EndsWith("ing", StringComparison.Ordinal) && first is not ("nothing" or "something" or "everything" or "anything")))
            return false;
        return true;
    }

    public static bool SafeBoundary(string block, string next)
        => CompleteSentence(TextLayout.Sentences(block).LastOrDefault() ?? block) && StartsIndependently(next);

    /// <summary>
    /// Later speech may revise earlier text when it starts with a Chinese "no," or when TextPolicy
    /// finds a self-correction once each emphatic "actually" has been removed.
    /// </summary>
    public static bool MayCorrectEarlier(string text)
        => text.TrimStart().StartsWith("不，", StringComparison.Ordinal) || text.TrimStart().StartsWith("不,", StringComparison.Ordinal) ||
           TextPolicy.HasSelfCorrection(Emphatic.Replace(text, "$1"));

    public static string? NextBlock(string text)
    {
        if (TextPolicy.HasSpokenEnumeration(text)) return null;
        var sentences = TextLayout.Sentences(text);
        // Two sentences must go in the block and at least one must follow it, so three is the
        // minimum.
        if (sentences.Count < 3) return null;
        string? candidate = null;
        var current = "";
        // The last sentence is never added to the block, so some text always follows it.
        for (var index = 0; index < sentences.Count - 1; index++)
        {
            current += sentences[index];
            var length = TranscriptText.Characters(current.Trim());
            // Stops once the accumulated text passes 1800 characters, keeping the last candidate
            // found before that point.
            if (length > 1800) break;
            // A boundary counts only after at least two sentences and 220 characters, and only
            // when nothing after it could be a correction of the block.
            if (index + 1 >= 2 && length >= 220 && SafeBoundary(sentences[index], sentences[index + 1]) &&
                !MayCorrectEarlier(string.Concat(sentences.Skip(index + 1))))
                candidate = current;
        }
        // The result is returned only when the text starts with it exactly, so it is always a
        // literal prefix of the input.
        return candidate is not null && text.StartsWith(candidate, StringComparison.Ordinal) ? candidate : null;
    }
}
