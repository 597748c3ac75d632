using System.Text.RegularExpressions;

namespace ValriNor.Core;

public static class MeaningGuard
{
    public sealed record Verdict(bool Accepted, double Ratio, string Reason, bool CanVerifyFalseStart = false);

    private static readonly (Regex Expression, string Replacement)[] ContextualFillers =
    [
        (TextUnicode.Re("(?i)\\b(?:like|around|roughly|approximately|about)\\s+(?=(?:[0-9]|(?:a\\s+)?(?:couple|few|half|zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand|million|billion)\\b))"), "about "),
        (TextUnicode.Re("(?i)\\bjust\\s+(?=(?:[0-9]|(?:a\\s+)?(?:couple|few|half|zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand|million|billion)\\b))"), "only "),
        (TextUnicode.Re(@"\b(?:[Jj]ust|JUST)\b(?![ \t]*(?:\p{Lu}|(?i:the|a|an|our|my|your|his|her|their|its|this|that|these|those|me|us|him|them|you|one|some|any|each|every|all|both|for|to|in|on|at|by|from|with|about|because|after|before|when|if|as|like|now|then|yet)\b))[ \t]*"), ""),
        (TextUnicode.Re(@"(?i)\blike[ \t]*,"), ""),
        (TextUnicode.Re(@"(?im)(^|[,.;:!?—–])([ \t]*)like\b[ \t]*"), "$1$2"),
        (TextUnicode.Re(@"(?i)\b(so|and|but|or|um|uh|yeah|okay|ok|basically|actually|then)([ \t,]+)like\b[ \t]*"), "$1$2")
    ];
    private const string SpokenValue = "[0-9]+(?:[:.][0-9]+)?(?:st|nd|rd|th)?(?:\\s*(?:[ap]\\.?\\s?m\\.?|o'clock)(?![\\p{L}]))?";
    private const string BareValueMarker = "(?:actually|no|wait|sorry|oops)";

    private const string StrongValueMarker =
        "(?:i\\s+mean|or\\s+rather|make\\s+that|scratch\\s+that|correction)";

    private const string ValueFrame =
        "(?:at|on|by|to|for|around|about|from|between|until|till|before|after|in|the|january|february|march|april|may|june|july|august|september|october|november|december|jan|feb|mar|apr|jun|jul|aug|sep|sept|oct|nov|dec)";

    private const string EnglishDay = "(?:monday|tuesday|wednesday|thursday|friday|saturday|sunday|today|tomorrow|tonight)";
    private const string BareDayMarker = "(?:no|wait|sorry|oops)";
    private const string StrongDayMarker =
        "(?:i\\s+mean|or\\s+rather|make\\s+that|scratch\\s+that|correction|actually[\\s,]+no)";
    private const string RangeJoin = "\\s*(?:to|and|through|thru|until|till|-|–|—)\\s*";
    private const string AmountWords =
        "(?:[0-9]|(?:a\\s+)?(?:couple|few|half|zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand|million|billion)\\b)";

