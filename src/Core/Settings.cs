/*
 * Holds the user's configuration as a mutable object serialised with System.Text.Json, with many
 * defaults read from ProductDesign. Read-only properties derive the audio sample rate, recognition
 * keyword lists, the shortcut label and help text from stored fields. Snapshot makes an
 * independent copy through a JSON round trip. The shortcut helpers compare or copy just the five
 * key fields. Validate rejects null, malformed or out-of-range values with InvalidDataException
 * and then normalises the translation favourites in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValriNor.Providers;

namespace ValriNor.Core;

public sealed class Settings
{
    /// <summary>
    /// True on a plain instance, while NewProfile sets it from its argument, which defaults to
    /// false. It also decides SampleRate.
    /// </summary>
    public bool UsePersonalKeys { get; set; } = true;
    public int SchemaVersion { get; set; } = 1;
    public RecognitionEngine Engine { get; set; }
    public RewriteMode Mode { get; set; }
    public string OpenAIBaseUrl { get; set; } = ProductDesign.Default("openAIBaseURL");
    public string AnthropicBaseUrl { get; set; } = ProductDesign.Default("anthropicBaseURL");
    public string RewriteModel { get; set; } = "auto";
    public string OpenAIRewriteModel { get; set; } = "gpt-6-luna";
    public string AnthropicRewriteModel { get; set; } = "claude-sonnet-5";
    public string PostModel { get; set; } = "gpt-transcribe";
    public string LiveModel { get; set; } = "gpt-live-transcribe";
    public string LiveDelay { get; set; } = "low";
    /// <summary>
    /// Validate requires at least one entry, each matching a two- or three-letter lowercase code
    /// with an optional suffix.
    /// </summary>
    public string[] Languages { get; set; } = ["en"];
    public string ChineseVariant { get; set; } = "Simplified";
    public string TranslationLanguage { get; set; } = ProductDesign.Default("translationLanguage");
    /// <summary>
    /// Static, so it is not serialised; the cast drops any fractional part of the configured
    /// number.
    /// </summary>
    public static int TranslationFavoriteLimit => (int)ProductDesign.NumberDefault("translationFavoriteLimit");

    /// <summary>
    /// Keeps codes found in TranslationLanguage.All, drops later duplicates, keeps first-seen order
    /// and caps the count. With ["fr", "xx", "fr", "de"] and a limit of 1, only "fr" remains,
    /// provided "fr" is a listed code.
    /// </summary>
    public static List<string> NormalizedTranslationFavorites(IEnumerable<string> codes) =>
        codes.Where(code => ValriNor.Core.TranslationLanguage.All.Any(x => x.Code == code))
            .Distinct(StringComparer.Ordinal)
            .Take(TranslationFavoriteLimit)
            .ToList();
    public List<string> TranslationFavorites { get; set; } = [];
    public string MicrophoneId { get; set; } = "";
    public string Theme { get; set; } = "System";
    public bool ShortcutAlt { get; set; }
    /// <summary>
    /// Stores a Windows Forms Keys value as an int. The plain default is Ctrl + Shift + Space,
    /// unlike NewProfile's Ctrl + Windows.
    /// </summary>
    public int ShortcutKey { get; set; } = (int)System.Windows.Forms.Keys.Space;
    public bool ShortcutControl { get; set; } = true;
    public bool ShortcutShift { get; set; } = true;
    public bool ShortcutWindows { get; set; }
    public bool HoldToTalkOnly { get; set; }
    /// <summary>
    /// Unlike a plain instance, this uses the left Windows key with Ctrl, hold-to-talk only and no
    /// double-tap translation, and marks setup flow version 1. This is the only combination
    /// Validate accepts when a Windows key is the main key.
    /// </summary>
    public static Settings NewProfile(bool personal = false) => new() {
        SetupFlowVersion = 1,
        UsePersonalKeys = personal,
        ShortcutKey = (int)System.Windows.Forms.Keys.LWin, ShortcutControl = true, ShortcutShift = false, ShortcutWindows = true,
        HoldToTalkOnly = true, DoubleTapTranslates = false
    };
    /// <summary>
    /// For a NewProfile instance this reads "Hold Ctrl + Windows while you speak. Release to
    /// finish.".
    /// </summary>
    public string RecordingHelp => HoldToTalkOnly
        ? $"Hold {ShortcutLabel} while you speak. Release to finish."
        : $"Hold {ShortcutLabel} to speak, or tap to start and tap again to finish.";
    /// <summary>
    /// Initialisers run on construction, so values present in saved JSON replace these
    /// ProductDesign defaults, and absent ones keep them.
    /// </summary>
    public bool DoubleTapTranslates { get; set; } = ProductDesign.Flag("doubleTapTranslates");
    public bool AutomaticallyCheckForUpdates { get; set; } = true;
    public bool AutomaticallyDownloadUpdates { get; set; } = true;
    public bool KeepConnectionWarm { get; set; } = ProductDesign.Flag("keepConnectionWarm");
    public bool KeepMicWarm { get; set; } = ProductDesign.Flag("keepMicWarm");
    public bool SpeculativeFinish { get; set; } = true;
    public bool SoftCommits { get; set; }
    /// <summary>Carries the streaming engine's WebSocket upgrade; not saved.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public System.Net.Http.HttpMessageHandler? AssemblyTransport { get; set; }
    public bool SoundCues { get; set; } = ProductDesign.Flag("playSounds");
    public bool OnboardingComplete { get; set; }
    public int SetupFlowVersion { get; set; }
    public bool SaveHistory { get; set; } = ProductDesign.Flag("saveHistory");
    public bool KeepUsageStatistics { get; set; } = true;
    public bool RestoreClipboard { get; set; } = ProductDesign.Flag("restoreClipboard");
    public bool SmartSpacing { get; set; } = ProductDesign.Flag("smartSpacing");
    public bool PasteLastEnabled { get; set; } = ProductDesign.Flag("pasteLastShortcut");
    public bool UseJev { get; set; } = ProductDesign.Flag("useJev");
    public bool CjkSpacing { get; set; } = ProductDesign.Flag("cjkSpacing");
    public bool SpokenCommands { get; set; } = ProductDesign.Flag("spokenCommands");
    public bool AllowFormatting { get; set; } = ProductDesign.Flag("allowFormatting");
    /// <summary>
    /// The default sits inside the 0.22 to 0.50 range that Validate enforces.
    /// </summary>
    public double GuardThreshold { get; set; } = 0.35;
    public bool SkipCleanShortText { get; set; } = ProductDesign.Flag("skipLLMWhenClean");
    public bool SkipVeryShortText { get; set; } = ProductDesign.Flag("skipLLMForShort");
    public bool CompactPrompt { get; set; } = ProductDesign.Flag("compactPrompt");
    public bool SkipVerifierWhenVerbatim { get; set; } = ProductDesign.Flag("skipVerifierWhenVerbatim");
    public bool OpenAIPriorityTier { get; set; } = ProductDesign.Flag("openAIPriorityTier");
    public bool HedgeSlowRequests { get; set; } = true;
    public bool ShowPreview { get; set; } = ProductDesign.Flag("showPreview");
    public bool ShowIdleHandle { get; set; } = ProductDesign.Flag("showIdleHandle");
    public string RewriteInstructions { get; set; } = "";
    public string CustomInstructions { get; set; } = "";
    /// <summary>
    /// Feeds KeywordHints and the prompt's dictionary tag; Validate limits each term.
    /// </summary>
    public List<string> Dictionary { get; set; } = [];
    public List<Replacement> Replacements { get; set; } = [];
    /// <summary>
    /// 16000 only with personal keys and the AssemblyAI engine; every other case gives 24000.
    /// </summary>
    public int SampleRate => UsePersonalKeys && Engine == RecognitionEngine.AssemblyAI ? 16000 : 24000;
    /// <summary>
    /// Dictionary terms come before replacement targets, multi-line entries are excluded, and a
    /// case-insensitive duplicate keeps its first spelling: Dictionary ["Koribi"] plus a target
    /// "koribi" yields ["Koribi"].
    /// </summary>
    public string[] KeywordHints => Dictionary.Concat(Replacements.Select(x => x.To))
        .Where(x => !x.Contains('\n')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Trims each hint and keeps those of 1 to 40 text elements, counted as grapheme clusters
    /// rather than chars, without angle brackets, line breaks, "@" or "://". It then removes
    /// case-insensitive duplicates and takes at most 100.
    /// </summary>
    public static string[] RecognitionKeywords(IEnumerable<string> hints) =>
        hints.Select(x => x.Trim())
            .Where(x => x.Length > 0 && StringInfo.ParseCombiningCharacters(x).Length <= 40 &&
                        x.IndexOfAny(['<', '>', '\r', '\n', '@']) < 0 && !x.Contains("://", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
    /// <summary>
    /// Lists the parts in the order Ctrl, Shift, Alt, Windows, key, joined by " + "; the default
    /// gives "Ctrl + Shift + Space".
    /// </summary>
    public string ShortcutLabel => string.Join(" + ", new[] {
        ShortcutControl ? "Ctrl" : null,
        ShortcutShift ? "Shift" : null,
        ShortcutAlt ? "Alt" : null,
        ShortcutWindows && ShortcutKey is not ((int)System.Windows.Forms.Keys.LWin or (int)System.Windows.Forms.Keys.RWin) ? "Windows" : null,
        ShortcutKey is (int)System.Windows.Forms.Keys.LWin or (int)System.Windows.Forms.Keys.RWin ? "Windows" :
            ShortcutKey == (int)System.Windows.Forms.Keys.Space ? "Space" :
            System.Windows.Input.KeyInterop.KeyFromVirtualKey(ShortcutKey).ToString()
    }.Where(x => x != null));

    /// <summary>
    /// Every settable serialised property is copied, and lists become new instances. The JsonIgnore
    /// transport is not carried over, and read-only derived properties are recomputed on the copy.
    /// </summary>
    public Settings Snapshot()
    {
        string json = JsonSerializer.Serialize(this);
        return JsonSerializer.Deserialize<Settings>(json)!;
    }
    /// <summary>
    /// Compares only the key and four modifier flags; HoldToTalkOnly and other options are ignored.
    /// </summary>
    public bool SameShortcutAs(Settings other) =>
        ShortcutKey == other.ShortcutKey && ShortcutControl == other.ShortcutControl &&
        ShortcutShift == other.ShortcutShift && ShortcutAlt == other.ShortcutAlt &&
        ShortcutWindows == other.ShortcutWindows;
    /// <summary>
    /// Copies the same five fields that SameShortcutAs compares.
    /// </summary>
    public void SetShortcut(Settings choice)
    {
        ShortcutKey = choice.ShortcutKey; ShortcutControl = choice.ShortcutControl;
        ShortcutShift = choice.ShortcutShift; ShortcutAlt = choice.ShortcutAlt;
        ShortcutWindows = choice.ShortcutWindows;
    }

    /// <summary>True when the speaking keys differ from a new profile's (Ctrl + Windows).</summary>
    public bool ShortcutKeyCustom => !SameShortcutAs(NewProfile());

    /// <summary>Puts the speaking keys back to a new profile's; nothing else changes.</summary>
    public void ResetShortcutKey() => SetShortcut(NewProfile());

    /// <summary>The languages spoken, in the order chosen, each once.</summary>
    public void SetLanguages(IEnumerable<string> codes) => Languages = codes.Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Checks run in order, and the first failure throws InvalidDataException. Favourites are
    /// normalised only after every check has passed.
    /// </summary>
    public void Validate()
    {
        // JSON can store numbers outside the enums and nulls in non-nullable references, so both
        // are rejected here.
        if (!Enum.IsDefined(Engine) || !Enum.IsDefined(Mode) ||
            OpenAIBaseUrl == null || AnthropicBaseUrl == null || RewriteModel == null ||
            OpenAIRewriteModel == null || AnthropicRewriteModel == null || PostModel == null ||
            LiveModel == null || LiveDelay == null || ChineseVariant == null ||
            TranslationLanguage == null || TranslationFavorites == null || TranslationFavorites.Any(x => x == null) ||
            MicrophoneId == null || Theme == null ||
            Languages == null || Languages.Any(x => x == null) || Dictionary == null || Replacements == null ||
            Dictionary.Any(x => x == null) || Replacements.Any(x => x == null || x.From == null || x.To == null) ||
            CustomInstructions == null || RewriteInstructions == null)
            throw new InvalidDataException("The saved settings are incomplete or damaged.");
        // The built endpoints are discarded; each call runs only for its own checks on a base URL.
        _ = Endpoints.Build(OpenAIBaseUrl, "v1/models", false);
        _ = Endpoints.Build(AnthropicBaseUrl, "v1/models", false);
        // "en" and "zh-Hans" pass; "EN", "english" and an empty list fail.
        if (Languages.Length == 0 || Languages.Any(x => !System.Text.RegularExpressions.Regex.IsMatch(x, "^[a-z]{2,3}(-[a-zA-Z]{2,4})?$")))
            throw new InvalidDataException("Choose valid recognition languages.");
        // A Windows key as the main key is allowed only as Ctrl + Windows, with no Shift or Alt.
        if (ShortcutKey is (int)System.Windows.Forms.Keys.LWin or (int)System.Windows.Forms.Keys.RWin
            && (!ShortcutWindows || !ShortcutControl || ShortcutShift || ShortcutAlt))
            throw new InvalidDataException("Use Ctrl + Windows, or choose another speaking key combination.");
        // Accepts codes 8 to 254, excluding F12.
        if (ShortcutKey is < 8 or > 254 || ShortcutKey == (int)System.Windows.Forms.Keys.F12)
            throw new InvalidDataException("Choose a supported shortcut key (F12 is reserved).");
        // Without any modifier, the key must be F1 or a higher code, which rules out letters,
        // digits and Space on their own.
        if (!ShortcutControl && !ShortcutAlt && !ShortcutShift && !ShortcutWindows && ShortcutKey < (int)System.Windows.Forms.Keys.F1)
            throw new InvalidDataException("Use a modifier with a letter or Space shortcut.");
        if (!new[] { "minimal", "low", "medium", "high", "xhigh" }.Contains(LiveDelay))
            throw new InvalidDataException("Choose a valid live delay.");
        // Terms end up between dictionary tags in RewritePrompts.User, joined with "; ", so line
        // breaks and angle brackets are refused.
        if (Dictionary.Any(x => x.Length > 100 || x.IndexOfAny(['\r', '\n', '<', '>']) >= 0))
            throw new InvalidDataException("Dictionary terms must be short single-line text.");
        // IsFinite is needed because NaN fails both range comparisons and would otherwise pass.
        if (!double.IsFinite(GuardThreshold) || GuardThreshold is < 0.22 or > 0.50)
            throw new InvalidDataException("Choose a supported meaning-guard strictness.");
        // Only From must be non-blank; an empty To is accepted.
        if (Replacements.Any(x => string.IsNullOrWhiteSpace(x.From)))
            throw new InvalidDataException("Replacement phrases cannot be empty.");
        // Rewrites the stored list in place, so Validate changes the object even when its input
        // was valid.
        TranslationFavorites = NormalizedTranslationFavorites(TranslationFavorites);
    }
}
