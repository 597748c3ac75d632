/*
 * Detect asks the Windows Extended Linguistic Services for the services matching one fixed service
 * GUID. It runs the first of them over the text and reads a language tag from the first returned
 * range, freeing the bag, the service list and the unmanaged GUID in nested finally blocks.
 * CanUseEnglishVerifier applies cheap script and word checks first, then trusts the caller's
 * language list. It calls Detect only when that list names other languages and the text holds two
 * or more English words.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ValriNor.Platform;

// Language detection through the Windows Extended Linguistic Services, plus a check that decides
// whether text may go to the English verifier. English is accepted only with substantially Latin
// text and no majority of common non-English words.
public static class LanguageDetection
{
    [DllImport("elscore.dll")]
    static extern int MappingGetServices(ref Options options, out nint services, out uint count);

    [DllImport("elscore.dll", CharSet = CharSet.Unicode)]
    static extern int MappingRecognizeText(nint service, string text, uint length, uint index, nint options, ref Bag bag);
    [DllImport("elscore.dll")] static extern int MappingFreeServices(nint services);
    [DllImport("elscore.dll")] static extern int MappingFreePropertyBag(ref Bag bag);

    /// <summary>
    /// Returns null for empty text, a missing DLL or entry point, any nonzero result code, zero
    /// services, or a bag without ranges; otherwise returns the tag string of the first range.
    /// </summary>
    public static string? Detect(string text)
    {
        text = text.Normalize(System.Text.NormalizationForm.FormC);
        if (text.Length == 0) return null;

        var guid = Marshal.AllocHGlobal(16);
        nint services = 0;
        try
        {
            // The options hold only a pointer, so the GUID is copied into the unmanaged block that
            // the outer finally frees.
            Marshal.StructureToPtr(new Guid("CF7E00B1-909B-4D95-A8F4-611F7C377702"), guid, false);
            var options = new Options { Size = (nuint)Marshal.SizeOf<Options>(), Guid = guid, Flags = 2 };
            if (MappingGetServices(ref options, out services, out var count) != 0 || count == 0) return null;

            var bag = new Bag { Size = (nuint)Marshal.SizeOf<Bag>() };
            // Passing the services pointer as the handle runs only the first service.
            if (MappingRecognizeText(services, text, (uint)text.Length, 0, 0, ref bag) != 0) return null;
            try
            {
                if (bag.Count == 0 || bag.Ranges == 0) return null;
                // The copied ranges array is owned by the bag; its language string is NUL-terminated.
                var range = Marshal.PtrToStructure<Range>(bag.Ranges);
                return range.Data != 0 && range.DataSize >= sizeof(char) ? Marshal.PtrToStringUni(range.Data) : null;
            }
            finally { MappingFreePropertyBag(ref bag); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        finally
        {
            if (services != 0) MappingFreeServices(services);
            Marshal.FreeHGlobal(guid);
        }
    }

    static readonly HashSet<string> ForeignWords = new(
        ("le la les des du au aux est et une que qui pour avec pas je tu nous vous ils elle sur dans ce cette " +
        "mais ou sont merci bonjour salut oui non très euh peux fait quand c'est j'ai il se leur avez suis être " +
        "el los las es y por para con del pero como está gracias hola muy sí não você obrigado che sono grazie ciao " +
        "questo der und ist nicht ich wir ein eine mit für auf auch danke bitte hallo ja nein sehr das den dem zu wie")
        .Split(' '));
    static readonly HashSet<string> EnglishWords = new(
        ("the and is are to of you it that this we i can for with on not be have do what my your will should please just " +
        "so but if in at was me a an it's i'm don't they he she there from about would could let's our them as")
        .Split(' '));

    public static bool CanUseEnglishVerifier(string text, IEnumerable<string> languages)
    {
        // CJK scripts never go to the English verifier.
        if (Regex.IsMatch(text, @"[\p{IsCJKUnifiedIdeographs}\p{IsHiragana}\p{IsKatakana}\p{IsHangulSyllables}]"))
            return false;
        // Runes count a surrogate pair as one letter. Example: 20 letters with 2 non-ASCII gives
        // 0.9 and passes; 20 letters with 3 non-ASCII gives 0.85 and fails.
        var letters = text.EnumerateRunes().Where(Rune.IsLetter).ToArray();
        if (letters.Length == 0 || letters.Count(x => x.IsAscii) / (double)letters.Length < 0.9) return false;
        // Lowercasing matches the lowercase word sets, and the typographic apostrophe becomes ' so
        // that "it’s" matches it's.
        var words = Regex.Matches(text.ToLowerInvariant().Replace('’', '\''), @"[\p{L}']+")
            .Select(x => x.Value).ToArray();
        var foreignWords = words.Count(ForeignWords.Contains);
        // Needs two or more foreign words that outnumber the English ones: "merci et bonjour the"
        // has 3 foreign words to 1 English word and is rejected, while a single foreign word never
        // rejects.
        if (foreignWords >= 2 && foreignWords > words.Count(EnglishWords.Contains))
            return false;

        // All is true on an empty list, so passing no languages at all also accepts here.
        if (languages.All(x => x == "en" || x.StartsWith("zh"))) return true;
        if (words.Count(EnglishWords.Contains) < 2) return false;
        var detected = Detect(text);
        return detected == "en" || detected?.StartsWith("en-", StringComparison.OrdinalIgnoreCase) == true;
    }

    struct Bag { public nuint Size; public nint Ranges; public uint Count; public nint ServiceData; public uint ServiceSize; public nint CallerData; public uint CallerSize; public nint Context; }
    struct Options { public nuint Size; public nint Category, InputLanguage, OutputLanguage, InputScript, OutputScript, InputType, OutputType, Guid; public uint Flags; }
    struct Range { public uint Start, End; public nint Description; public uint DescriptionLength; public nint Data; public uint DataSize; public nint ContentType; public nint ActionIds; public uint ActionCount; public nint ActionNames; }
}