    private static readonly Dictionary<string, string> SmallNumbers = new()
    {
        ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5",
        ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["ten"] = "10"
    };
    private static readonly Dictionary<string, string> ContractionHalves = new()
    {
        ["doesn"] = "does", ["isn"] = "is", ["wasn"] = "was", ["aren"] = "are", ["weren"] = "were",
        ["didn"] = "did", ["hasn"] = "has", ["haven"] = "have", ["hadn"] = "had",
        ["couldn"] = "could", ["shouldn"] = "should", ["wouldn"] = "would",
        ["don"] = "do", ["mustn"] = "must", ["needn"] = "need", ["mightn"] = "might",
        ["won"] = "will", ["shan"] = "shall", ["ain"] = "is"
    };
    private static readonly (Regex Expression, string Replacement)[] Repairs =
    [
        (TextUnicode.Re("(?i)(?<![\\p{L}\\p{N}.:])([0-9]+(?:[:.][0-9]+)?(?:\\s*(?:[ap]\\.?\\s?m\\.?|o'clock)(?![\\p{L}]))?)(?:[\\s,—–-]+(?:actually|no|wait|sorry|i\\s+mean|make\\s+that|scratch\\s+that|correction))+[\\s,:—–-]+([0-9]+(?:[:.][0-9]+)?(?:\\s*(?:[ap]\\.?\\s?m\\.?|o'clock)(?![\\p{L}]))?)(?![\\p{N}])"), "$2"),
        (TextUnicode.Re(@"(?i)(?<![\p{L}\p{N}.:])([0-9]+(?:[:.][0-9]+)?(?:\s*(?:[ap]\.?\s?m\.?|o'clock)(?![\p{L}]))?)(?:\s*(?:heures?|h)(?![\p{L}]))?(?:[\s,—–-]+(?:non|attends|attendez|pardon|enfin|plutôt(?!\s+qu)|je\s+veux\s+dire))+[\s,:—–-]+([0-9]+(?:[:.][0-9]+)?(?:\s*(?:[ap]\.?\s?m\.?|o'clock)(?![\p{L}]))?)(?![\p{N}])"), "$2"),
        (TextUnicode.Re("(?<![0-9零〇一二三四五六七八九十两兩点點])((?:[0-9]+|[零〇一二三四五六七八九十两兩]+)(?:[点點](?:半|(?:[0-9]+|[零〇一二三四五六七八九十]+)分?)?)?)\\s*[,，]\\s*不[对對]\\s*[,，]?\\s*((?:[0-9]+|[零〇一二三四五六七八九十两兩]+)(?:[点點](?:半|(?:[0-9]+|[零〇一二三四五六七八九十]+)分?)?)?)(?![0-9零〇一二三四五六七八九十两兩点點])"), "$2"),
        (TextUnicode.Re("(?i)(?<![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)[\\s,?.!—–-]+(?:no[\\s,]+)+not\\s+\\1\\s*[,，—–]\\s*([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)(?![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])"), "$2"),
        (TextUnicode.Re("(?i)(?<![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)[\\s,—–-]+no\\s*,?\\s*(?:wait|make\\s+that)\\s*[,—–-]?\\s*([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)(?![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])")
         , "$2"),
        (TextUnicode.Re("(?i)(?<![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)\\s*[,，—–]\\s*sorry(?:\\s+i\\s+mean)?\\s*[,，—–]\\s*([\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]+)(?![\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]])"), "$2"),
        (TextUnicode.Re("(周[一二三四五六日天])\\s*[,，]\\s*不[对對]\\s*[,，]\\s*(周[一二三四五六日天])"), "$2"),
        (TextUnicode.Re("([零〇一二三四五六七八九十百千万兩两0-9]+)(周|週|天|小时|小時|分钟|分鐘|个月|個月|年)\\s*[,，]\\s*不[对對]\\s*[,，]\\s*([零〇一二三四五六七八九十百千万兩两0-9]+)\\2"), "$3$2"),
        (TextUnicode.Re("(?<!不是)(周[一二三四五六日天])\\s*不[对對]\\s*(周[一二三四五六日天])(?=去|来|來|开会|開會|测试|測試|发布|發布|提交|交付|见面|見面|出发|出發|到达|到達|上线|上線)"), "$2")
    ];
    private static readonly Regex ProtectedValues = TextUnicode.Re(@"(?i)[+-]?[0-9]+(?:[.,:/-][0-9]+)*|\b(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand|million|billion)\b");
    private static readonly Regex DurationValues = TextUnicode.Re(@"[零〇一二三四五六七八九十百千万兩两0-9]+(?:周|週|天|小时|小時|分钟|分鐘|个月|個月|年)");
    private static readonly Regex Negations = TextUnicode.Re(@"(?i)\b(?:no|not|never|neither|nor|without|cannot|[a-z]+n['’]t)\b|[不沒没無无未別别]");
    private static readonly Regex Currencies = TextUnicode.Re(@"(?i)[$€£¥]|\b(?:dollars?|euros?|pounds?|yen|yuan|usd|eur|gbp|jpy|cny|cad|aud)\b");
    private static readonly Regex AdditionalPoint = TextUnicode.Re(@"(?im)(^|[.!?][ \t]+|\n)(?:actually,[ \t]+)?one more thing[ \t]*:[ \t]*");
    private static readonly Regex FalseStart = TextUnicode.Re(@"(?i)[,，—–]\s*i\s+mean(?:\s*[,，]\s*|\s+)");

