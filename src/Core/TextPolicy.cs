using System.Linq;
using System.Text.RegularExpressions;

namespace ValriNor.Core;

/// <summary>
/// Decides whether a dictated transcript needs a model rewrite; each check runs on
/// TextLiterals.Prose, so quoted literals do not trigger cues.
/// </summary>
public static class TextPolicy
{
    /// <summary>
    /// An ordinal pair counts only in order: "first" must come before "second", with anything,
    /// newlines included, between them.
    /// </summary>
    private static readonly Regex EnumerationEN = TextUnicode.Re("(?i)\\bfirst(?:ly)?\\b[\\s\\S]+\\bsecond(?:ly)?\\b");
    private static readonly Regex EnumerationNumberEN = TextUnicode.Re("(?i)\\b(?:item|number)\\s+one\\b[\\s\\S]+\\b(?:item|number)\\s+two\\b");
    private static readonly Regex EnumerationFR = TextUnicode.Re("(?i)\\b(?:premi[eè]rement|en\\s+premier)\\b[\\s\\S]+\\b(?:deuxi[eè]mement|secondement|en\\s+deuxi[eè]me|en\\s+second)\\b");
    /// <summary>
    /// Accepts ASCII and full-width digits beside the Han numerals, so "第1 … 第２" matches as well as
    /// "第一 … 第二".
    /// </summary>
    private static readonly Regex EnumerationNumberedZH = TextUnicode.Re("第\\s*[一1１][\\s\\S]+第\\s*[二2２]");
    private static readonly Regex EnumerationEstablishedZH = TextUnicode.Re("一是[\\s\\S]+二是");
    // Quantified enumeration that keeps the framing clause after the count ("two separate requests:
    // A and B", "四个要求：A、B"). Guarded by a colon right after the count phrase.
    private static readonly Regex EnumerationQuantifiedEN = TextUnicode.Re("(?i)\\b(?:two|three|four|five|six|seven|eight|nine|ten|[2-9]|10)\\s+(?:separate\\s+)?(?:asks|requests|items|steps|checks|tasks|points)\\b[^.!?\\r\\n:：]{0,100}[:：][\\s\\S]+(?:\\band\\b|[;；])");
    private static readonly Regex EnumerationQuantifiedZH = TextUnicode.Re("(?:[两兩二三四五六七八九十]|[2-9]|10)\\s*(?:个|個|项|項|条|條)\\s*(?:要求|请求|請求|事项|事項|步骤|步驟|任务|任務|检查|檢查|要点|要點)[^。！？\\r\\n:：]{0,50}[:：][\\s\\S]+[、，,;；]");
    // A self-numbered list ("1. … 2. …") is an explicit enumeration.
    private static readonly Regex EnumerationSelfNumbered = TextUnicode.Re("(?:^|[\\s:：])1[.、)）:](?![0-9])\\s*[\\p{L}\\p{N}][\\s\\S]+(?:\\s|[;；])2[.、)）:](?![0-9])\\s*[\\p{L}\\p{N}]");
    // Cues whose words speech-to-text joins without punctuation.
    private static readonly Regex SpokenEnumerationOneIs = TextUnicode.Re("(?i)\\b(?:one|1)\\s+is\\b[\\s\\S]+\\b(?:two|2)\\b");
    // 'One is …' followed later by 'the second …': asking for the second of at least two items
    // implies a first one, though no earlier marker announced the count.
    private static readonly Regex SpokenEnumerationRankTwo = TextUnicode.Re("(?i)(?:^|[.!?;:,。！？；：，\\n]\\s*)(?:and\\s+)?(?:the\\s+)?(?:one|1)\\s+is\\b[\\s\\S]+[.!?;:,。！？；：，\\n]\\s*(?:and\\s+)?(?:the\\s+)?second\\b");
    /// <summary>
    /// Both ordinals must follow a punctuation mark or line break, so a "second" or "third" that is
    /// merely mid-clause does not count.
    /// </summary>
    private static readonly Regex SpokenEnumerationRankThree = TextUnicode.Re("(?i)[.!?;:,。！？；：，\\n]\\s*(?:and\\s+)?(?:the\\s+)?second(?:ly)?\\b[\\s\\S]+[.!?;:,。！？；：，\\n]\\s*(?:and\\s+)?(?:the\\s+)?third(?:ly)?\\b");
    /// <summary>
    /// The count may take one adjective before the noun, so "two quick questions" matches but "two
    /// very quick questions" does not.
    /// </summary>
    private static readonly Regex SpokenEnumerationCountEN = TextUnicode.Re("(?i)\\b(?:two|three|four|five|six|seven|eight|nine|ten|[2-9]|10|a\\s+few|a\\s+couple(?:\\s+of)?)\\s+(?:\\w+\\s+)?(?:things|questions|items|points|steps|tasks|issues|reasons|options|ideas|changes|requests|asks|problems|bugs|updates|checks|topics)\\b");
    // 件事情/项建议/个原因/件事/项问题: a classifier placed before the noun is how the count is
    // quantified in Chinese, so “最近两件事情需要关注” announces a list with no marker at all.
    private static readonly Regex SpokenEnumerationCountZH = TextUnicode.Re("[两兩二三四五六七八九十几幾]\\s*(?:个|個|件|点|點|项|項|条|條)\\s*(?:事情|事|问题|問題|要求|事项|事項|步骤|步驟|任务|任務|原因|方面|想法|建议|建議|改动|改動)");
    /// <summary>
    /// "首先" alone announces nothing; a later sequence word such as "其次" or "最后" is needed to make
    /// it a list.
    /// </summary>
    private static readonly Regex SpokenEnumerationCountZHordinal = TextUnicode.Re("首先[\\s\\S]+(?:其次|第二|然后|然後|最后|最後)");
    private static readonly Regex SpokenEnumerationCountFR = TextUnicode.Re("(?i)\\b(?:deux|trois|quatre|cinq|six|sept|huit|neuf|dix|quelques)\\s+(?:\\p{L}+\\s+)?(?:choses|questions|[ée]tapes|t[âa]ches|probl[èe]mes|raisons|options|id[ée]es|demandes|remarques|sujets)\\b");
    // Each cue is already a revision in itself ('oh no' = wrong, 'I mean' = correcting), so no
    // neighbouring marker is required.
    private static readonly Regex SelfCorrection = TextUnicode.Re("(?i)\\b(?:actually|no[\\s,，.!—–-]+wait|wait[\\s,，.!—–-]+no|oh[\\s,，]+no(?![\\s,，]+(?:worries|problem|problems|prob|rush|need)\\b)|or[\\s,，]+rather|scratch\\s+that|i\\s+mean|i\\s+meant|make\\s+that|never\\s*mind|correction)\\b|\\bsorry\\s*[,，]|[,，]\\s*sorry\\b|不对|不對|改成|说错了|說錯了|我是说|我是說|[哦噢喔]不|[,，]\\s*不是\\s*[,，]|[,，]\\s*no\\s*[,，]|[.!?。！？]\\s*no\\s*[,，]|[,，。]\\s*不\\s*[,，]|\\bnon[\\s,，]+attends\\b|\\bpardon\\s*[,，]|[,，]\\s*pardon\\b|\\bje\\s+veux\\s+dire\\b");
    /// <summary>
    /// Anchored at the start of the text, so a greeting word used mid-sentence is not taken as a
    /// salutation.
    /// </summary>
    private static readonly Regex Greeting = TextUnicode.Re("(?i)^\\s*(?:(?:hi|hey|hello|dear|good\\s+(?:morning|afternoon|evening))\\b|你好|您好|嗨|哈喽|哈囉)");
    // A sign-off is a letter-closing word followed by a title-cased name at the very end
    // ('Thanks Seven'), or a Chinese closing.
    private static readonly Regex SignOff = TextUnicode.Re("(?i)(?:\\b(?:thanks|thank\\s+you|best|best\\s+regards|regards|cheers|sincerely|talk\\s+soon)\\b[\\s,.!]*\\p{Lu}\\p{L}*[.!]?|谢谢|謝謝|此致|祝好)\\s*$");
    /// <summary>
    /// The lookbehind keeps words ending in "at" (such as "chat") from starting an address; the
    /// "at"/"dot" words must be separated from their parts by spaces.
    /// </summary>
    private static readonly Regex SpelledAddress = TextUnicode.Re("(?i)(?<![\\p{L}])(at|@)\\s+\\S+\\s+(dot|点|點)\\s+\\S+");
    // A repetition-led compound ("any anything") is a false start that needs no correction cue.
    private static readonly Regex FalseStartCompound = TextUnicode.Re("(?i)\\b(any|some|every)[\\s,，]+\\1(?:thing|one|body)\\b");

