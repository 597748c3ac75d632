namespace ValriNor.Views;

/// <summary>The languages sheet's rules for the list of languages spoken.</summary>
static class LanguagePreferences
{
    /// <summary>The line over the list: a count, or what to do when none is chosen.</summary>
    public static string CountSummary(int count) => count switch
    {
        0 => "Choose at least one language.",
        1 => "1 language selected",
        _ => $"{count} languages selected",
    };

    /// <summary>Codes that offer the Chinese writing choice: any "zh…" and Cantonese.</summary>
    public static bool IsChinese(string code) =>
        code.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || code == "yue";

    /// <summary>A new list with the code added at the end.</summary>
    public static List<string> WithLanguage(List<string> codes, string code) => [.. codes, code];
}
