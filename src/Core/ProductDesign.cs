/*
 * Holds the product's fixed design data as four ordinal-keyed lookup tables (copy text, string
 * defaults, flag defaults, number defaults) plus two language lists. Callers read a value through
 * Copy, Default, Flag or NumberDefault, each of which indexes its table directly, so an unknown
 * key throws KeyNotFoundException instead of falling back. The tables are built once, at type
 * initialization, and no member here adds to them.
 */
namespace ValriNor.Core;

/// <summary>
/// The product's design data: its name, user-facing copy, setting defaults and language lists.
/// The Views add the visual members (fonts, metrics, colours) in Views/ProductDesign.Ui.cs.
/// </summary>
public static partial class ProductDesign
{
    /// <summary>
    /// Several copy strings join Name into their wording (the reset title, confirmation and help),
    /// so renaming the product changes that text too.
    /// </summary>
    public const string Name = "ValriNor";

    /// <summary>
    /// Keys compare ordinally, so case matters: "EmptyResultNotice" finds nothing and makes Copy
    /// throw. Each value is shown text; a new key needs an entry here before any caller asks for
    /// it.
    /// </summary>
    static readonly Dictionary<string, string> CopyText = new(StringComparer.Ordinal)
    {
        ["emptyResultNotice"] = "Nothing was heard. Nothing was typed.",
        ["shortcutOneKey"] = "Press one key, with or without modifiers.",
        ["shortcutReserved"] = "Windows keeps that shortcut for itself. Choose another one.",
        ["resetConfirmation"] = "This deletes your settings, history, statistics, saved recordings and keys on this computer, then quits " + Name + ". Setup runs at the next start.",
        ["resetConfirmationTitle"] = "Reset " + Name + "?",
        ["resetFailureBody"] = "Some local data could not be deleted.",
        ["resetFailureTitle"] = "Reset failed",
        ["resetAction"] = "Reset…",
        ["resetTitle"] = "Reset " + Name,
        ["resetHelp"] = "Deletes everything " + Name + " keeps on this computer and starts again from setup.",
        ["shortcutChange"] = "Change shortcut",
        ["shortcutHelp"] = "Hold to speak, or press once to start and again to finish.",
        ["shortcutCaptureHelp"] = "Press the keys you want to use, then choose Save. Esc cancels.",
        ["shortcutCapturePrompt"] = "Press a shortcut",
        ["shortcutUnavailable"] = "That shortcut is already in use. Choose another one.",
        ["silenceHelp"] = "Recording stops by itself after a long silence.",
        ["soundHelp"] = "Plays a short sound when recording starts and stops.",
        ["translationFavoritesHelp"] = "Languages you translate into often. While recording, press a number to switch.",
        ["fullRewriteHelp"] = "Rewrites your words into clear, finished text.",
        ["lightRewriteHelp"] = "Fixes punctuation, fillers and small slips, and keeps your wording.",
        ["verbatimHelp"] = "Types exactly what you said.",
        ["localRewriteHelp"] = "Cleans up text on this computer, without sending it anywhere.",
        ["basicCleanupRationale"] = "Local cleanup removes fillers and fixes spacing. Rewriting needs an online model.",
        ["promptClear"] = "Your prompt is ready to save.",
        ["verbatimExample"] = "um so I think we should uh meet on Tuesday no wait Wednesday",
        ["fullRewriteExample"] = "I think we should meet on Wednesday.",
        ["lightRewriteExample"] = "So I think we should meet on Wednesday.",
        ["exampleVerbatimHelp"] = "Every word is kept, fillers included.",
        ["examplePreservation"] = "Your meaning, names and numbers are kept.",
    };

    /// <summary>
    /// "translationLanguage" defaults to "en", which is the first code in TranslationLanguages.
    /// </summary>
    static readonly Dictionary<string, string> Defaults = new(StringComparer.Ordinal)
    {
        ["openAIBaseURL"] = "https://api.openai.com/",
        ["anthropicBaseURL"] = "https://api.anthropic.com/",
        ["translationLanguage"] = "en",
    };

    /// <summary>
    /// Each key's default is returned as stored; a flag that isn't listed has no default, and Flag
    /// throws for it rather than reading it as false.
    /// </summary>
    static readonly Dictionary<string, bool> Flags = new(StringComparer.Ordinal)
    {
        ["doubleTapTranslates"] = true,
        ["keepConnectionWarm"] = true,
        ["keepMicWarm"] = false,
        ["playSounds"] = true,
        ["saveHistory"] = true,
        ["restoreClipboard"] = true,
        ["smartSpacing"] = true,
        ["pasteLastShortcut"] = true,
        ["useJev"] = false,
        ["cjkSpacing"] = false,
        ["spokenCommands"] = true,
        ["allowFormatting"] = true,
        ["skipLLMWhenClean"] = true,
        ["skipLLMForShort"] = true,
        ["compactPrompt"] = false,
        ["skipVerifierWhenVerbatim"] = true,
        ["openAIPriorityTier"] = false,
        ["showPreview"] = true,
        ["showIdleHandle"] = true,
    };

    /// <summary>
    /// Values are stored as double, so NumberDefault("translationFavoriteLimit") returns 4.0 and
    /// the caller converts it when it needs a count.
    /// </summary>
    static readonly Dictionary<string, double> Numbers = new(StringComparer.Ordinal)
    {
        ["translationFavoriteLimit"] = 4,
        ["silenceSeconds"] = 60,
    };

    /// <summary>
    /// Plain dictionary lookups: no default value and no null on a miss.
    /// </summary>
    public static string Copy(string key) => CopyText[key];

    public static string Default(string key) => Defaults[key];

    public static bool Flag(string key) => Flags[key];

    public static double NumberDefault(string key) => Numbers[key];

    /// <summary>
    /// Code and English name pairs, kept in the order listed. Chinese appears once here as "zh",
    /// whereas TranslationLanguages splits it into two entries.
    /// </summary>
    public static readonly (string Code, string Name)[] RecognitionLanguages =
    [
        ("en", "English"), ("zh", "Chinese"), ("es", "Spanish"), ("fr", "French"), ("de", "German"),
        ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"), ("ja", "Japanese"), ("ko", "Korean"),
        ("ru", "Russian"), ("pl", "Polish"), ("tr", "Turkish"), ("sv", "Swedish"), ("hi", "Hindi"),
    ];

    /// <summary>
    /// Chinese has two entries, "zh-Hans" and "zh-Hant", and only these two pass a fourth argument:
    /// a sentence naming which characters to write.
    /// </summary>
    public static readonly TranslationLanguage[] TranslationLanguages =
    [
        new("en", "English", "English"),
        new("zh-Hans", "Chinese (Simplified)", "简体中文", "Write Simplified Chinese characters."),
        new("zh-Hant", "Chinese (Traditional)", "繁體中文", "Write Traditional Chinese characters."),
        new("es", "Spanish", "Español"),
        new("fr", "French", "Français"),
        new("de", "German", "Deutsch"),
        new("it", "Italian", "Italiano"),
        new("pt", "Portuguese", "Português"),
        new("ja", "Japanese", "日本語"),
        new("ko", "Korean", "한국어"),
    ];
}