    // False starts can split one spoken word into adjacent copies ("some" + "something").
    // This is intentionally limited to compounds of an indefinite chosen twice.
    private static readonly Regex FalseStartCompound = TextUnicode.Re(@"(?i)\b(any|some|every)[ \t]+(\1(?:thing|one|body))\b");
    public static readonly HashSet<string> FillerTokens = new(["um", "uh", "uhm", "umm", "er", "erm", "ah", "mm", "hmm", "huh", "basically", "actually", "literally", "okay", "ok", "so", "yeah", "嗯", "呃", "啊", "哦"]);
    private static readonly HashSet<string> Grammar = new(["a", "an", "the", "i", "we", "you", "it", "is", "are", "was", "were", "be", "been", "to", "of", "and", "that", "this", "there"]);

    private static readonly Dictionary<string, string> Irregular = new()
    {
        ["sent"] = "send", ["took"] = "take", ["went"] = "go", ["made"] = "make", ["got"] = "get",
        ["gave"] = "give", ["wrote"] = "write", ["said"] = "say", ["told"] = "tell", ["thought"] = "think",
        ["brought"] = "bring", ["bought"] = "buy", ["found"] = "find", ["left"] = "leave", ["kept"] = "keep",
        ["felt"] = "feel", ["knew"] = "know", ["saw"] = "see", ["came"] = "come", ["began"] = "begin",
        ["broke"] = "break", ["built"] = "build", ["chose"] = "choose", ["did"] = "do", ["drove"] = "drive",
        ["fell"] = "fall", ["forgot"] = "forget", ["heard"] = "hear", ["held"] = "hold", ["lost"] = "lose",
        ["meant"] = "mean", ["met"] = "meet", ["paid"] = "pay", ["ran"] = "run", ["sold"] = "sell",
        ["spent"] = "spend", ["stood"] = "stand", ["taught"] = "teach", ["understood"] = "understand",
        ["wore"] = "wear", ["spoke"] = "speak", ["woke"] = "wake", ["ate"] = "eat", ["flew"] = "fly",
        ["grew"] = "grow", ["threw"] = "throw", ["hid"] = "hide", ["rode"] = "ride", ["rose"] = "rise",
        ["sang"] = "sing", ["sat"] = "sit", ["slept"] = "sleep", ["led"] = "lead", ["fed"] = "feed",
        ["fought"] = "fight", ["caught"] = "catch", ["hung"] = "hang", ["lent"] = "lend", ["sought"] = "seek",
        ["bent"] = "bend", ["blew"] = "blow", ["drew"] = "draw", ["drank"] = "drink", ["froze"] = "freeze",
        ["stole"] = "steal", ["stuck"] = "stick", ["struck"] = "strike", ["shook"] = "shake", ["swam"] = "swim",
        ["tore"] = "tear", ["won"] = "win", ["shot"] = "shoot", ["dug"] = "dig", ["forgave"] = "forgive",
        ["withdrew"] = "withdraw", ["undid"] = "undo", ["rewrote"] = "rewrite", ["rebuilt"] = "rebuild",
        ["reran"] = "rerun"
    };

    /// <summary>
    /// The strict block accepts two or more markers in a row, or one strong marker. A bare marker
    /// counts only when punctuation follows it, so "no" inside ordinary speech is not read as a
    /// correction. Example: "3, wait, 4" matches; "3 no 4" does not.
    /// </summary>
    private static string CorrectionBlock(string bare, string strong, bool strict) =>
        strict
            ? "(?:(?:[\\s,—–-]+" + "(?:" + strong + "|" + bare + ")" + "){2,}[\\s,:—–-]+" +
                "|[\\s,—–-]+" + strong + "[\\s,:—–-]+" +
                "|[\\s,—–-]+" + bare + "\\s*[,:;—–-][\\s,:—–-]*)"
            : "(?:[\\s,—–-]+" + "(?:" + strong + "|" + bare + ")" + ")+[\\s,:—–-]+";