    // Conversational fillers that carry no message of their own.
    private static readonly Regex VerbalTic = TextUnicode.Re("(?i)\\b(?:like|oh|ah)\\b");
    /// <summary>
    /// Matches only the word directly before "like"; the trailing $ is applied to the text cut off
    /// at the match.
    /// </summary>
    private static readonly Regex PreferenceLike = TextUnicode.Re("(?i)\\b(?:i|you|we|they|he|she|would)\\s+$");
    private static readonly Regex ComparisonLike = TextUnicode.Re("(?i)\\b(?:looks?|looked|sounds?|sounded|feels?|felt|seems?|seemed|tastes?|tasted|smells?|smelled)\\s+$");
    /// <summary>
    /// Applied to the text after "like": an article, pronoun, possessive or -ing word marks "like"
    /// as a verb with an object.
    /// </summary>
    private static readonly Regex LikeObject = TextUnicode.Re("(?i)^\\s+(?:(?:a|an|the|this|that|these|those|it|them|him|her|my|your|our|their|his|its)\\b|[a-z]+ing\\b)");
    private static readonly Regex Reassurance = TextUnicode.Re("(?i)^\\s*[,，]?\\s*no\\s+(?:worries|problems?|prob|rush|need)\\b");

    public static bool HasExplicitEnumeration(string text)
    {
        return EnumerationCues.Any(r => r.IsMatch(TextLiterals.Prose(text)));
    }

