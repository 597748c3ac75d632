/*
 * Decides which spoken topic markers may open a new paragraph. It splits the transcript into
 * sentences, drops a letter's closing line when the first sentence is a salutation, and keeps the
 * markers that start a sentence at index two or later. Such a sentence must also be followed by
 * another sentence or end in a question. Each sentence is first stripped of literal text, leading
 * fillers and a trailing "you know". GreetingLength, IsAddress and IsHanAddress recognise the
 * salutation using only the static word tables below.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

// Where distinct topics arise inside one dictation, so the model may paragraph there. What the
// model is allowed to change is decided here, once, before it runs.
public static class TextTopicPolicy
{
    /// <summary>
    /// If any of these characters is left over after the address terms are stripped, the leftover
    /// is not read as a short name.
    /// </summary>
    private const string HanNonName = "了的是吗嗎呢吧啊呀么麼不没沒很太";
    /// <summary>
    /// Checked only against the first character of the whole token, so a token opening with one of
    /// these reads as a remark, not a name.
    /// </summary>
    private const string HanContinuations = "像看久几幾多好棒美帅帥厉厲奇坏壞笨傻烦煩吵慢快辛";

    // Phrases that open a new topic when a sentence starts with one.
    private static readonly string[] StrongMarkers =
        ["another thing", "the other thing", "one more thing", "by the way", "separately", "autre chose", "par ailleurs", "en passant", "另外"];

    // Leading discourse fillers removed before the match, so 'Like, another thing' and 'Euh, par
    // ailleurs' still open with their marker.
    private static readonly Regex Tic = TextUnicode.Re("(?i)\\G\\s*(?:(?:like|oh|ah|um|uh|so|and|then|also|okay|ok|just|now|euh|ben|bon|alors|pis|puis|et|fait\\s+que|faque)\\b|嗯|呃)\\s*[,，]?\\s*");
    /// <summary>
    /// Removes the tag only when nothing but terminal punctuation follows it; the lookahead leaves
    /// that punctuation in place.
    /// </summary>
    private static readonly Regex TrailingTic = TextUnicode.Re("(?i)[,，]\\s*(?:you\\s+know|tu\\s+sais)\\s*(?=[.!?。！？]*\\s*$)");
    // The leading salutation of a letter: a greeting word, an optional tail (a name with its title,
    // a group), then the comma that closes it.
    private static readonly Regex GreetingWord = TextUnicode.Re("(?i)^(?:(?:hi|hey|hello|dear|good\\s+(?:morning|afternoon|evening)|bonjour|salut|coucou)\\b(?![\\-'’])|你好|您好)");
    /// <summary>
    /// \G ties the match to the offset passed to Match, so the tail must start right after the
    /// greeting word: up to 40 characters with no sentence stop or comma, then the comma and its
    /// trailing spaces.
    /// </summary>
    private static readonly Regex GreetingTail = TextUnicode.Re("\\G[^.!?。！？,，\\n]{0,40}[,，]\\s*");
    // A salutation with no comma past the opener: the rest of the sentence must be an address alone.
    private static readonly Regex GreetingAlone = TextUnicode.Re("\\G[^.!?。！？,，\\n]{0,40}[!！]?\\s*$");
    /// <summary>
    /// The whole sentence must be a closing word, optional punctuation, and at most three
    /// capitalised words as a name ("Thanks, Anna Lee."). Only the closing words ignore case, so a
    /// lower-case name fails.
    /// </summary>
    private static readonly Regex ClosingSentence = TextUnicode.Re(
        "^((?i:thanks|thank\\s+you|best\\s+regards|best|regards|cheers|sincerely|talk\\s+soon|merci|bien\\s+[àa]\\s+vous|cordialement|[àa]\\s+bient[ôo]t)|谢谢|謝謝)(\\s*[,!，！]?)\\s*(\\p{Lu}[\\p{L}'’-]*(?:\\s+\\p{Lu}[\\p{L}'’-]*){0,2})?\\s*([.!。！]?)\\s*$");
    /// <summary>
    /// Words that IsAddress accepts without a capital letter, such as "team" in "Hi team,".
    /// </summary>
    private static readonly HashSet<string> Groups = new(
        ["team", "all", "everyone", "everybody", "there", "folks", "guys", "y'all", "both", "again", "gang", "crew", "friends", "people", "you", "tous", "toutes", "tout", "le", "monde", "la", "les", "gars", "amis", "amies", "l'équipe", "l'equipe", "équipe", "à", "a", "and", "et", "&"]);
    /// <summary>
    /// A word after one of these is accepted whatever its case, so "Dear Mr smith," still counts as
    /// an address.
    /// </summary>
    private static readonly HashSet<string> Honorifics = new(
        ["madame", "monsieur", "mademoiselle", "mme", "mlle", "m.", "mr", "mr.", "mrs", "mrs.", "ms", "ms.", "dr", "dr.", "sir", "madam", "ma'am", "miss", "docteur", "docteure", "maître", "cher", "chère", "chers", "chères", "mon", "ma", "mes", "my", "dear", "professor", "prof", "prof."]);
    private static readonly HashSet<string> Connectors = new(
        ["and", "et", "&"]);
    private static readonly HashSet<string> Possessives = new(
        ["my", "mon", "ma", "mes"]);
    private static readonly HashSet<string> AddressNouns = new(
        ["dear", "dears", "friend", "friends", "love", "darling", "colleague", "colleagues", "collègue", "collègues", "ami", "amie", "amis", "amies", "amour", "chéri", "chérie", "lord", "lady", "boss", "man", "girl", "guy", "buddy", "pal", "fellow", "fellows"]);
    /// <summary>
    /// Sorted longest first so that IsHanAddress strips the longest matching term at each step.
    /// </summary>
    private static readonly string[] HanTerms = new[] { "各位", "大家", "领导", "領導", "同事", "同仁", "老师", "老師", "同学", "同學", "朋友", "团队", "團隊", "全体", "全體", "伙伴", "夥伴", "先生", "女士", "小姐", "经理", "經理", "老板", "老闆", "客户", "客戶", "家人", "亲爱的", "親愛的", "尊敬的", "们", "們", "和", "与", "與", "及", "、" }
        .OrderByDescending(s => s.Length).ToArray();

    private static string Classified(string sentence)
    {
        string text = sentence;
        // Each literal is masked with the same number of characters, so later indexes stay valid
        // and no marker can match inside a literal.
        foreach (TextSpan literal in TextLiterals.Ranges(sentence).AsEnumerable().Reverse())
            text = text[..literal.Start] + new string('§', literal.Length) + text[literal.End..];
        text = text.Replace('’', '\'');
        int start = 0;
        while (start < text.Length)
        {
            Match tic = Tic.Match(text, start);
            // Stops on the first position where no filler starts; the zero-length check keeps the
            // loop from spinning without advancing.
            if (!tic.Success || tic.Index != start || tic.Length == 0) break;
            start += tic.Length;
        }
        // The result is lower-cased so that StrongMarker can compare ordinally against its
        // lower-case markers.
        return TrailingTic.Replace(text[start..], "").Trim().ToLowerInvariant();
    }

    public static string? StrongMarker(string sentence)
    {
        string text = Classified(sentence);
        // A Latin marker must end at a non-letter: "another thingy" is rejected, while "another
        // thing," matches. The Han marker needs no boundary. GetRuneAt is read only when the text
        // is longer than the marker.
        return StrongMarkers.FirstOrDefault(marker =>
            text.StartsWith(marker, StringComparison.Ordinal)
            && (TextUnicode.HasHan(marker) || text.Length == marker.Length
                || !Rune.IsLetter(Rune.GetRuneAt(text, marker.Length))));
    }

    /// <summary>
    /// Closing quotes and brackets are peeled off first, so `Really?”` counts as a question. An
    /// empty sentence yields '\0' and is not one.
    /// </summary>
    private static bool IsQuestion(string sentence) =>
        sentence.Trim().TrimEnd(@"""'”’)）」』]".ToCharArray()).LastOrDefault() is '?' or '？';

    // A marker opens a tail only when at least one more sentence follows it, or when it is a question.
    public static bool OpensTail(IReadOnlyList<string> sentences, int index) =>
        index >= 0 && index < sentences.Count
        && StrongMarker(sentences[index]) != null
        && (sentences.Count - index >= 2 || IsQuestion(sentences[index]));

    public static HashSet<string> QualifyingMarkers(string transcript)
    {
        List<string> sentences = TextLayout.Sentences(TextLiterals.FormatSpokenAddresses(transcript))
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // The closing line of a letter that opened with a greeting is not a sentence of the last
        // topic, so it does not let that topic qualify.
        if (sentences.Count >= 2
            && GreetingLength(sentences[0]) is not null
            && ClosingSentence.IsMatch(sentences[^1]))
            sentences.RemoveAt(sentences.Count - 1);
        // Markers in the first two sentences never qualify. With four sentences, a marker at index
        // 2 qualifies (4 - 2 = 2), while one at index 3 qualifies only if it is a question.
        return sentences
            .Select((s, i) => (sentence: s, i))
            .Where(x => x.i >= 2 && OpensTail(sentences, x.i))
            .Select(x => StrongMarker(x.sentence)!)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns how many characters the salutation covers, or null. For "Hi team, quick note" the
    /// opener is "Hi" (2) and the tail is " team, " (7), so the result is 9.
    /// </summary>
    private static int? GreetingLength(string sentence)
    {
        Match opener = GreetingWord.Match(sentence);
        if (!opener.Success) return null;
        int end = opener.Length;
        Match comma = GreetingTail.Match(sentence, end);
        if (comma.Success && comma.Index == end)
        {
            string tail = comma.Value.Trim().Trim(',', '，').Trim();
            return IsAddress(tail) ? comma.Index + comma.Length : null;
        }
        // With no comma, the rest of the sentence must be the address: "Hello Anna!" yields the
        // whole sentence length.
        Match alone = GreetingAlone.Match(sentence, end);
        if (alone.Success && alone.Index == end)
        {
            string tail = alone.Value.Trim().Trim('!', '！').Trim();
            return IsAddress(tail) ? sentence.Length : null;
        }
        return null;
    }

    // A Han address is a run of known address terms, optionally followed by a short name.
    private static bool IsHanAddress(string token)
    {
        string rest = token;
        while (true)
        {
            // Known terms are stripped one after another, so "各位同事" is consumed entirely and
            // accepted.
            string? prefix = HanTerms.FirstOrDefault(term => rest.StartsWith(term, StringComparison.Ordinal));
            if (prefix is null) break;
            rest = rest[prefix.Length..];
        }
        if (rest.Length == 0) return true;
        // The leftover name may be at most four text elements.
        return StringInfo.ParseCombiningCharacters(rest).Length <= 4
            && !HanContinuations.Contains(token[0])
            && !rest.Any(HanNonName.Contains);
    }

    private static bool IsAddress(string address)
    {
        string[] words = address.Replace('’', '\'').Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Any "world" word rejects the tail, so "Hello world" is not a salutation. An empty tail
        // has no words and is accepted, which makes a bare "Hi," a salutation.
        if (words.Any(w => w.Equals("world", StringComparison.OrdinalIgnoreCase) || w.StartsWith("世界", StringComparison.Ordinal))) return false;
        bool afterHonorific = false;
        bool afterPossessive = false;
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            string lower = word.ToLowerInvariant();
            bool capitalized = Rune.IsUpper(Rune.GetRuneAt(word, 0));
            // After "my" or "mon", the next word must be a title, a group word, an address noun,
            // or capitalised, as in "my dear friends".
            if (afterPossessive)
            {
                afterPossessive = false;
                if (!Honorifics.Contains(lower) && !Groups.Contains(lower) && !AddressNouns.Contains(lower) && !capitalized) return false;
                if (Honorifics.Contains(lower)) afterHonorific = true;
                continue;
            }
            // An article may stand between a title and the name it introduces.
            if (afterHonorific && lower is "la" or "le" or "les" or "the" && i < words.Length - 1) continue;
            if (afterHonorific && word.EnumerateRunes().All(r => Rune.IsLetter(r) || r.Value is '\'' or '-'))
            {
                afterHonorific = false;
                continue;
            }
            afterHonorific = false;
            if (Connectors.Contains(lower))
            {
                // A connector may join two addressees but cannot open or close the tail.
                if (i == 0 || i == words.Length - 1) return false;
            }
            else if (Possessives.Contains(lower))
            {
                if (i == words.Length - 1) return false;
                afterPossessive = true;
            }
            else if (Honorifics.Contains(lower))
            {
                afterHonorific = true;
            }
            else if (!Groups.Contains(lower) && !(word.StartsWith('@') && StringInfo.ParseCombiningCharacters(word).Length >= 2))
            {
                Rune[] runes = word.EnumerateRunes().ToArray();
                int han = runes.Count(TextUnicode.IsHan);
                if (han > 0)
                {
                    // A word containing Han characters must be all Han and pass IsHanAddress.
                    if (han != runes.Length || !IsHanAddress(word)) return false;
                }
                else if (!capitalized || word == "I" || word.StartsWith("I'", StringComparison.Ordinal)
                    || !runes.All(r => Rune.IsLetter(r) || r.Value is '\'' or '-' or '.'))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