    /// <summary>
    /// Rewrites spoken value corrections so only the corrected value stays. strict demands a clear
    /// marker; non-strict accepts any chain of markers.
    /// </summary>
    private static string ResolvedValues(string text, bool strict)
    {
        // Correction spans can follow a single value or a range: "3:00, no, 3:30 PM".
        const string prefix = "((?:" + ValueFrame + "\\s+){0,2})";
        const string start = "(?i)(?<![\\p{L}\\p{N}.:])" + prefix + "(" + SpokenValue + ")";
        string correctionBlock = CorrectionBlock(BareValueMarker, StrongValueMarker, strict);

        // Range form: "from 3 to 4, no, 5 to 6" keeps the second range. Ranges run before single
        // values so a range correction is not split up by the single-value pattern.
        var rangeExpression = TextUnicode.Re(start + RangeJoin + "(" + SpokenValue + ")" + correctionBlock + prefix + "(" + SpokenValue + RangeJoin + SpokenValue + ")(?![\\p{N}])");
        var valueExpression = TextUnicode.Re(start + correctionBlock + prefix + "(" + SpokenValue + ")(?![\\p{N}])");
        foreach (var item in new (Regex Expression, int PrefixGroup, int ValueGroup)[]
        {
            (rangeExpression, 4, 5),
            (valueExpression, 3, 4)
        })
        {
            var expression = item.Expression;
            var prefixGroup = item.PrefixGroup;
            var replacement = item.ValueGroup;
            string source = text;
            // Matches are applied from last to first so earlier match indexes stay valid while
            // text is rewritten. They are read from the unmodified source.
            foreach (var match in expression.Matches(source).Reverse())
            {
                // Skips a single-value match whose left value closes one range and whose right
                // value opens another, as in "1 to 2, no, 3 to 4". Rewriting it would merge the
                // two ranges.
                if (replacement == 4 &&
                    TextUnicode.Re(@"(?i)[0-9]+(?:st|nd|rd|th)?\s*(?:to|and|through|thru|until|till|-|–|—)\s*$")
                        .IsMatch(source[..match.Groups[2].Index]) &&
                    TextUnicode.Re(@"(?i)^\s*(?:to|and|through|thru|until|till|-|–|—)\s*[0-9]")
                        .IsMatch(source[(match.Groups[4].Index + match.Groups[4].Length)..]))
                {
                    continue;
                }

                // Keeps the leading frame words of the first value, minus as many as the corrected
                // value brings itself. "at 3, no, at 4" becomes "at 4", not "at at 4".
                var prefixWords = Regex.Matches(match.Groups[1].Value, @"\S+").Select(x => x.Value).ToArray();
                var valueWords = Regex.Matches(match.Groups[prefixGroup].Value, @"\S+").Select(x => x.Value).ToArray();
                var frameWords =
                    prefixWords.Take(Math.Max(0, prefixWords.Length - valueWords.Length)).Concat(valueWords).ToArray();
                var spokenPrefix = frameWords.Length == 0 ? "" : string.Join(" ", frameWords) + " ";
                text = text[..match.Index] + spokenPrefix + match.Groups[replacement].Value + text[(match.Index + match.Length)..];
            }
        }

        // Runs the English and French numeric repairs after the framed pass, for values without
        // frame words.
        int[] valueRepairs = [1, 2];
        foreach (var i in valueRepairs)
            text = Repairs[i].Expression.Replace(text, Repairs[i].Replacement);

        // Chinese weekday and duration repairs, in the "X，不对，Y" form.
        int[] chineseRepairs = [6, 7, 8];
        foreach (var i in chineseRepairs)
            text = Repairs[i].Expression.Replace(text, Repairs[i].Replacement);
        // Days always use the strict correction block. "actually, no" counts as a strong marker
        // here, while a bare "actually" does not.
        var dayCorrection = CorrectionBlock(BareDayMarker, StrongDayMarker, true);
        var days = TextUnicode.Re($"(?i)(?<![\\p{{L}}]){EnglishDay}{dayCorrection}((?:on\\s+)?{EnglishDay})(?![\\p{{L}}])");
        return days.Replace(text, "$1");
    }

    public static string ResolveValueCorrections(string text) => ResolvedValues(text, strict: true);

    /// <summary>
    /// Non-strict value pass first, then word-level repairs 3 to 5, then "X, no sorry, Y". Each
    /// replacement keeps only the word after the marker.
    /// </summary>
    public static string ResolveCorrections(string text)
    {
        text = ResolvedValues(text, false);

        int[] repairs = [3, 4, 5];
        foreach (var i in repairs)
            text = Repairs[i].Expression.Replace(text, Repairs[i].Replacement);

        // Letters and digits minus Han ideographs. Han text has no spaces, so a Han run must not
        // be taken as one replaceable word.
        var word = "[\\p{L}\\p{N}-[\\u3006\\u3007\\u3021-\\u3029\\u3038-\\u303A\\u3400-\\u4DBF\\u4E00-\\u9FFF\\uF900-\\uFA6D\\uFA70-\\uFAD9]]";
        var singleWord = TextUnicode.Re($"(?i)(?<!{word})({word}+)\\s*[,，—–]?\\s*no\\s*[,，]?\\s*sorry(?:\\s+i\\s+mean)?\\s*[,，—–]?\\s*({word}+)(?!{word})");
        return singleWord.Replace(text, "$2");
    }

