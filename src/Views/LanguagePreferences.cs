namespace ValriNor.Views;

/// <summary>The language list the settings sheet edits.</summary>
public static class LanguagePreferences
{
    public static string CountSummary(int count) => count switch
    {
        0 => "Choose at least one language.",
        1 => "1 language selected",
        _ => $"{count} languages selected",
    };

    /// A new list holding the languages and then code.
    public static List<string> WithLanguage(IEnumerable<string> languages, string code) => [.. languages, code];
}