    public static bool HasSpokenEnumeration(string text)
    {
        return HasExplicitEnumeration(text)
            || SpokenEnumerationCues.Any(r => r.IsMatch(TextLiterals.Prose(text)));
    }

    public static bool HasSelfCorrection(string text)
    {
        return SelfCorrection.IsMatch(TextLiterals.Prose(text));
    }

    public static bool HasFalseStartCompound(string text)
    {
        return FalseStartCompound.IsMatch(TextLiterals.Prose(text));
    }

    /// <summary>
    /// In an e-mail app one letter signal is enough; elsewhere a sign-off alone still counts, but a
    /// greeting needs at least two non-empty sentences, so a bare "Hi there" is left alone.
    /// </summary>
    public static bool LooksLikeLetter(string text, AppCategory category)
    {
        string prose = TextLiterals.Prose(text).Trim();
        bool greeting = Greeting.IsMatch(prose);
        bool signOff = SignOff.IsMatch(prose);
        if (category == AppCategory.Email) return greeting || signOff;
        if (signOff) return true;
        // Example: "Hi Sam. See you soon." splits into two non-empty sentences and counts as a
        // letter.
        return greeting && prose.Split(['.', '!', '?', '。', '！', '？']).Count(x => !string.IsNullOrWhiteSpace(x)) >= 2;
    }

    /// <summary>
    /// Words plus Han characters weighted at one token per 1.5; Han runes are replaced by spaces so
    /// they do not join adjacent Latin words. Example: "ok 你好吗" gives 1 + 3 / 1.5 = 3.
    /// </summary>
    public static double TokenEstimate(string text)
    {
        string prose = TextLiterals.Prose(text);
        int han = prose.EnumerateRunes().Count(TextUnicode.IsHan);
        int words = Regex.Matches(
            string.Concat(prose.EnumerateRunes().Select(r => TextUnicode.IsHan(r) ? " " : r.ToString())),
            "[\\p{L}\\p{N}'’]+").Count;
        return words + han / 1.5;
    }

