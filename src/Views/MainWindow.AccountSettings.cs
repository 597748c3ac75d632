/*
 * Builds the Account settings page: a signed-out account card with its note, a Connection group
 * that switches between account access and personal provider keys, and a group of provider
 * addresses and models. Each control takes its first value from controller.Settings and adds a
 * callback to settingsSync that rewrites the control from the current settings, so replaying that
 * list refreshes the whole page. Switches and selects write changes back through ApplySetting.
 * Text and key fields keep a Draft that is committed only on Save or Enter. ShowWhen, EnableWhen
 * and SyncHelp also only add callbacks, so their rules take effect when settingsSync is run.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ValriNor.Core;
using ValriNor.Providers;

namespace ValriNor.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Adds a titled header to section, then returns a fresh StackPanel placed under it for the
    /// group's rows. The header is adjusted only when it is a StackPanel whose first child is a
    /// Panel (the chip). Any other header shape is added unchanged.
    /// </summary>
    private static StackPanel SettingsGroup(StackPanel section, string title, string glyph)
    {
        var header = PortalControls.GroupHeader(title, glyph, 30);
        if (header is StackPanel headerRow && headerRow.Children.Count > 0
            && headerRow.Children[0] is Panel headerChip)
        {
            // Sets only the chip's bottom margin to 9 and keeps its other three sides.
            headerChip.Margin = new(headerChip.Margin.Left, headerChip.Margin.Top,
                headerChip.Margin.Right, 9);
            // For "pencil.line" the chip's first child is replaced by a glyph drawn at 11.5. The
            // Count check keeps RemoveAt(0) from throwing on an empty chip.
            if (glyph == "pencil.line" && headerChip.Children.Count > 0)
            {
                headerChip.Children.RemoveAt(0);
                headerChip.Children.Insert(0, PortalControls.Glyph(
                    glyph, 11.5, null, 16, 0));
            }
            // Moves the first chip child down by 1.2 for the pencil glyph and by 0.8 for every
            // other glyph.
            if (headerChip.Children.Count > 0)
                SettingsUi.Nudge(headerChip.Children[0], 0,
                    glyph == "pencil.line" ? 1.2 : 0.8);
        }
        // The group is attached to section before it is returned, so callers only add rows to it.
        var group = new StackPanel();
        group.Children.Add(header);
        section.Children.Add(group);
        return group;
    }

    private static Border SettingsRowOf(string title, string? help, FrameworkElement? control, bool stacked = false, bool last = false)
    {
        var border = PortalControls.SettingRow(title, help, control, stacked, true);
        // The group's last row leaves the space below it to what follows the group.
        if (last) border.Padding = new Thickness(border.Padding.Left, border.Padding.Top, border.Padding.Right, 0);
        // A row with no help text and an inline control has a single-line title. Its first text
        // block is moved down by 0.27. Rows with help, with no control, or stacked are left as
        // built.
        if (help is null && control is not null && !stacked)
        {
            var labels = SettingsUi.Texts(border);
            if (labels is not null && labels.Count > 0) SettingsUi.Nudge(labels[0], 0, 0.27);
        }
        return border;
    }

    /// <summary>
    /// Treats the row's second text block as its help line. A row with fewer than two text blocks
    /// gets no sync at all.
    /// </summary>
    private void SyncHelp(Border row, Func<Settings, string> help)
    {
        var texts = SettingsUi.Texts(row);
        if (texts.Count < 2) return;
        var block = texts[1];
        settingsSync.Add(() =>
        {
            var value = help(controller.Settings);
            block.Text = value;
            // An empty help string collapses the block, so the row leaves no blank line where the
            // help would be.
            block.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        });
    }

    /// <summary>
    /// Collapsed, unlike Hidden, also removes the element from layout, so hidden rows leave no gap.
    /// </summary>
    private void ShowWhen(UIElement element, Func<Settings, bool> visible)
        => settingsSync.Add(() => element.Visibility = visible(controller.Settings)
            ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>
    /// Takes a plain Func&lt;bool&gt; rather than one over Settings, so the rule can read
    /// controller state such as IsBusy.
    /// </summary>
    private void EnableWhen(UIElement element, Func<bool> enabled)
        => settingsSync.Add(() => element.IsEnabled = enabled());

    private static TextBlock RowNote(string text, string token = "ink3")
    {
        var note = SettingsUi.Note(text, token);
        // The -4 top margin pulls the note up toward the row above it. The 8 bottom margin
        // separates it from the next row.
        note.Margin = new(0, -4, 0, 8);
        return note;
    }

    private PortalSwitch SettingSwitch(string name, Func<Settings, bool> get, Action<Settings, bool> set)
    {
        // The switch starts at the stored value. Later changes in either direction go through the
        // binding's handlers.
        var toggle = new PortalSwitch(name, get(controller.Settings));
        var binding = new SettingSwitchBinding { owner = this, toggle = toggle, get = get, set = set };
        toggle.Checked += binding.OnChecked;
        toggle.Unchecked += binding.OnUnchecked;
        // The binding ignores the Checked or Unchecked that its own sync raises.
        settingsSync.Add(binding.Sync);
        return toggle;
    }

    /// <summary>A select bound to one setting; labels marks short option labels, which take the narrow width.</summary>
    private PortalSelect SettingSelect<T>(string label, IEnumerable<(T Value, string text)> options, Func<Settings, T> get, Action<Settings, T> set, bool labels = false)
    {
        // Each option value is boxed into a SelectOption, and the current setting is passed as the
        // initial selection.
        var select = new PortalSelect(
            label,
            options.Select(o => new SelectOption(o.Value!, o.text)),
            get(controller.Settings), labels, false);
        select.SelectionChanged += value =>
        {
            // While syncingSettings is set, selection changes are not written back. Otherwise the
            // boxed value is cast back to T and stored through ApplySetting.
            if (!syncingSettings) ApplySetting(c => set(c, (T)value!), null);
        };
        // A sync pushes the stored value back into the select. This also reverts any selection
        // that was not applied.
        settingsSync.Add(() => select.SelectedValue = get(controller.Settings));
        return select;
    }

    private void BuildSettingsSections()
    {
        // Calls the seven section builders one after another, starting with Account.
        BuildAccountSection();
        BuildGeneralSection();
        BuildDictationSection();
        BuildTranslationSection();
        BuildPrivacySection();
        BuildAdvancedSection();
        BuildAboutSection();
    }

    /// <summary>
    /// Any mode other than Full, Light or None falls to the default arm and is titled "Basic
    /// cleanup (local)".
    /// </summary>
    private static string ModeTitle(RewriteMode mode) => mode switch
    {
        RewriteMode.Full => "Full rewrite",
        RewriteMode.Light => "Light rewrite",
        RewriteMode.None => "No rewrite",
        _ => "Basic cleanup (local)"
    };

    /// <summary>
    /// Uses the same fall-through as ModeTitle, so each title is paired with its help text,
    /// including the local cleanup default.
    /// </summary>
    private static string ModeHelp(RewriteMode mode) => mode switch
    {
        RewriteMode.Full => ProductDesign.Copy("fullRewriteHelp"),
        RewriteMode.Light => ProductDesign.Copy("lightRewriteHelp"),
        RewriteMode.None => ProductDesign.Copy("verbatimHelp"),
        _ => ProductDesign.Copy("localRewriteHelp")
    };

    private FrameworkElement ModePicker(string automationId)
    {
        // The caller places this host in the layout. The binding receives it before Build and
        // fills it.
        var host = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        // The picker's state and handlers live in ModePickerBinding; a sync rebuilds it only when
        // Local mode comes or goes.
        var picker = new ModePickerBinding { owner = this, automationId = automationId, host = host };
        picker.Build();
        settingsSync.Add(picker.Sync);
        return host;
    }

    private void BuildAccountSection()
    {
        var page = SettingsPage("Account", "How ValriNor connects to transcription and rewriting.");
        // A fresh account object from accountFactory backs the card. The card's sign-in, switch
        // and sign-out actions all act on it.
        var signedOut = accountFactory();
        var signedOutCard = AccountCard(signedOut);
        signedOutCard.Margin = new(0, 18, 0, 0);
        page.Children.Add(signedOutCard);
        var signedOutNote = PortalControls.Text(
            "Transcription audio goes to OpenAI using access issued by Expertise. Rewriting goes through the " +
            "Expertise service. History and recovery recordings stay on this computer.",
            Portal.Secondary, "ink3", true);
        signedOutNote.Margin = new(0, 10, 0, 0);
        page.Children.Add(signedOutNote);
        // The access notice and portal card are for signed-out clients; the personal-key
        // connection group continues in both modes.
        ShowWhen(signedOutCard, settings => !settings.UsePersonalKeys);
        ShowWhen(signedOutNote, settings => !settings.UsePersonalKeys);

        var connection = SettingsGroup(page, "Connection", "globe");
        // Keeps a reference to the Connection group in connectionAnchor so other code in the
        // window can reach it.
        connectionAnchor = connection;
        var switchControl = SettingSwitch("Use personal provider keys", s => s.UsePersonalKeys,
            (s, on) => s.UsePersonalKeys = on);
        // The access-mode switch is disabled while controller.IsBusy is true. It re-enables on the
        // next sync after that clears.
        EnableWhen(switchControl, () => !controller.IsBusy);
        connection.Children.Add(SettingsRowOf("Use personal provider keys",
            "Off: dictation runs through your Expertise account. On: your own provider keys are used.",
            switchControl));
        // Everything that applies only to personal keys lives in this panel. One ShowWhen hides
        // all of it when the switch is off.
        var personalKeys = new StackPanel();
        ShowWhen(personalKeys, s => s.UsePersonalKeys);
        connection.Children.Add(personalKeys);
        personalKeys.Children.Add(SettingsRowOf("Use your own API key",
            "Add an OpenAI API key below and choose Save. This release connects directly to your provider, " +
            "which bills usage to your account.", null));
        // The stored values are "auto", "openai" and "anthropic"; the autoNote and Anthropic key
        // rules below compare against them.
        var textModel = SettingSelect<string>("Text model", new[]
        {
            ("auto", "Auto"), ("openai", "OpenAI"), ("anthropic", "Anthropic")
        }, s => s.RewriteModel, (s, v) => s.RewriteModel = v);
        AutomationProperties.SetAutomationId(textModel, "cleanup-model-picker");
        personalKeys.Children.Add(SettingsRowOf("Text model",
            "Used for cleanup, Full rewrite and translation.", textModel));
        // The note starts empty. Its text is filled by the sync below because it depends on two
        // model settings, and it shows only under "auto".
        var autoNote = RowNote("");
        personalKeys.Children.Add(autoNote);
        ShowWhen(autoNote, s => s.RewriteModel == "auto");
        settingsSync.Add(() =>
        {
            var s = controller.Settings;
            // For example, with the Anthropic model set to A and the OpenAI model set to B, the
            // note reads "Auto uses A with an Anthropic key; otherwise B with your OpenAI key",
            // each model formatted by ModelLabel.
            autoNote.Text = $"Auto uses {ModelLabel(s.AnthropicRewriteModel)} with an Anthropic " +
                $"key; otherwise {ModelLabel(s.OpenAIRewriteModel)} with your OpenAI key.";
        });
        personalKeys.Children.Add(KeyField("openai", "OpenAI",
            "Audio and text are sent to OpenAI when you dictate.", required: true));
        // The Anthropic key row appears only when the text model is exactly "anthropic". It stays
        // hidden under "auto", even though auto can use an Anthropic key.
        var anthropic = KeyField("anthropic", "Anthropic", "Used by your existing connection.", required: true);
        ShowWhen(anthropic, s => s.RewriteModel == "anthropic");
        personalKeys.Children.Add(anthropic);
        // The AssemblyAI key row appears only when the AssemblyAI engine is selected.
        var assembly = KeyField("assemblyai", "AssemblyAI", "Used by your existing connection.", required: true);
        ShowWhen(assembly, s => s.Engine == RecognitionEngine.AssemblyAI);
        personalKeys.Children.Add(assembly);
        // required is false here, so this row never shows the amber Required label.
        personalKeys.Children.Add(KeyField("typesafe", "TypeSafe Jev",
            "Optional. For English Full rewrite: decides the meaning check faster and, with " +
            "\"Type clean transcripts at once\" on, types a dictation it finds already clean without the " +
            "rewrite. Transcript text and the dictionary words that occur in it are sent to TypeSafe.", required: false));
        personalKeys.Children.Add(SettingsRowOf("Use Jev when a key is saved", null,
            SettingSwitch("Use Jev when a key is saved", s => s.UseJev, (s, on) => s.UseJev = on)));
        // The speech engine select, like the mode switch, cannot be changed while the controller
        // is busy.
        var engine = SettingSelect<RecognitionEngine>("Speech recognition", new[]
        {
            (RecognitionEngine.OpenAIPost, "OpenAI · after recording"),
            (RecognitionEngine.OpenAILive, "OpenAI · live"),
            (RecognitionEngine.AssemblyAI, "AssemblyAI · live")
        }, s => s.Engine, (s, v) => s.Engine = v);
        EnableWhen(engine, () => !controller.IsBusy);
        personalKeys.Children.Add(SettingsRowOf("Speech recognition",
            "After recording is the most accurate. Live shows words while you speak.", engine));

        // SettingsGroup has already attached this group to the page. Hiding it hides the header
        // and every field together.
        var advancedTransport = SettingsGroup(page, "Provider addresses and models", "network");
        ShowWhen(advancedTransport, s => s.UsePersonalKeys);
        // The two address fields are stored untrimmed. They register their live text under
        // "openai" and "anthropic" in settingsAddressDrafts.
        advancedTransport.Children.Add(ProviderField("OpenAI API URL", s => s.OpenAIBaseUrl, (s, v) => s.OpenAIBaseUrl = v, trim: false, addressOf: "openai"));
        advancedTransport.Children.Add(ProviderField("Anthropic API URL", s => s.AnthropicBaseUrl, (s, v) => s.AnthropicBaseUrl = v, trim: false, addressOf: "anthropic"));
        // Model name fields pass trim: true, so surrounding spaces are dropped when saved.
        advancedTransport.Children.Add(ProviderField("OpenAI rewrite model", s => s.OpenAIRewriteModel, (s, v) => s.OpenAIRewriteModel = v, trim: true));
        advancedTransport.Children.Add(ProviderField("Anthropic rewrite model", s => s.AnthropicRewriteModel, (s, v) => s.AnthropicRewriteModel = v, trim: true));
        advancedTransport.Children.Add(ProviderField("Post-recording transcription model", s => s.PostModel, (s, v) => s.PostModel = v, trim: true));
        advancedTransport.Children.Add(ProviderField("Live transcription model", s => s.LiveModel, (s, v) => s.LiveModel = v, trim: true));
        // The stored values run from "minimal" to "xhigh"; only the labels carry the descriptions.
        var delay = SettingSelect<string>("Live transcription delay", new[]
        {
            ("minimal", "Minimal — earliest text, most revisions"),
            ("low", "Low (recommended)"),
            ("medium", "Medium"),
            ("high", "High"),
            ("xhigh", "Extra high — best quality, slowest"),
        }, s => s.LiveDelay, (s, v) => s.LiveDelay = v);
        advancedTransport.Children.Add(SettingsRowOf("Live transcription delay", null, delay));
    }

    private FrameworkElement ProviderField(string title, Func<Settings, string> get, Action<Settings, string> set, bool trim, string? addressOf = null)
    {
        var field = new PortalField(title, null, false, 6, false);
        field.Text = get(controller.Settings);
        // The draft reads the field's current text, so its dirty state compares what is typed
        // against what was last saved.
        var draft = new Draft(() => field.Text, false);
        settingsDrafts.Add(draft);
        // Address fields expose a reader of their current, possibly unsaved, text under the
        // provider name.
        if (addressOf is not null) settingsAddressDrafts[addressOf] = () => field.Text;
        var nameText = PortalControls.Text(title, Portal.SettingTitle, "ink1");
        var unsaved = PortalControls.Text("Unsaved changes", PortalControls.Style(12, FontWeights.Normal), "amber");
        unsaved.SetValue(DockPanel.DockProperty, Dock.Right);
        unsaved.VerticalAlignment = VerticalAlignment.Center;
        // DockPanel fills with its last child. The right-docked Unsaved label is added first, so
        // the title takes the remaining width.
        var header = new DockPanel { LastChildFill = true }.Chain(h =>
        {
            h.Children.Add(unsaved);
            h.Children.Add(nameText);
        });
        var save = PortalControls.Pill("Save", PillKind.Soft, ControlSize.Small);
        AutomationProperties.SetName(save, "Save " + title);
        var row = new SettingsKeyRow();
        row.Children.Add(field);
        row.Children.Add(save);
        var error = SettingsUi.Status("flag");
        // Model names are trimmed before storing; addresses are stored as typed. Save and Enter
        // commit the text; typing only marks it unsaved.
        var binding = new SettingField { field = field, draft = draft, unsaved = unsaved, save = save, trim = trim, owner = this, set = set, error = error, get = get };
        field.TextBox.TextChanged += binding.OnTextChanged;
        field.TextBox.KeyDown += binding.OnKeyDown;
        save.Click += binding.OnSaveClick;
        settingsSync.Add(binding.Sync);
        // Sets the Unsaved label's first state before the field is shown.
        binding.UpdateDirty();
        return PortalControls.VStack(6, header, row, error).Chain(s => s.Margin = new(0, 12, 0, 12));
    }

    private FrameworkElement KeyField(string provider, string title, string help, bool required)
    {
        string saved = "";
        string? loadError = null;
        // If the key store throws one of these three types, the field starts empty and shows an
        // amber notice. Any other exception type escapes KeyField.
        try { saved = keys.Get(provider); }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.Text.Json.JsonException or System.IO.IOException)
        {
            loadError = "Key store needs attention; existing data is preserved.";
        }
        var hidden = new PortalField(title + " API key", "Paste your " + title + " key", false, 6, true);
        // A masked box and a plain box share one Grid cell. Only one is visible, and Show swaps
        // them.
        var shown = new PortalField(title + " API key shown", "Paste your " + title + " key", false, 6, false) { Visibility = Visibility.Collapsed };
        var entry = hidden.PasswordBox;
        var shownBox = shown.TextBox;
        entry.Password = saved;
        shown.Text = saved;
        var fields = new Grid();
        fields.Children.Add(hidden);
        fields.Children.Add(shown);
        // These locals are shared by the closures below. syncing stops a copy from one box to the
        // other from echoing back.
        bool verifying = false, syncing = false, revealed = false;
        // The draft reads whichever box is visible. The change handlers keep both boxes holding
        // the same text.
        var draft = new Draft(() => revealed ? shownBox.Text : entry.Password, true);
        settingsDrafts.Add(draft);

        var nameText = PortalControls.Text(title, Portal.SettingTitle, "ink1");
        var requiredLabel = PortalControls.Text("Required", PortalControls.Style(12, FontWeights.Medium), "amber");
        var unsaved = PortalControls.Text("Unsaved changes", PortalControls.Style(12, FontWeights.Normal), "amber");
        unsaved.SetValue(DockPanel.DockProperty, Dock.Right);
        unsaved.VerticalAlignment = VerticalAlignment.Center;
        var header = new DockPanel { LastChildFill = true }.Chain(h =>
        {
            h.Children.Add(unsaved);
            h.Children.Add(PortalControls.HStack(8, nameText, requiredLabel));
        });

        var show = PortalControls.Pill("Show", PillKind.Soft, ControlSize.Small);
        var paste = PortalControls.Pill("Paste", PillKind.Soft, ControlSize.Small);
        var save = PortalControls.Pill("Save", PillKind.Soft, ControlSize.Small);
        var verify = PortalControls.Pill("Verify", PillKind.Soft, ControlSize.Small);
        var row = new SettingsKeyRow();
        row.Children.Add(fields);
        foreach (var action in new PortalButton[] { show, paste, save, verify }) row.Children.Add(action);
        var note = SettingsUi.Note(help, "ink3");
        note.MaxWidth = Portal.Metrics.RowHelpMaxWidth;
        note.HorizontalAlignment = HorizontalAlignment.Left;
        var status = SettingsUi.Status("greenText");
        // A stored key is shown by its tail only. A load error set after it replaces that status
        // line.
        if (saved.Length > 0) SetStatus("Saved · ends with " + KeyTail(saved), true);
        if (loadError is not null) SetStatus(loadError, false);

        // Accent statuses use the accent resource, or a fixed teal brush if the resource is
        // absent. Non-accent statuses are amber.
        void SetStatus(string text, bool accent)
        {
            status.Text = text;
            status.Foreground = accent
                ? (Application.Current?.TryFindResource(Portal.Key("accent")) as Brush
                    ?? new SolidColorBrush(Color.FromRgb(0x19, 0x7d, 0x6d)))
                : Portal.Brush("amber");
        }

        void UpdateState()
        {
            // Required shows only for required providers whose resolved draft is empty.
            requiredLabel.Visibility = required && draft.Resolved().Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            unsaved.Visibility = draft.IsDirty() ? Visibility.Visible : Visibility.Collapsed;
        }

        // UpdateState runs on every change, including echoes. The copy to the other box is skipped
        // while syncing is set.
        entry.PasswordChanged += (_, _) =>
        {
            UpdateState();
            if (syncing) return;
            syncing = true;
            shownBox.Text = entry.Password;
            syncing = false;
        };
        shownBox.TextChanged += (_, _) =>
        {
            UpdateState();
            if (syncing) return;
            syncing = true;
            entry.Password = shownBox.Text;
            syncing = false;
        };
        // Toggling swaps which box is visible. Because both hold the same text, the draft's reader
        // switches boxes without changing value.
        show.Click += (_, _) =>
        {
            revealed = !revealed;
            hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
            shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
            SettingsUi.Retitle(show, revealed ? "Hide" : "Show");
        };
        paste.Click += (_, _) =>
        {
            // The clipboard text is trimmed and written to both boxes under syncing, so neither
            // handler copies again. Each handler still runs UpdateState.
            var clipboard = Clipboard.GetText().Trim();
            syncing = true;
            shownBox.Text = clipboard;
            entry.Password = clipboard;
            syncing = false;
        };
        save.Click += (_, _) =>
        {
            // The resolved key is what gets stored. An empty key is saved too and reported as "No
            // key".
            var key = draft.Resolved();
            try
            {
                keys.Set(provider, key);
                // The raw draft text becomes the saved baseline, which clears the Unsaved label in
                // the UpdateState call that follows.
                draft.Saved = draft.Read();
                SetStatus(key.Length == 0 ? "No key" : "Saved · ends with " + KeyTail(key), true);
                UpdateState();
                controller.ClearStatus();
                RefreshStatus();
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.Security.Cryptography.CryptographicException
                or System.UnauthorizedAccessException or ArgumentException)
            {
                // Only these four exception types are reported here; other failures from keys.Set
                // escape the handler.
                SetStatus("Isolated storage was not updated. Existing key data is preserved.", false);
            }
        };
        verify.Click += async (_, _) =>
        {
            // The verifying flag ignores clicks while a check is running, so checks never overlap.
            if (verifying) return;
            verifying = true;
            SetStatus("Checking…", false);
            string reply;
            try
            {
                // The check uses the unsaved draft key for this provider, so a key can be verified
                // before it is saved.
                await uiActions.VerifyProviderKey(keys, provider, draft.Resolved(provider), controller.Settings, CancellationToken.None);
                reply = "Connection works";
            }
            catch (Exception ex)
            {
                reply = ex.Message;
            }
            // Success is decided by comparing the reply with "Connection works". Any exception
            // message is shown in amber.
            SetStatus(reply, reply == "Connection works");
            verifying = false;
        };
        // Enter in either box triggers the Save pill and is marked handled, so it goes no further.
        entry.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { save.Direct(); e.Handled = true; } };
        shownBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { save.Direct(); e.Handled = true; } };
        UpdateState();
        return PortalControls.VStack(6, header, row, note, status).Chain(s => s.Margin = new(0, 12, 0, 12));
    }

    private FrameworkElement AccountCard(ExpertiseAccount account)
    {
        // Refresh updates initial and person from the account's current state.
        var avatar = SettingsUi.Avatar(out var initial, out var person);
        var email = PortalControls.Text("", PortalControls.Style(14, FontWeights.SemiBold), "ink1");
        var subtitle = PortalControls.Text("", Portal.Secondary, "ink3", true);
        var info = PortalControls.VStack(0, email, subtitle);
        info.MinWidth = 140;
        info.VerticalAlignment = VerticalAlignment.Center;
        var identity = new DockPanel { LastChildFill = true };
        avatar.Margin = new(0, 0, 12, 0);
        avatar.SetValue(DockPanel.DockProperty, Dock.Left);
        identity.Children.Add(avatar);
        identity.Children.Add(info);
        var signIn = PortalControls.Pill("Sign in / create account", PillKind.Green, ControlSize.Small);
        AutomationProperties.SetAutomationId(signIn, "account-sign-in-button");
        // OpenConnection(startSignIn: true) presses this button.
        signInButton = signIn;
        var switcher = PortalControls.Pill("Switch account", PillKind.Soft, ControlSize.Small);
        AutomationProperties.SetAutomationId(switcher, "account-switch");
        var signOut = PortalControls.Pill("Sign out", PillKind.Soft, ControlSize.Small);
        AutomationProperties.SetAutomationId(signOut, "account-sign-out");
        // Cancel calls account.CancelSignIn directly, without touching Cancellation or State.
        var cancel = PortalControls.Pill("Cancel sign-in", PillKind.Soft, ControlSize.Small, null, false, () => account.CancelSignIn());
        AutomationProperties.SetAutomationId(cancel, "account-cancel-sign-in");
        var actions = PortalControls.HStack(8, signIn, switcher, signOut, cancel);
        var accountRow = new SettingsAccountRow();
        accountRow.Children.Add(identity);
        accountRow.Children.Add(actions);
        var status = SettingsUi.Status("ink2");
        // Keeps the card's status line in accountSignInStatus.
        accountSignInStatus = status;
        AutomationProperties.SetAutomationId(status, "account-sign-in-status");
        signIn.Click += async (_, _) =>
        {
            // While the account is busy, this button acts as a cancel. Otherwise it cancels any
            // earlier account action and starts a new one with its own token.
            if (account.IsBusy) { account.CancelSignIn(); return; }
            Cancellation?.Cancel();
            Cancellation = new();
            var token = Cancellation.Token;
            try
            {
                // The card redraws once the action is under way, so its busy line and Cancel show.
                Dispatcher.BeginInvoke(new Action(SyncSettings));
                await account.BeginSignInAsync(token);
                await CompleteSignedOutAccountActionAsync(SignedOutAccountKind.SignIn, token);
            }
            finally { if (Cancellation?.Token == token) { Cancellation = null; State = AccountActivity.Idle; } }
        };
        switcher.Click += async (_, _) =>
        {
            // Clicks are ignored while busy. State is set before the redraw, so the status line
            // reads "Switching account…".
            if (account.IsBusy) return;
            Cancellation?.Cancel();
            Cancellation = new();
            var token = Cancellation.Token;
            try
            {
                State = AccountActivity.SwitchingAccount;
                // The card redraws once the action is under way, so its busy line and Cancel show.
                Dispatcher.BeginInvoke(new Action(SyncSettings));
                await account.BeginSwitchingAccountAsync(token);
                // Switching finishes through the same SignIn completion path as signing in.
                await CompleteSignedOutAccountActionAsync(SignedOutAccountKind.SignIn, token);
            }
            finally { if (Cancellation?.Token == token) { Cancellation = null; State = AccountActivity.Idle; } }
        };
        signOut.Click += async (_, _) =>
        {
            // Sign out follows the same token pattern as the other actions. It sets SigningOut so
            // the status line reads "Signing out…".
            if (account.IsBusy) return;
            Cancellation?.Cancel();
            Cancellation = new();
            var token = Cancellation.Token;
            try
            {
                State = AccountActivity.SigningOut;
                // The card redraws once the action is under way, so its busy line and Cancel show.
                Dispatcher.BeginInvoke(new Action(SyncSettings));
                await account.BeginSigningOutAsync(token);
                await CompleteSignedOutAccountActionAsync(SignedOutAccountKind.SignOut, token);
            }
            finally { if (Cancellation?.Token == token) { Cancellation = null; State = AccountActivity.Idle; } }
        };

        // Rebuilds every part of the card from account.CurrentState and the account's busy and
        // session flags.
        void Refresh()
        {
            var state = account.CurrentState;
            email.Text = state.Email ?? "";
            initial.Text = ProductIdentity.CardInitial(state.Email);
            person.SetValue(System.Windows.Shapes.Path.DataProperty, AccountGeometry.PersonSymbol(state));
            (subtitle.Text, subtitle.Foreground) = state.Kind switch
            {
                AccountKind.Unconfigured => ("Not available", Portal.Brush("ink3")),
                AccountKind.VerificationRequired => ("Verify your email to connect", Portal.Brush("amber")),
                AccountKind.NeedsUpdate => ("Expertise server needs updating", Portal.Brush("amber")),
                AccountKind.TemporarilyUnavailable => ("Expertise is unreachable", Portal.Brush("amber")),
                AccountKind.Synchronizing => (
                    BillingPresentation.StatusText(state.Usage, BillingStatusTarget.Synchronizing),
                    Portal.Brush(BillingStatusToken(state.Usage) == "amber" ? "amber" : "ink3")
                ),
                AccountKind.Suspended => (AccountDisplayPolicy.SuspensionText(state.Plan, state.BillingPortalUrl is not null), Portal.Brush("amber")),
                AccountKind.Available => (
                    BillingPresentation.StatusText(state.Usage, BillingStatusTarget.Account),
                    Portal.Brush(BillingStatusToken(state.Usage) == "amber" ? "amber" : BillingStatusToken(state.Usage))),
                _ => ("", Portal.Brush("ink3"))
            };
            // Sign in is hidden once a session exists, except while email verification is still
            // pending.
            signIn.Visibility = account.SessionExists && account.CurrentState.Kind != AccountKind.VerificationRequired
                ? Visibility.Collapsed : Visibility.Visible;
            // When the account is busy with no session, the button's title changes to "Opening
            // browser…" instead of a status line.
            SettingsUi.Retitle(signIn, account.IsBusy && !account.SessionExists ? "Opening browser…" : "Sign in / create account");
            // Sign in is disabled only when the account is unconfigured.
            signIn.IsEnabled = account.CurrentState.Kind != AccountKind.Unconfigured;
            // Switch is hidden only when the account is busy with a session, and it is disabled
            // whenever the account is busy.
            switcher.Visibility = account.SessionExists && account.IsBusy ? Visibility.Collapsed : Visibility.Visible;
            signOut.Visibility = account.SessionExists && !account.IsBusy
                ? Visibility.Visible : Visibility.Collapsed;
            switcher.IsEnabled = !account.IsBusy;
            signOut.IsEnabled = !account.IsBusy;
            cancel.Visibility = account.IsBusy ? Visibility.Visible : Visibility.Collapsed;
            // The status line shows text only when the account is busy with a session. Otherwise
            // it is cleared to null.
            status.Text = account.IsBusy && account.SessionExists
                ? (State == AccountActivity.SigningOut ? "Signing out…" : State == AccountActivity.SwitchingAccount ? "Switching account…" : "Checking session…")
                : null;
        }
        // Registered for later refreshes (the status refresh included) and also run once now so
        // the card starts filled in.
        settingsSync.Add(Refresh);
        // refreshAccount lets other code in the window redraw this card directly.
        refreshAccount = Refresh;
        Refresh();
        // A session stored before a restart is read once, so the card leaves "Checking your plan…".
        async void ReadStoredSession() { await account.RefreshAsync(CancellationToken.None); Refresh(); }
        // Only a card that starts in Synchronizing reads the stored session, and then it redraws.
        if (account.CurrentState.Kind == AccountKind.Synchronizing) ReadStoredSession();
        // The background is set by resource reference, so it follows later changes to the fillThin
        // resource.
        return new Border
        {
            CornerRadius = new(12),
            Padding = new(14, 14, 14, 14),
            Child = PortalControls.VStack(10, accountRow, status),
        }.Chain(border => border.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin")));
    }
}
