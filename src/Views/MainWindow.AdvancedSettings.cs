/*
 * Builds the Advanced and About & help settings pages of the main window, and opens the sheets for
 * choosing speaking keys, spoken languages and the rewrite prompt. Most controls get a getter and
 * a setter lambda over a settings object, while ShowWhen, SyncHelp and EnableWhen attach
 * conditions that decide visibility, help text or enabled state. Each sheet returns at once unless
 * settings are open. A sheet edits a Snapshot of controller.Settings, commits it with
 * controller.UpdateSettings and sets pageStale. Each sheet declares its close action as null
 * first, because the sheet's callbacks need it before PresentSettingsSheet returns the real one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ValriNor.Core;
using ValriNor.Providers;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The three section arrays are parallel: the entry at one index in each describes the same
    /// section (name, glyph token, key), so adding or reordering a section means changing all three
    /// in the same way.
    /// </summary>
    private static readonly string[] SettingsSectionNames =
        { "Account", "General", "Dictation", "Translation", "Privacy", "Advanced", "About & help" };
    private static readonly string[] SettingsSectionGlyphs =
        { "person.crop.circle", "slider.horizontal.3", "mic", "character.bubble", "lock", "bolt", "info.circle" };
    private static readonly string[] SettingsSectionKeys =
        { "account", "general", "dictation", "translation", "privacy", "advanced", "about" };

    /// <summary>
    /// Builds the page in display order: Rewrite, Speed, Formatting, Typing, Connection. Most rows
    /// depend on the rewrite mode through ShowWhen or SyncHelp, so changing Mode in the picker
    /// changes which speed options appear and which help text they show.
    /// </summary>
    private void BuildAdvancedSection()
    {
        var page = SettingsPage(
            "Advanced",
            "Choose one rewrite mode. The speed options below apply to that mode.");

        var rewrite = SettingsGroup(page, "Rewrite", "pencil.line");
        // The help text starts from the mode in force when the page is built, and the SyncHelp
        // call below keeps it in step when the mode changes later.
        var mode = SettingsRowOf("Rewrite", ModeHelp(controller.Settings.Mode), ModePicker("settings-advanced-rewrite"), true);
        SyncHelp(mode, current => ModeHelp(current.Mode));
        rewrite.Children.Add(mode);

        var speed = SettingsGroup(page, "Speed", "bolt");
        // The whole Speed group is hidden for any mode other than Light or Full, so the rows gated
        // inside it can appear only when this condition also holds.
        ShowWhen(speed, current => current.Mode is RewriteMode.Light or RewriteMode.Full);
        var cleanFastPath = SettingSwitch("Type clean transcripts at once",
            current => current.SkipCleanShortText,
            (current, on) => current.SkipCleanShortText = on);
        AutomationProperties.SetAutomationId(cleanFastPath, "settings-skip-clean");
        var cleanRow = SettingsRowOf("Type clean transcripts at once",
            "Full rewrite skips the model only for clean dictations.",
            cleanFastPath,
            false);
        // Replaces the fixed help above with text chosen by mode: Light gets the Light wording,
        // and any other mode gets the Full wording. The group is only shown for Light or Full, so
        // in practice the second text appears only in Full.
        SyncHelp(cleanRow, current => current.Mode == RewriteMode.Light
            ? "Light rewrite: a transcript with nothing to remove (no fillers, repeats, spoken commands, spelled addresses or long unpunctuated passages) is typed as transcribed, without the model."
            : "Full rewrite skips the model only for clean dictations of 15 words or fewer (about 22 Chinese characters), with no list, correction or letter to lay out; with a TypeSafe Jev key, a longer English dictation that Jev finds already clean is also typed without the rewrite. When off, Full rewrite always uses the model.");
        speed.Children.Add(cleanRow);
        var compactPrompt = SettingSwitch("Use a shorter prompt",
            current => current.CompactPrompt,
            (current, on) => current.CompactPrompt = on);
        AutomationProperties.SetAutomationId(compactPrompt, "settings-compact-prompt");
        var compactRow = SettingsRowOf("Use a shorter prompt",
            "Keeps the same Light rewrite rules, using a shorter prompt.",
            compactPrompt,
            false);
        // Only the Light text mentions that Full can fall back to Light cleanup; in Full mode the
        // short form is shown.
        SyncHelp(compactRow, current => current.Mode == RewriteMode.Light
            ? "Keeps the same Light rewrite rules, using a shorter prompt. Full rewrite can fall back to Light cleanup, which uses this prompt too."
            : "Keeps the same Light rewrite rules, using a shorter prompt.");
        speed.Children.Add(compactRow);
        var skipVerifier = SettingSwitch("Skip the second check when nothing was rephrased",
            current => current.SkipVerifierWhenVerbatim,
            (current, on) => current.SkipVerifierWhenVerbatim = on);
        AutomationProperties.SetAutomationId(skipVerifier, "settings-skip-second-check");
        // The row title adds a "Full rewrite:" prefix that the switch's own label lacks. The
        // automation id set above is on the switch, not on the row.
        var skipVerifierRow = SettingsRowOf("Full rewrite: skip the second check when nothing was rephrased",
            "Skipped only for punctuation, fillers, stutters, contractions, word endings and a few small words like \"the\" or \"to\". Any other added, removed, replaced or reordered word still gets the meaning check.",
            skipVerifier,
            false);
        // Shown only in Full mode; this is narrower than the group condition, so in Light mode the
        // group stays visible without this row.
        ShowWhen(skipVerifierRow, current => current.Mode == RewriteMode.Full);
        speed.Children.Add(skipVerifierRow);
        var veryShort = SettingsRowOf("Clean very short Light dictations locally",
            "Dictations of three words or fewer are tidied on this computer without a request.",
            SettingSwitch("Clean very short Light dictations locally",
                current => current.SkipVeryShortText,
                (current, on) => current.SkipVeryShortText = on),
            false);
        // The mirror case of the row above: this row appears only in Light mode.
        ShowWhen(veryShort, current => current.Mode == RewriteMode.Light);
        speed.Children.Add(veryShort);
        var hedge = SettingsRowOf("Speed up slow Full cleanup",
            "Sends one duplicate request when a short Full cleanup or check is slow. Extra requests can use additional provider quota.",
            SettingSwitch("Speed up slow Full cleanup",
                current => current.HedgeSlowRequests,
                (current, on) => current.HedgeSlowRequests = on),
            false);
        ShowWhen(hedge, current => current.Mode == RewriteMode.Full);
        speed.Children.Add(hedge);

        // Uses the "textformat" glyph when Glyphs has it and falls back to "text.bubble"
        // otherwise.
        var formatting = SettingsGroup(page, "Formatting", Glyphs.Has("textformat") ? "textformat" : "text.bubble");
        formatting.Children.Add(SettingsRowOf("Smart spacing",
            "Join dictated text naturally at the cursor.",
            SettingSwitch("Smart spacing", current => current.SmartSpacing, (current, on) => current.SmartSpacing = on),
            false));
        formatting.Children.Add(SettingsRowOf("Space between Chinese and English", null,
            SettingSwitch("Space between Chinese and English", current => current.CjkSpacing, (current, on) => current.CjkSpacing = on),
            false));
        formatting.Children.Add(SettingsRowOf("Spoken punctuation and line breaks", "Say “comma” or “new line” to type them.",
            SettingSwitch("Spoken punctuation and line breaks", current => current.SpokenCommands, (current, on) => current.SpokenCommands = on),
            false));
        formatting.Children.Add(SettingsRowOf("Bullets for stated lists", null,
            SettingSwitch("Bullets for stated lists", current => current.AllowFormatting, (current, on) => current.AllowFormatting = on),
            false));

        // The three labels map to GuardThreshold values: Strict 0.22, Loose 0.50, and any other
        // value, "Normal" included, gives 0.35. The getter turns the stored number back into a
        // label through SensitivityLabel, so these numbers and that method should agree, or the
        // select may show a label other than the one chosen.
        var safety = SettingSelect("Keep my wording",
            new (string Value, string Label)[]
            {
                ("Strict", "Strict"),
                ("Normal", "Normal"),
                ("Loose", "Loose")
            },
            current => SensitivityLabel(current.GuardThreshold),
            (current, value) => current.GuardThreshold = value switch
            {
                "Strict" => 0.22,
                "Loose" => 0.50,
                _ => 0.35
            },
            true);
        // The wording select sits in the Formatting group, after the four formatting switches.
        formatting.Children.Add(SettingsRowOf("Keep my wording", "How closely a rewrite must keep your words.", safety, false));

        var typing = SettingsGroup(page, "Typing", "keyboard");
        typing.Children.Add(SettingsRowOf("Show words while speaking", "See a live preview on the recording bar.",
            SettingSwitch("Show words while speaking", current => current.ShowPreview, (current, on) => current.ShowPreview = on),
            false));
        typing.Children.Add(SettingsRowOf("Restore clipboard", "Put back what you copied before ValriNor typed for you.",
            SettingSwitch("Restore clipboard", current => current.RestoreClipboard, (current, on) => current.RestoreClipboard = on),
            false));

        var connection = SettingsGroup(page, "Connection", "network");
        var priorityTier = SettingSwitch("OpenAI priority processing",
            current => current.OpenAIPriorityTier,
            (current, on) => current.OpenAIPriorityTier = on);
        AutomationProperties.SetAutomationId(priorityTier, "settings-priority-processing");
        var priorityRow = SettingsRowOf("OpenAI priority processing",
            "Requests a faster paid tier from your OpenAI account when available.",
            priorityTier,
            false);
        // Priority processing is shown only when personal keys are in use.
        ShowWhen(priorityRow, current => current.UsePersonalKeys);
        connection.Children.Add(priorityRow);
        connection.Children.Add(SettingsRowOf("Keep a transcription connection ready", "Opens the connection before you speak, so text starts sooner.",
            SettingSwitch("Keep a transcription connection ready", current => current.KeepConnectionWarm, (current, on) => current.KeepConnectionWarm = on),
            false));
    }

    /// <summary>
    /// Builds the Updates and Help groups. The update buttons, the status text and the VS Code
    /// typing help are stored in window fields, which keeps them reachable after this method
    /// returns. A new UpdateSettings object carries the button handlers and a reference back to
    /// this window.
    /// </summary>
    private void BuildAboutSection()
    {
        var page = SettingsPage("About & help");

        var updates = SettingsGroup(page, "Updates", "arrow.clockwise");
        // The handlers on the update buttons all come from this one object. It also receives the
        // typing steps panel and its link further down.
        var updateActions = new UpdateSettings { window = this };
        var buttons = SettingsUi.Flow();
        var restart = PortalControls.Pill("Restart to update", PillKind.Green, ControlSize.Small, "arrow.clockwise",
            false, updateActions.Restart);
        AutomationProperties.SetAutomationId(restart, "settings-restart-to-update");
        var download = PortalControls.Pill("Download update", PillKind.Soft, ControlSize.Small,
            click: updateActions.Download);
        var cancelDownload = PortalControls.Pill("Cancel download", PillKind.Soft, ControlSize.Small,
            click: updateActions.CancelDownload);
        var checkButton = PortalControls.Pill("Check for updates…", PillKind.Soft, ControlSize.Small,
            click: updateActions.Check);
        AutomationProperties.SetAutomationId(checkButton, "settings-check-for-updates");
        var downloadPage = PortalControls.Pill("Open download page", PillKind.Soft, ControlSize.Small,
            click: updateActions.OpenDownloadPage);
        // The array order sets the order of the buttons in the flow.
        foreach (var button in new[] { restart, download, cancelDownload, checkButton, downloadPage })
            SettingsUi.AddToFlow(buttons, button);
        // Restart, download and cancel start hidden, so at first only the check button can show,
        // plus the download page button when the updater is absent or not configured.
        restart.Visibility = download.Visibility = cancelDownload.Visibility = Visibility.Collapsed;
        restartUpdate = restart;
        downloadUpdate = download;
        cancelUpdate = cancelDownload;
        checkUpdate = checkButton;
        // The "?.IsConfigured == true" test is false when updater is null, so a missing updater is
        // treated the same as an unconfigured one, and the manual download page button is shown.
        downloadPage.Visibility = updater?.IsConfigured == true ? Visibility.Collapsed : Visibility.Visible;
        var versionLabel = (ExpertiseAccount.DevelopmentBuild ? "Dev preview · " : "")
            + "Version " + ReleaseInfo.DisplayVersion;
        // The fallback help text is used when updater is null and also when its Status is null.
        var versionRow = SettingsRowOf(versionLabel,
            updater?.Status ?? "Automatic updates are not configured for this build.", buttons, false);
        // Index 1 takes the row's second text element, the help line, while index 0 is the title,
        // as used further down. The help here is never null because of the fallback above.
        updateStatus = SettingsUi.Texts(versionRow)[1];
        // A polite live region lets screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(updateStatus, AutomationLiveSetting.Polite);
        updates.Children.Add(versionRow);
        var automaticCheck = SettingSwitch("Automatically check for updates",
            current => current.AutomaticallyCheckForUpdates,
            (current, on) => current.AutomaticallyCheckForUpdates = on);
        // EnableWhen takes a parameterless condition, so it depends on updater state, not on
        // settings. Both automatic switches stay disabled until the updater is configured.
        EnableWhen(automaticCheck, () => updater?.IsConfigured == true);
        updates.Children.Add(SettingsRowOf("Check for updates automatically", null,
            automaticCheck, false));
        var automaticDownload = SettingSwitch("Download and install updates automatically",
            current => current.AutomaticallyDownloadUpdates,
            (current, on) => current.AutomaticallyDownloadUpdates = on);
        EnableWhen(automaticDownload, () => updater?.IsConfigured == true);
        updates.Children.Add(SettingsRowOf("Download and install automatically",
            "Restarts after 15 seconds of idle time, with dictation finished and this window closed.", automaticDownload, false));

        var help = SettingsGroup(page, "Help", "questionmark.circle");
        var checkSetup = PortalControls.Pill("Check setup", PillKind.Soft, ControlSize.Small, click: () => StartReadinessCheck());
        AutomationProperties.SetAutomationId(checkSetup, "settings-check-setup");
        help.Children.Add(SettingsRowOf("Check setup", "Confirms shortcut, microphone and connection.", checkSetup, false));
        // This row passes null as its control, so it only shows text. SyncHelp replaces the help
        // whenever the settings' RecordingHelp changes.
        var recording = SettingsRowOf("How to speak", controller.Settings.RecordingHelp, null, false);
        SyncHelp(recording, current => current.RecordingHelp);
        help.Children.Add(recording);
        var account = PortalControls.Pill("Check my account", PillKind.Soft, ControlSize.Small, click: CheckPersonalKeys);
        var latest = PortalControls.Pill("Find a saved recording", PillKind.Soft, ControlSize.Small, click: OpenLatestRecordingInFolder);
        var recoveryButtons = SettingsUi.Flow();
        SettingsUi.AddToFlow(recoveryButtons, account);
        SettingsUi.AddToFlow(recoveryButtons, latest);
        help.Children.Add(SettingsRowOf("No words appeared?",
            "Click a text box before speaking. If ValriNor can’t type there, use Copy text on the recording bar.", recoveryButtons, false));
        // Calls ApplyAndRestart with shortcutRestart set to true, which the help text describes as
        // restarting the keyboard listener.
        var restartKeys = PortalControls.Pill("Fix speaking keys", PillKind.Soft, ControlSize.Small,
            click: () => controller.ApplyAndRestart(shortcutRestart: true));
        help.Children.Add(SettingsRowOf("Speaking keys not responding?",
            "Restarts ValriNor’s keyboard listener.", restartKeys, false));
        var typingSteps = PortalControls.Notice(new[]
        {
            "In VS Code or Cursor, open the editor’s Settings. Set Editor: Accessibility Support to On. This lets ValriNor find the text cursor. You can switch it back to Auto later.",
            "This editor setting can change folding, the minimap and suggestions. You can also copy and paste your text manually."
        });
        // The steps start hidden. The negative top margin pulls them up under the row above.
        typingSteps.Visibility = Visibility.Collapsed;
        typingSteps.Margin = new Thickness(0, -4, 0, 8);
        typingHelpSteps = typingSteps;
        // The toggle is declared null first so the click lambda can refer to itself. The lambda
        // runs only on a click, which happens after the assignment on the next line has finished.
        PortalButton toggle = null!;
        toggle = PortalControls.Link("Show steps", () =>
        {
            // Flips visibility and keeps the link title matching the new state: "Hide steps" while
            // the steps are shown, "Show steps" while they are hidden.
            var shown = typingSteps.Visibility == Visibility.Visible;
            typingSteps.Visibility = !shown ? Visibility.Visible : Visibility.Collapsed;
            SettingsUi.Retitle(toggle, !shown ? "Hide steps" : "Show steps");
        });
        typingHelpToggle = toggle;
        updateActions.steps = typingSteps;
        updateActions.toggle = toggle;
        var typingRow = SettingsRowOf("Typing into VS Code or Cursor",
            "Turn on the editor’s accessibility support so ValriNor can find the text cursor.",
            toggle, false);
        // Index 0 is the row title, which receives a fixed automation id so the heading can be
        // found by that id.
        AutomationProperties.SetAutomationId(SettingsUi.Texts(typingRow)[0], "TypingHelpHeading");
        // A zero-spacing stack keeps the row and its steps together. The stack is stored as
        // typingHelpAnchor.
        var typingBlock = PortalControls.VStack(0, typingRow, typingSteps);
        typingHelpAnchor = typingBlock;
        help.Children.Add(typingBlock);
        var support = PortalControls.Pill("Contact support", PillKind.Soft, ControlSize.Small, click: OpenSupport);
        var copyDetails = PortalControls.Pill("Copy app details", PillKind.Soft, ControlSize.Small, click: CopySupportDetails);
        AutomationProperties.SetName(copyDetails, "Copy app details for support");
        var supportButtons = SettingsUi.Flow();
        SettingsUi.AddToFlow(supportButtons, support);
        SettingsUi.AddToFlow(supportButtons, copyDetails);
        help.Children.Add(SettingsRowOf("Still stuck?", "Contact Expertise support. App details include only version numbers.", supportButtons, false));
        // The version text is selectable, so a user can copy the version string directly.
        var version = PortalControls.SelectableText($"ValriNor {ReleaseInfo.DisplayVersion}",
            PortalControls.Style(12, FontWeights.Normal), "ink3");
        version.Margin = new Thickness(0, 18, 0, 0);
        help.Children.Add(version);
    }

    /// <summary>
    /// Returns without opening the sheet while settings are closed or the controller is busy. The
    /// recorder gets the current shortcuts, a choice handler, a cancel action that closes the
    /// sheet, and a busy check.
    /// </summary>
    private void OpenCustomKeysSheet()
    {
        if (!settingsOpen || controller.IsBusy)
        {
            return;
        }

        Action? close = null;
        var recorder = new ShortcutRecorder(controller.Shortcuts, choice =>
        {
            // Each choice is saved at once through a snapshot, and pageStale is set. The choice
            // handler does not close the sheet itself.
            var updated = controller.Settings.Snapshot();
            updated.SetShortcut(choice);
            controller.UpdateSettings(updated);
            pageStale = true;
        }, () => close?.Invoke(), () => controller.IsBusy);
        close = PresentSettingsSheet(
            PortalOverlayHost.SheetContent(ProductDesign.Copy("shortcutChange"),
                null, recorder, Array.Empty<UIElement>(), null),
            recorder.FocusTarget);
    }

    private void OpenLanguagesSheet()
    {
        if (!settingsOpen)
        {
            return;
        }

        // ToList gives the sheet its own working list, so ticking rows changes nothing saved until
        // Done. Cancel simply drops this list and the local variant.
        var selected = controller.Settings.Languages.ToList();
        var variant = controller.Settings.ChineseVariant;
        var searchField = new PortalField("Search languages", "Search languages");
        var summary = SettingsUi.Note("", "ink3");
        var list = new StackPanel();
        var empty = SettingsUi.Note("No languages match your search.", "ink3");
        empty.Margin = new Thickness(8, 14, 8, 14);
        // The empty note is the list's first child, so when no row matches it appears at the top
        // of the scroll area.
        list.Children.Add(empty);
        var rows = new List<((string Code, string Name) Option, FrameworkElement Row)>();
        var done = PortalControls.Pill("Done", PillKind.Green, ControlSize.Small);
        var chinese = new PortalSelect("Chinese writing", new[]
            {
                new SelectOption("Simplified", "Simplified (简体)"),
                new SelectOption("Traditional", "Traditional (繁體)")
            }, variant, true);
        // A null selection keeps the previous variant instead of clearing it.
        chinese.SelectionChanged += value => variant = (string?)value ?? variant;
        var chineseRow = PortalControls.SettingRow("Chinese writing", null, chinese, labelsControl: true);

        // Refresh recomputes everything that depends on the working list and the search text. Done
        // is enabled only with one or more languages, and the Chinese row is enabled only when
        // SpeaksChinese holds for the current selection.
        void Refresh()
        {
            summary.Text = LanguagePreferences.CountSummary(selected.Count);
            done.IsEnabled = selected.Count > 0;
            chineseRow.IsEnabled = SpeaksChinese(selected);
            var query = (searchField.Text ?? "").Trim();
            var visibleRows = 0;
            foreach (var (option, row) in rows)
            {
                // The search text is trimmed first, so a blank or whitespace-only query shows
                // every row. For example, the query "ja" keeps any row whose name or code contains
                // "ja", ignoring case.
                var visible = query.Length == 0
                    || option.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || option.Code.Contains(query, StringComparison.OrdinalIgnoreCase);
                row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) visibleRows++;
            }
            empty.Visibility = visibleRows == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Each loop pass captures its own code, so every check row adds or removes its own
        // language.
        foreach (var option in LanguageCatalog.All)
        {
            var code = option.Code;
            var row = SettingsUi.CheckRow(option.Name, selected.Contains(code), include =>
            {
                // Adding replaces selected with the list returned by WithLanguage, while removing
                // edits the list in place. Refresh reads the variable, so it sees the new list
                // either way. A tick on a language that is already present changes nothing.
                if (include && !selected.Contains(code))
                {
                    selected = LanguagePreferences.WithLanguage(selected, code);
                }
                else if (!include)
                {
                    selected.Remove(code);
                }
                Refresh();
            });
            rows.Add((option, row));
            list.Children.Add(row);
        }
        searchField.TextBox.TextChanged += (_, _) => Refresh();
        var scroll = new ScrollViewer
        {
            Content = list,
            Height = 240,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Runs once before the sheet is shown, so the summary, the Done state and the empty note
        // are right from the start.
        Refresh();

        Action? close = null;
        var cancel = PortalControls.Pill("Cancel", PillKind.Soft, ControlSize.Small, click: () =>
        {
            close?.Invoke();
        });
        // Done can only be clicked with a non-empty selection, because Refresh disables it
        // otherwise. The Chinese variant is saved even when no Chinese language is selected.
        done.Click += (_, _) =>
        {
            var updated = controller.Settings.Snapshot();
            updated.SetLanguages(selected);
            updated.ChineseVariant = variant;
            controller.UpdateSettings(updated);
            close?.Invoke();
            pageStale = true;
        };
        var body = PortalControls.VStack(10, searchField, summary, scroll, chineseRow);
        close = PresentSettingsSheet(
            PortalOverlayHost.SheetContent("Languages you speak", "Choose one or more. Dictation keeps the language you speak.",
                body, new UIElement[] { cancel, done }, null),
            searchField.TextBox);
    }

    /// <summary>
    /// The default full-rewrite prompt is the fallback. IO and access errors leave it empty, and
    /// any other exception propagates out of this method.
    /// </summary>
    private void OpenPromptSheet()
    {
        if (!settingsOpen)
        {
            return;
        }

        string fallback;
        try { fallback = TextPipeline.Prompt("full-rewrite"); }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException) { fallback = ""; }
        var settings = controller.Settings;
        var editor = new PortalField("Rewrite prompt instructions", multiline: true, maxLines: 12);
        // An empty saved RewriteInstructions means the default is in use, so the editor shows the
        // fallback text in that case.
        editor.Text = settings.RewriteInstructions.Length == 0 ? fallback : settings.RewriteInstructions;
        editor.TextBox.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        editor.TextBox.FontSize = 13;
        AutomationProperties.SetAutomationId(editor.TextBox, "rewrite-prompt-editor");
        var protectedDetails = SettingsUi.Note(
            "Your language choices and dictionary stay current. Meaning, numbers and email addresses are still checked.",
            "ink3");
        var extra = new PortalField("Extra writing instructions", "Optional", true, 4);
        extra.Text = settings.CustomInstructions;
        var extraLabel = PortalControls.Text("Extra writing instructions", Portal.SettingTitle, "ink1");
        extraLabel.Margin = new Thickness(0, 6, 0, 0);
        var extraHelp = SettingsUi.Note(
            "Optional directions added after the prompt above.",
            "ink3");
        var missing = SettingsUi.Note("Enter instructions or reset to the default prompt.", "amber");

        Action? close = null;
        // Reset saves at once: it clears both saved fields and closes the sheet, without waiting
        // for Save.
        var restore = PortalControls.Pill("Reset to default", PillKind.Ghost, ControlSize.Small, click: () =>
        {
            editor.Text = fallback;
            extra.Text = "";
            var updated = controller.Settings.Snapshot();
            updated.RewriteInstructions = "";
            updated.CustomInstructions = "";
            controller.UpdateSettings(updated);
            pageStale = true;
            close?.Invoke();
        });
        AutomationProperties.SetAutomationId(restore, "rewrite-prompt-restore");
        var cancel = PortalControls.Pill("Cancel", PillKind.Soft, ControlSize.Small, click: () =>
        {
            close?.Invoke();
        });
        AutomationProperties.SetAutomationId(cancel, "rewrite-prompt-cancel");
        var save = PortalControls.Pill("Save", PillKind.Green, ControlSize.Small);
        AutomationProperties.SetAutomationId(save, "rewrite-prompt-save");
        // Lists the template parameters missing from the editor text. If none are missing, the
        // note depends on whether the pipeline defines any template tokens at all. If some are
        // missing, for example "rules" and "meaning", the note reads "Add {rules}, {meaning}
        // before saving." and Save stays disabled.
        void PromptChanged()
        {
            var missingTokens = TextPipeline.MissingTemplateParameters(editor.Text ?? "");
            missing.Text = missingTokens.Count == 0
                ? TextPipeline.TemplateTokens().Count == 0
                    ? ProductDesign.Copy("promptClear")
                    : "{output}, {rules} and {meaning} will be inserted when needed."
                : "Add " + string.Join(", ", missingTokens.Select(token => "{" + token + "}")) + " before saving.";
            save.IsEnabled = missingTokens.Count == 0;
        }
        editor.TextBox.TextChanged += (_, _) => PromptChanged();
        // The initial call checks the starting text before any typing happens.
        PromptChanged();
        save.Click += (_, _) =>
        {
            var updated = controller.Settings.Snapshot();
            // Stores the trimmed text when it matches the trimmed fallback or has no missing
            // parameters, and stores "" otherwise. Saving the unchanged default therefore stores
            // the default text itself, while Reset stores "".
            updated.RewriteInstructions = (editor.Text ?? "").Trim() == fallback.Trim()
                || !TextPipeline.MissingTemplateParameters(editor.Text ?? "").Any()
                ? (editor.Text ?? "").Trim()
                : "";
            updated.CustomInstructions = (extra.Text ?? "").Trim();
            controller.UpdateSettings(updated);
            close?.Invoke();
            pageStale = true;
        };
        var body = PortalControls.VStack(10, editor, protectedDetails, extraLabel, extraHelp, extra, missing);
        close = PresentSettingsSheet(
            PortalOverlayHost.SheetContent(
                "Your rewrite prompt",
                "Edit how Full rewrite phrases and structures your words. Reset to default restores the original instructions; choose Save to apply them.",
                body, new UIElement[] { cancel, save }, restore),
            editor.TextBox);
    }

    /// <summary>
    /// Searches depth first in the logical tree, checking the node itself before its children, and
    /// returns the first TextBlock whose font family name starts with "Segoe" (an ordinal,
    /// case-sensitive match), or null if none is found. Children that are not DependencyObjects,
    /// such as plain strings, are skipped. Elements created only by templates are not in the
    /// logical tree, so they are not searched.
    /// </summary>
    internal static FrameworkElement? FindSegoeGlyph(DependencyObject node)
    {
        if (node is TextBlock label && label.FontFamily.Source.StartsWith("Segoe", StringComparison.Ordinal))
        {
            return label;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject item && FindSegoeGlyph(item) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    // MARK: small builders

    internal static TextBlock SegoeGlyph(string token) => PortalControls.Text("",
        PortalControls.Style(12, FontWeights.Normal), token, true);
    /// <summary>
    /// A single text style for setting labels: 12.5 point, medium weight, with the "ink2" colour
    /// token.
    /// </summary>
    internal static TextBlock SettingLabel(string text) => PortalControls.Text(text, PortalControls.Style(12.5, FontWeights.Medium), "ink2");
}