    public static bool HasVerbalTicToReview(string raw)
    {
        string prose = TextLiterals.Prose(raw);
        MatchCollection hits = VerbalTic.Matches(prose);
        // Two or more "like"s are treated as a tic without checking context.
        if (hits.Count(m => m.Value.Equals("like", StringComparison.OrdinalIgnoreCase)) > 1) return true;
        foreach (Match hit in hits)
        {
            string cue = hit.Value.ToLowerInvariant();
            string before = prose[..hit.Index];
            string after = prose[(hit.Index + hit.Length)..];
            if (cue == "like")
            {
                // Trims Unicode space characters so "like , so" and non-breaking-space variants
                // still find the comma.
                string trimmedAfter = after.TrimStart(' ', '\t', '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u202F', '\u205F', '\u3000');
                bool followedByComma = trimmedAfter.Length > 0 && ",，;；".Contains(trimmedAfter[0]);
                // 'looks like', 'feels like' and the rest are comparisons ('looks like a list'),
                // whatever the complement; and 'I like a plan' is preference.
                bool comparisonLike = ComparisonLike.IsMatch(before);
                bool preferenceLike = PreferenceLike.IsMatch(before) && LikeObject.IsMatch(after);
                // A comma straight after "like" marks it as a filler even after "looks" or "I".
                if (!followedByComma && (comparisonLike || preferenceLike)) continue;
                return true;
            }
            // 'Oh, no worries' and 'Oh, no problem(s)/prob/rush' are reassurances, not corrections
            // or list announcements.
            if (cue == "oh" && Reassurance.IsMatch(after)) continue;
            // Any other tic word ("ah", or "oh" not followed by a reassurance) flags the text.
            return true;
        }
        return false;
    }

    /// <summary>
    /// True if any single check fires; the cheaper local checks inside NeedsModel are evaluated
    /// first.
    /// </summary>
    public static bool NeedsRewrite(string text, AppCategory category, bool cjkSpacing = true, bool spokenCommands = true)
    {
        return NeedsModel(text, cjkSpacing, spokenCommands)
            || HasVerbalTicToReview(text)
            || HasSpokenEnumeration(text)
            || HasSelfCorrection(text)
            || HasFalseStartCompound(text)
            || LooksLikeLetter(text, category);
    }

    public static bool NeedsModel(string text, bool cjkSpacing = true, bool spokenCommands = true)
    {
        string trimmed = text.Trim();
        // Empty or whitespace-only input never needs the model.
        if (trimmed.Length == 0) return false;
        // Text that LocalText's light pass and presentation pass would change differently needs
        // the model to reconcile.
        if (HasExplicitEnumeration(trimmed) || LocalText.Light(trimmed, cjkSpacing) != LocalText.Presentation(trimmed, cjkSpacing) || LocalText.HasAdjacentRepeat(trimmed) || LocalText.HasIMeanMarker(trimmed)) return true;
        // Matches by substring in lowercase, so "newline" does not count but "new lines" does.
        if (spokenCommands && new[] { "new line", "new paragraph", "question mark", "exclamation mark", "换行", "下一段", "新段落", "句号", "问号", "感叹号", "逗号" }.Any(trimmed.ToLowerInvariant().Contains)) return true;
        // A spelled-out address ("at build dot example dot com") is left to the model to resolve.
        if (SpelledAddress.IsMatch(trimmed)) return true;
        string prose = TextLiterals.Prose(trimmed);
        int han = prose.EnumerateRunes().Count(TextUnicode.IsHan);
        bool hasTerminator = prose.Any(c => ".!?。！？".Contains(c));
        // Without any sentence terminator, more than 8 words (each Han character counting as one)
        // marks a run-on.
        if (!hasTerminator && Regex.Matches(prose, "\\S+").Count + han > 8) return true;
        if (!hasTerminator && han >= 4) return true;
        // Any single run longer than 48 Han characters or 40 words needs splitting.
        return Regex.Split(prose, "[.!?。！？\\n]")
            .Any(run => run.EnumerateRunes().Count(TextUnicode.IsHan) > 48 || Regex.Matches(run, "\\S+").Count > 40);
    }

    /// <summary>
    /// Declared after the patterns they list: static fields initialise in textual order, so placed
    /// earlier these arrays would hold nulls.
    /// </summary>
    private static readonly Regex[] EnumerationCues = [EnumerationEN, EnumerationNumberEN, EnumerationFR, EnumerationNumberedZH, EnumerationEstablishedZH, EnumerationQuantifiedEN, EnumerationQuantifiedZH, EnumerationSelfNumbered];
    private static readonly Regex[] SpokenEnumerationCues = [SpokenEnumerationOneIs, SpokenEnumerationRankTwo, SpokenEnumerationRankThree, SpokenEnumerationCountEN, SpokenEnumerationCountZH, SpokenEnumerationCountZHordinal, SpokenEnumerationCountFR];
}