    /// <summary>
    /// Drops an abandoned question opening that is directly followed by another question word. "how
    /// many, what time" keeps "what time".
    /// </summary>
    private static string WithoutQuestionFrames(string text) => TextUnicode.Re(
        @"(?i)\b(?:how\s+(?:many|much|long|often|far|soon)|(?:what|where|who|when|which)(?:['’]s|\s+(?:is|are|was|were))(?:\s+(?:the|a|an))?|which\s+ones?)\s*[,—–-]*\s*(?=(?:how|what|where|when|who|why|which)\b)")
        .Replace(text, "");

    /// <summary>
    /// Drops a negated clause restarted by the same subject with another negation within 60
    /// characters. The restart keeps the polarity.
    /// </summary>
    private static string WithoutNegatedRestarts(string text) => TextUnicode.Re(
        @"(?i)\b((?:i|we|you|they|he|she|it|that)(?:['’](?:s|re|m|ve|ll|d))?)\s+(?:\p{L}+\s+)?(?:\p{L}+n['’]t|not|never)\b\s*[,—–-]+\s*(?=\1\b[^,.;!?\n]{0,60}?\b(?:\p{L}+n['’]t|not|never)\b)")
        .Replace(text, "");

    /// <summary>
    /// Number words are normalized first so that the filler rules can see digits. Possessive 's is
    /// stripped so "team's" compares as "team".
    /// </summary>
    public static string ComparisonText(string text)
    {
        text = SpokenNumbers.Comparison(text);
        foreach (var filler in ContextualFillers)
            text = filler.Expression.Replace(text, filler.Replacement);
        return TextUnicode.Replace(text, @"(?<=\p{L})['’]s\b", "");
    }

    public static HashSet<string> Lemmas(string word)
    {
        var lemmas = NearVerbatim.StemSet(word);
        if (Irregular.TryGetValue(word, out var base_)) lemmas.Add(base_);
        return lemmas;
    }

    /// <summary>
    /// Comparative forms of a base word, so that "more good" can match "better". CVC words also get
    /// a doubled consonant: "big" gives "bigger" and "biggest".
    /// </summary>
    private static HashSet<string> Comparatives(string word) => word switch
    {
        "good" => ["better", "best"],
        "bad" => ["worse", "worst"],
        "far" => ["further", "furthest", "farther", "farthest"],
        "many" or "much" => ["more", "most"],
        "little" => ["less", "least"],
        _ when word.EndsWith('e') => [word + "r", word + "st"],
        _ when word.EndsWith('y') && word.Length > 2 => [word[..^1] + "ier", word[..^1] + "iest"],
        _ => word.Length >= 3
            && !"aeiouwxy".Contains(word[^1])
            && "aeiou".Contains(word[^2])
            && !"aeiou".Contains(word[^3])
                ? [word + "er", word + "est", $"{word}{word[^1]}er", $"{word}{word[^1]}est"]
                : [word + "er", word + "est"]
    };

    /// <summary>
    /// True when some content word of a is not found in b, either directly, through a contraction
    /// half ("don" + "t" matches "do"), through a lemma, or through a comparative pair. Single
    /// letters and Grammar words never count as dropped.
    /// </summary>
    private static bool MissesContent(string[] a, string[] b)
    {
        var words = b.ToHashSet();
        var stems = words.SelectMany(Lemmas).ToHashSet();

        bool ComparedContent(int i) => words.Contains(a[i]) ||
            (i + 1 < a.Length && a[i + 1] == "t" && ContractionHalves.TryGetValue(a[i], out var half) && words.Contains(half)) ||
            Lemmas(a[i]).Overlaps(stems) ||
            (i + 1 < a.Length && a[i] is "more" or "most" && Comparatives(a[i + 1]).Overlaps(words)) ||
            (i > 0 && a[i - 1] is "more" or "most" && Comparatives(a[i]).Overlaps(words));

        bool DroppedContent(int i) => a[i].Length > 1 && !Grammar.Contains(a[i]) && !ComparedContent(i);

        return Enumerable.Range(0, a.Length).Any(DroppedContent);
    }

