/*
 * Describes a translation target and resolves user input to one. Find matches a code or English
 * name ignoring case, or the native name exactly, and falls back to the first entry of All when
 * nothing matches.
 */
namespace ValriNor.Core;

/// A production dictation target. Codes are canonical BCP-47.
public sealed record TranslationLanguage(
    string Code,
    string Name,
    string Native,
    string Guidance = "",
    string RetryGuidance = ""
)
{
    public static readonly TranslationLanguage[] All = ProductDesign.TranslationLanguages;

    public static TranslationLanguage Find(string value) =>
        All.FirstOrDefault(x =>
            x.Code.Equals(value, StringComparison.OrdinalIgnoreCase)
            || x.Name.Equals(value, StringComparison.OrdinalIgnoreCase)
            || x.Native == value
        ) ?? All[0];
}