    /// <summary>
    /// Filler phrases ("you know", a leading "i mean") are blanked from the raw text before
    /// comparison. An output with no words always fails.
    /// </summary>
    public static bool KeepsContentWords(string raw, string output)
    {
        var source = TextLiterals.FormatSpokenAddresses(raw);
        foreach (var phrase in new[] { @"(?:^|(?<=[.!?,;:—–]))\s*you\s+know\s*(?=[,;:—–.!?]|$)",
                    @"(?:^|(?<=[.!?,;:—–]))\s*i\s+mean\s*(?=[,;:—–])", @"\bi['’]m\s+like\b",
                    @"\bwhat\s+i['’]m\s+(?:saying|trying\s+to\s+say)\s+is\b",
                    @"\bwhat\s+i\s+mean\s+is\b" })
            source = TextUnicode.Replace(source, $@"(?i){phrase}", " ");
        var words = Comparison(ComparisonText(output));
        if (words.Length == 0) return false;

        // Each candidate source is tried raw, with corrections resolved, and with false-start
        // compounds collapsed. Any candidate that keeps all content words is enough.
        var sources = new[] { source, ResolveCorrections(source) }.Distinct().ToList();
        sources.AddRange(sources.Select(WithoutFalseStartCompounds).Where(s => !sources.Contains(s)).Distinct().ToList());
        foreach (var candidate in sources)
        {
            var compared = Comparison(ComparisonText(candidate));
            foreach (var expected in new[] { compared, CollapseStutters(compared) })
            {
                if (expected.Length > 0 && !MissesContent(expected, words)) return true;
            }
        }

        return false;
    }

    private static string[] Matches(Regex expression, string text) => expression.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToArray();

    // Each Han character is a token of its own; other letters and digits form words.
    public static string[] Tokens(string text)
    {
        var output = new List<string>();
        var word = new System.Text.StringBuilder();
        void Flush() { if (word.Length > 0) { output.Add(word.ToString()); word.Clear(); } }

        // Text is lower-cased and converted to half-width first, so full-width digits and letters
        // tokenize like ASCII.
        foreach (var rune in TextUnicode.HalfWidth(text.ToLowerInvariant()).EnumerateRunes())
        {
            if (TextUnicode.IsHan(rune)) { Flush(); output.Add(rune.ToString()); continue; }
            if (System.Text.Rune.IsLetterOrDigit(rune) || System.Text.Rune.IsNumber(rune)) word.Append(rune);
            else Flush();
        }
        Flush();
        return output.ToArray();
    }

    /// <summary>
    /// Fillers and "dollar(s)" are dropped, and zero to ten become digits. "five dollars" and "$5"
    /// then compare equal as words; the currency check handles the symbol separately.
    /// </summary>
    private static string[] Comparison(string text) => Tokens(text)
        .Where(t => !FillerTokens.Contains(t) && t is not ("dollar" or "dollars"))
        .Select(t => SmallNumbers.GetValueOrDefault(t, t)).ToArray();

    // Each protected value together with the next two content words.
    private static string[] NumberContext(string text)
    {
        var words = Comparison(text).Where(t => !Grammar.Contains(t)).ToArray();
        // Each token is joined with NUL as the separator, so one context cannot collide with
        // different token boundaries.
        return Enumerable.Range(0, words.Length).Where(i => ProtectedValues.IsMatch(words[i]))
            .Select(i => string.Join("\0", words[i..Math.Min(words.Length, i + 3)])).ToArray();
    }

    private static string WithoutFalseStartCompounds(string text) => FalseStartCompound.Replace(text, "$2");

    // A phrase restarted at a function word may repeat a chunk of up to twelve words,
    // with up to two articles in between; the earlier copy is dropped.
    private static string[] CollapseStutters(string[] source)
    {
        var words = source.ToList();
        var optionalJoins = new HashSet<string> { "a", "an", "the" };
        var functionHeads = new HashSet<string> { "a", "an", "the", "i", "we", "you", "it", "is", "are", "to", "on", "please", "can", "could", "would" };
        // When a repeat is found, i does not advance, so chained repeats collapse at the same
        // spot. Lengths run from longest to shortest so the largest repeated chunk wins.
        for (var i = 0; i < words.Count;)
        {
            var merged = false;
            for (int length = Math.Min(12, (words.Count - i) / 2); length >= 1 && !merged; length--)
            {
                // Only a function-word head can start a stutter. This check does not depend on
                // length, so a non-head word falls through to i++.
                if (!functionHeads.Contains(words[i])) continue;
                for (int gap = 0; gap <= 2; gap++)
                {
                    var second = i + length + gap;
                    if (second + length <= words.Count &&
                        words.Skip(i + length).Take(gap).All(optionalJoins.Contains) &&
                        words.Skip(i).Take(length).SequenceEqual(words.Skip(second).Take(length)))
                    {
                        // Removes the first copy together with any articles in the gap. Example:
                        // "to the to the store" becomes "to the store".
                        words.RemoveRange(i, second - i);
                        merged = true;
                        break;
                    }
                }
            }
            if (!merged) i++;
        }
        return words.ToArray();
    }

    public static int EditDistance(string[] a, string[] b)
    {
        // Two-row Levenshtein over tokens. Memory is O(|b|). After the swap, previous holds the
        // last computed row.
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        var current = new int[b.Length + 1];
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }


    /// <summary>
    /// Checks run in order: emails, then for each candidate source numbers, number context,
    /// durations, currencies, negations, and finally word similarity. The first accepted comparison
    /// returns at once. Otherwise the best rejection is returned, and a verifiable false-start
    /// rejection is preferred over all others.
    /// </summary>
    public static Verdict Evaluate(string raw, string cleaned, double threshold = 0.35)
    {
        raw = TextLiterals.FormatSpokenAddresses(raw);
        if (!EmailAddresses.Preserved(raw, cleaned))
            return new(false, 1, "an email address changed");

        var resolved = ResolveCorrections(raw);
        var resolvedAnalysis = AdditionalPoint.Replace(resolved, "$1");

        // The variant without the "one more thing" label is compared only when the output dropped the label.
        var changeValuesSource = new List<string> { raw };
        // Both raw and resolved are candidates, because the output may either keep or apply a
        // spoken correction.
        if (resolved != raw) changeValuesSource.Add(resolved);
        var cleanedWords = Tokens(TextLiterals.Prose(cleaned));
        // Looks for the exact token run "one more thing" anywhere in the output.
        var additionalPointLabelSurvived = Enumerable.Range(0, Math.Max(0, cleanedWords.Length - 2))
            .Any(i => cleanedWords[i..(i + 3)].SequenceEqual(["one", "more", "thing"]));
        if (resolvedAnalysis != resolved && !additionalPointLabelSurvived)
            changeValuesSource.Add(resolvedAnalysis);
        var changeValuesNormalized = new[]
        {
            WithoutQuestionFrames(resolved),
            WithoutNegatedRestarts(resolved),
            WithoutFalseStartCompounds(resolved)
        };
        foreach (var candidate in changeValuesNormalized)
        {
            // Each normalized variant is added only if it differs from resolved and is not already
            // listed, so no candidate is checked twice.
            if (candidate != resolved && !changeValuesSource.Contains(candidate))
                changeValuesSource.Add(candidate);
        }

        var outputText = ComparisonText(cleaned);
        var outputWords = Comparison(outputText);
        var rejection = new Verdict(false, 1, "output did not preserve the transcript");
        Verdict? falseStart = null;

        // Several literal-only equivalences still expose units or currency
        // explicitly: 周/週 and dollar/$. Normalize only within each pair.
        string NormalizeDuration(string s) => s.Replace('週', '周').Replace('時', '时').Replace('鐘', '钟').Replace('個', '个').Replace('兩', '两');
        string Currency(string s) => s is "dollar" or "dollars" ? "$" : s;
        string Polarity(string s) => s is "cannot" || s.EndsWith("n't", StringComparison.Ordinal) || s.EndsWith("n’t", StringComparison.Ordinal) ? "not" : s;

        foreach (var check in changeValuesSource)
        {
            // Compare numerals, in order, before the looser word comparison.
            var checkNumeric = ComparisonText(check);
            // Protected values must match in order and in count. Reordering "3 then 5" into "5
            // then 3" is rejected.
            if (!Matches(ProtectedValues, checkNumeric).Select(t => SmallNumbers.GetValueOrDefault(t, t))
                    .SequenceEqual(Matches(ProtectedValues, outputText).Select(t => SmallNumbers.GetValueOrDefault(t, t))))
                rejection = new Verdict(false, 1, "a number changed");
            else if (check == resolvedAnalysis && check != resolved &&
                     !NumberContext(checkNumeric).SequenceEqual(NumberContext(outputText)))
                rejection = new Verdict(false, 1, "a number's context changed");
            else if (!Matches(DurationValues, check).Select(NormalizeDuration).SequenceEqual(Matches(DurationValues, cleaned).Select(NormalizeDuration)))
                rejection = new Verdict(false, 1, "a duration changed");
            else if (!Matches(Currencies, check).Select(Currency).SequenceEqual(Matches(Currencies, cleaned).Select(Currency)))
                rejection = new Verdict(false, 1, "a currency changed");
            else if (!Matches(Negations, check).Select(Polarity).SequenceEqual(Matches(Negations, cleaned).Select(Polarity)))
                rejection = new Verdict(false, 1, "a negation changed");
            else
            {
                var checkComparison = Comparison(ComparisonText(check));
                foreach (var expected in new[] { checkComparison, CollapseStutters(checkComparison) })
                {
                    // An empty expected list is accepted only when the output is empty too.
                    // Otherwise the next variant is tried.
                    if (expected.Length == 0)
                    {
                        if (outputWords.Length == 0) return new(true, 0, "nothing to compare");
                        continue;
                    }
                    if (outputWords.Length == 0) { rejection = new(false, 1, "output empty"); continue; }
                    double lengthRatio = (double)outputWords.Length / expected.Length;
                    // Example: 10 expected words allow 4 to 16 output words. 3 or 17 words would
                    // be rejected.
                    if (lengthRatio < 0.35 || lengthRatio > 1.6) { rejection = new(false, 1, "output length changed too much"); continue; }

                    var outputSet = outputWords.ToHashSet();
                    var outputStems = outputSet.SelectMany(Lemmas).ToHashSet();

                    bool ComparedContent(int i) => outputSet.Contains(expected[i]) ||
                        (i + 1 < expected.Length && expected[i + 1] == "t" && ContractionHalves.TryGetValue(expected[i], out var half) && outputSet.Contains(half)) ||
                        Lemmas(expected[i]).Overlaps(outputStems) ||
                        (i + 1 < expected.Length && expected[i] is "more" or "most" && Comparatives(expected[i + 1]).Overlaps(outputSet)) ||
                        (i > 0 && expected[i - 1] is "more" or "most" && Comparatives(expected[i]).Overlaps(outputSet));
                    bool DroppedContent(int i) => expected[i].Length > 1 && !Grammar.Contains(expected[i]) && !ComparedContent(i);

                    // Ending check: the last up to three expected words must appear in order
                    // within the last max(12, n) output words. Lemma matches count.
                    var ending = expected[^Math.Min(3, expected.Length)..];
                    int matched = 0;
                    foreach (var word in outputWords[Math.Max(0, outputWords.Length - Math.Max(12, ending.Length))..])
                    {
                        if (matched >= ending.Length) break;
                        if (word == ending[matched] || Lemmas(word).Overlaps(Lemmas(ending[matched]))) matched++;
                    }
                    if (matched != ending.Length) { rejection = new(false, 1, "the ending changed or is missing"); continue; }

                    var edits = EditDistance(expected, outputWords);
                    var ratio = (double)edits / expected.Length;
                    if (Enumerable.Range(0, expected.Length).Any(DroppedContent))
                    {
                        // A false start is treated as verifiable only with an "i mean" marker, at
                        // most 12 edits, and a ratio of at most min(threshold, 0.22).
                        var canVerifyFalseStart = FalseStart.IsMatch(TextLiterals.Prose(check)) && edits <= 12 && ratio <= Math.Min(threshold, .22);
                        rejection = new(false, ratio, "a content word is missing", canVerifyFalseStart);
                        if (canVerifyFalseStart && (falseStart is null || ratio < falseStart.Ratio)) falseStart = rejection;
                        continue;
                    }

                    // Short inputs get extra slack. With the default threshold, 7 words allow
                    // 0.50, or 3 edits; 8 words allow 0.35, or 2 edits.
                    var accepted = ratio <= threshold + (expected.Length < 8 ? .15 : 0);
                    var verdict = new Verdict(accepted, ratio, accepted ? "ok" : "content changed");
                    if (accepted) return verdict;
                    // Keeps the lowest-ratio rejection. Earlier fixed rejections carry ratio 1, so
                    // any scored rejection replaces them.
                    if (ratio < rejection.Ratio) rejection = verdict;
                }
            }
        }

        return falseStart ?? rejection;
    }
}
