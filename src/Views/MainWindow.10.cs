using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    // MARK: - Settings → API keys

    private void AddProviderKeySettings(StackPanel holder, string provider, string title, bool required, string help)
    {
        // The draft holds the last persisted key value, and "pending" is always measured against
        // it, so it must be updated only after keys.Set succeeds.
        var draft = new Draft(keys.Get(provider));
        var entry = new PasswordBox
        {
            Width = Double.NaN,
            MinWidth = 240,
            MaxLength = 4096,
            Password = draft.Saved,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 13,
            Padding = new Thickness(8, 2, 6, 2),
            ToolTip = title + " API key",
        };
        ToolTipService.SetInitialShowDelay(entry, 0);
        ToolTipService.SetShowDuration(entry, 32767);
        AutomationProperties.SetName(entry, title + " API key");
        var shown = new PortalField { Width = Double.NaN, MinWidth = 240, VerticalAlignment = VerticalAlignment.Center, ToolTip = entry.ToolTip };
        var shownBox = (TextBox)((Decorator)shown.Child!).Child;
        shownBox.FontFamily = entry.FontFamily;
        shownBox.FontSize = entry.FontSize;
        AutomationProperties.SetName(shownBox, title + " API key, visible");
        // Guards the two-way copy between the password box and the visible text box; without it
        // each change handler would set the other, echoing back and forth.
        var syncing = false;

        var status = new SettingsStatusText();
        void ShowStatus(string text, bool ok)
        {
            status.Text = text;
            status.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(ok ? "ink2" : "flag"));
        }
        var unsaved = new TextBlock { Text = "Unsaved changes", Style = Resource<Style>("SettingsSecondary"), Visibility = Visibility.Collapsed };
        var requiredLabel = new TextBlock { Text = "Required", Style = Resource<Style>("SettingsSecondary"), Visibility = required ? Visibility.Visible : Visibility.Collapsed };

        var verifying = false;
        PortalButton? save = null, verify = null;
        // Save is enabled only when the box differs from the stored key and no check is running;
        // Verify needs at least 16 trimmed characters, matching the length rule in Save.
        void Evaluate()
        {
            var pending = entry.Password != draft.Saved;
            unsaved.Visibility = pending ? Visibility.Visible : Visibility.Hidden;
            requiredLabel.Visibility = required && draft.Saved.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // An empty box over a stored key turns Save into removal, so the title says so.
            SettingsUi.Retitle(save!, entry.Password.Length == 0 && draft.Saved.Length > 0 ? "Remove key" : "Save");
            SettingsUi.Retitle(verify!, verifying ? "Verifying…" : "Verify");
            save!.IsEnabled = pending && !verifying;
            var hasText = entry.Password.Trim().Length >= 16;
            verify!.IsEnabled = !verifying && hasText;
        }
        void EntryChanged(object? _, RoutedEventArgs? __)
        {
            if (!syncing) { syncing = true; shown.Text = entry.Password; syncing = false; }
            Evaluate();
            RefreshStatus();
        }
        entry.PasswordChanged += EntryChanged;
        shown.TextChanged += (_, __) => { if (!syncing) { syncing = true; entry.Password = shown.Text; syncing = false; } };

        string addr(Settings settings)
        {
            return provider switch { "openai" => settings.OpenAIBaseUrl, "anthropic" => settings.AnthropicBaseUrl, _ => provider };
        }
        // True only when an address draft exists for this provider and its current text differs
        // from the saved base URL; keys are not saved or checked against an address the user has
        // not committed.
        bool addressChanged() => settingsAddressDrafts.TryGetValue(provider, out var read) && read() != addr(controller.Settings);
        // Returns false when nothing may proceed (unsaved address, too-short text, storage
        // failure), so VerifyKey can stop; saving an unchanged value still returns true.
        bool Save()
        {
            if (addressChanged()) { ShowStatus("Save the address first, then save or check this key.", false); return false; }
            var value = entry.Password.Trim();
            // An empty value is allowed and means removal; anything from 1 to 15 characters after
            // trimming is rejected. For example, "  abc  " trims to length 3 and fails, while ""
            // passes.
            if (value.Length > 0 && value.Length < 16) { ShowStatus("That is too short to be an API key", false); return false; }
            // Writes the trimmed text back so the box matches what is stored; this raises
            // PasswordChanged, which syncs the visible box and re-evaluates.
            if (value != entry.Password) { entry.Password = value; }
            if (value != draft.Saved)
            {
                try { keys.Set(provider, value); }
                catch (Exception e) when (e is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                { ShowStatus("Could not save the key", false); return false; }
                draft.Saved = value;
                ShowStatus(value.Length == 0 ? "Key removed" : "Saved · ends with " + KeyTail(value), true);
                // Providers are retried only when the stored value actually changed, including
                // removal.
                controller.RetryProviders();
            }
            Evaluate();
            RefreshStatus();
            return true;
        }
        async Task VerifyKey()
        {
            // Verification always checks the stored key, so the current text is saved first; a
            // failed save ends the check before any network call.
            if (!Save()) { return; }
            var value = draft.Saved;
            if (value.Length == 0) { return; }
            // A snapshot of settings is taken before the await so the result can be compared with
            // whatever the settings hold when the check returns.
            var editable = controller.Settings.Snapshot();
            verifying = true;
            Evaluate();
            ShowStatus("Checking with " + title + "…", true);
            busyActions++;
            RefreshStatus();
            try
            {
                await uiActions.VerifyProviderKey(keys, provider, value, editable, CancellationToken.None);
                // If the user edited the key while the check ran, this result is about an older
                // value and is dropped without a message.
                if (entry.Password.Trim() != value) { return; }
                // A result is reported as success only if neither the saved base URL nor an
                // unsaved address draft moved during the check; otherwise the key was tested
                // against a different endpoint.
                if (addr(controller.Settings) != addr(editable) || addressChanged())
                { ShowStatus("The API URL changed during verification. Save the address, then check the key again.", false); }
                else
                {
                    ShowStatus("The key works · ends with " + KeyTail(value), true);
                    controller.RetryProviders();
                }
            }
            catch (Exception available) { if (entry.Password.Trim() == value) { ShowStatus(SettingsError(available), false); } }
            finally { verifying = false; busyActions--; Evaluate(); RefreshStatus(); }
        }

        save = new PortalButton { Content = "Save", Appearance = PortalButtonAppearance.Secondary, IsEnabled = false };
        save.Click += (_, __) => Save();
        verify = new PortalButton { Content = "Verify", Appearance = PortalButtonAppearance.Primary, IsEnabled = false };
        verify.Click += async (_, __) => await VerifyKey();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { save!, new Border { Width = Sp(6) }, verify! },
        };
        // Only one of the masked and visible fields is shown at a time; both always hold the same
        // text through the syncing handlers.
        bool revealed = false;
        var hidden = new PortalField { Child = entry };
        var show = PortalControls.TextButton("Show", false, false);
        show.Click += (_, __) =>
        {
            revealed = !revealed;
            shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
            hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
            SettingsUi.Retitle(show, revealed ? "Hide" : "Show");
            if (revealed) { shownBox.Focus(); } else { entry.Focus(); }
        };
        var paste = PortalControls.TextButton("Paste", false, false);
        AutomationProperties.SetName(paste, "Paste API key from clipboard");
        paste.ToolTip = "Paste your key beginning sk-…";
        paste.Click += (_, __) =>
        {
            try
            {
                // Clipboard may hold non-text.
                var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
                if (text.Length == 0) { ShowStatus("The clipboard has no text on it", false); return; }
                // Setting the password raises PasswordChanged, which updates the visible copy and
                // the Save and Verify state.
                entry.Password = text;
                status.Text = "";
                if (revealed) { shownBox.Focus(); } else { entry.Focus(); }
            }
            catch (System.Runtime.InteropServices.COMException) { ShowStatus("Clipboard is busy. Try again.", false); }
        };

        var controls = SettingsUi.Controls(new UIElement[] { unsaved, requiredLabel, show }, flow: true);
        Collapse(unsaved, controls);
        Collapse(requiredLabel, controls);
        holder.Children.Add(SettingsUi.Div());
        holder.Children.Add(SettingsUi.Control("api-key-" + provider, title, help, new UIElement[] { hidden, shown, paste, controls }));
        holder.Children.Add(new Border { Height = Sp(8) });
        holder.Children.Add(status);
        holder.Children.Add(new Border { Height = Sp(6) });
        holder.Children.Add(actions);
        AutomationProperties.SetName(status, title + " API key status");

        // Enter saves in either field; marking it handled stops it from also reaching a default
        // button.
        entry.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Save(); } };
        shownBox.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Save(); } };
    }

    // MARK: - Account

    private sealed class AccountControl
    {
        public StackPanel Root = null!;
        public Action Refresh = null!, RefreshEnabled = null!;
    }

    private AccountControl BuildAccountControl(ValriNor.Providers.ExpertiseAccount account)
    {
        var status = new SettingsStatusText();
        void ShowStatus(string text, string token = "ink2")
        {
            status.Text = text;
            status.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(token));
        }
        var email = new TextBlock { Style = Resource<Style>("SettingsLabel"), TextTrimming = TextTrimming.CharacterEllipsis };
        var subtitle = new TextBlock { Style = Resource<Style>("SettingsSecondary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
        var initial = new TextBlock
        {
            Text = "",
            FontSize = Sp(17),
            FontWeight = FontWeights.SemiBold,
            Foreground = Brush("Accent"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var person = Icon("person 24 regular", 18, "Accent", centered: false);
        var avatar = new Grid { Width = 32, Height = 32, Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center };
        avatar.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Brush("AccentSubtle") });
        avatar.Children.Add(initial);
        avatar.Children.Add(person);
        PortalControls.SetThemeBackground(avatar.Children[0], "AccentSubtle");

        var signIn = new PortalButton { Content = "Sign in…", Appearance = PortalButtonAppearance.Primary, VerticalAlignment = VerticalAlignment.Center };
        var switchAccount = new PortalButton { Content = "Sign in with another account", Appearance = PortalButtonAppearance.Secondary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        var signOut = new PortalButton { Content = "Sign out", Appearance = PortalButtonAppearance.Tertiary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        // Cancels whichever sign-in currently owns accountSignIn; the button shows only while one
        // is running.
        var cancel = SettingsUi.Title(new PortalButton { Content = "Cancel", Appearance = PortalButtonAppearance.Tertiary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center }, () => accountSignIn?.Cancel());

        void RefreshAccount()
        {
            var signedIn = account.SignedIn;
            var accountEmail = signedIn ? account.Email : "";
            email.Text = signedIn ? accountEmail : "Not signed in";
            email.ToolTip = signedIn ? accountEmail : null;
            subtitle.Text = signedIn ? "Expertise account" : "Sign in or create an account to dictate. No provider API key is needed.";
            // Takes the first character of the email for the avatar; an empty email leaves the
            // letter blank rather than indexing past the end.
            initial.Text = signedIn && accountEmail.Length > 0 ? accountEmail[..1].ToUpperInvariant() : "";
            initial.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            person.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            signIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            switchAccount.Visibility = signOut.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // Remembers whichever sign-in button is visible so other code can point at the current
            // one.
            signInButton = signedIn ? switchAccount : signIn;
        }
        void RefreshAccountEnabled()
        {
            var idle = !controller.IsBusy;
            signIn.IsEnabled = switchAccount.IsEnabled = signOut.IsEnabled = idle;
            // Cancel only makes sense while a sign-in browser window has not returned.
            cancel.Visibility = accountSignIn != null ? Visibility.Visible : Visibility.Collapsed;
        }
        async Task SignIn()
        {
            if (controller.IsBusy)
            {
                ShowStatus("Finish dictation before changing accounts.", "flag");
                return;
            }
            ShowStatus("Connecting to Expertise…", "ink2");
            // Starting a new sign-in cancels any earlier one still waiting on the browser.
            accountSignIn?.Cancel();
            using var cancellation = new CancellationTokenSource();
            accountSignIn = cancellation;
            // Marks the account as changing for the controller; the finally block clears it on
            // every path.
            controller.AccountChanging = true;
            busyActions++;
            RefreshStatus();
            try
            {
                await account.SignInAsync((url, code) =>
                {
                    ShowPendingAccountSignIn(code);
                    openBrowser(url);
                }, cancellation.Token);
                // Cleared before ApplySetting so the setting change is not made while the account
                // is still flagged as changing.
                controller.AccountChanging = false;
                // A signed-in account replaces personal keys as the provider source.
                ApplySetting(c => c.UsePersonalKeys = false);
                ShowStatus("Connected to Expertise.", "ink2");
                RefreshAccount();
                ShowToast("Signed in as " + account.Email);
            }
            catch (Exception sign)
            {
                ShowStatus(sign is OperationCanceledException ? "Sign-in cancelled. You can try again." : SettingsError(sign), "flag");
                // Returning here still runs the finally block but skips the onboarding prompt
                // below.
                return;
            }
            finally
            {
                controller.AccountChanging = false;
                // Only the sign-in that still owns the field clears it; if a newer sign-in
                // replaced it, that one's token is left in place. The token itself is disposed
                // when this method leaves.
                if (ReferenceEquals(accountSignIn, cancellation)) { accountSignIn = null; }
                busyActions--;
                RefreshStatus();
            }
            // Runs only after a successful sign-in, once busy state has been released.
            if (!controller.Settings.OnboardingComplete) { SetupRequested?.Invoke(); }
        }
        async Task SignOut()
        {
            if (controller.IsBusy) { ShowStatus("Finish dictation before signing out.", "flag"); return; }
            controller.AccountChanging = true;
            busyActions++;
            RefreshStatus();
            try
            {
                await account.SignOutAsync(CancellationToken.None);
                // Providers are retried after sign-out so they fall back to whatever personal keys
                // remain.
                controller.RetryProviders();
                ShowStatus("", "ink2"); RefreshAccount();
                ShowToast("Signed out of Expertise. Your recordings and personal keys are preserved.");
            }
            catch (Exception sign) { ShowStatus(SettingsError(sign), "flag"); }
            finally
            {
                controller.AccountChanging = false;
                busyActions--;
                RefreshStatus();
            }
        }
        signIn.Click += async (_, __) => await SignIn();
        switchAccount.Click += async (_, __) => await SignIn();
        signOut.Click += async (_, __) => await SignOut();

        var content = new DockPanel();
        var text = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(email); text.Children.Add(subtitle);
        DockPanel.SetDock(avatar, Dock.Left);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Horizontal };
        actions.Children.Add(signIn); actions.Children.Add(switchAccount); actions.Children.Add(signOut); actions.Children.Add(cancel);
        DockPanel.SetDock(actions, Dock.Right);
        content.Children.Add(avatar); content.Children.Add(actions); content.Children.Add(new Border { Margin = new Thickness(11, 0, 11, 0) }); content.Children.Add(text);

        var root = new StackPanel { Orientation = Orientation.Vertical };
        root.Children.Add(content);
        root.Children.Add(status);
        AutomationProperties.SetName(status, "Expertise account status");
        return new AccountControl { Root = root, Refresh = RefreshAccount, RefreshEnabled = RefreshAccountEnabled };
    }

    // MARK: - Shortcut / start-with-Windows bindings

    private sealed class ShortcutSettings
    {
        public TextBlock keys = null!;
        public MainWindow window = null!;
        public PortalButton change = null!;
        public TextBlock translateHint = null!;
        public bool startupSaved;
        public PortalSwitch startup = null!;
        public SettingsStatusText startupError = null!;
        public bool readingStartup;

        internal void RefreshShortcutLabel()
        {
            keys.Text = window.controller.Settings.ShortcutLabel;
            change.IsEnabled = !window.controller.IsBusy;
        }
        internal void RefreshTranslateHint()
        {
            var settings = window.controller.Settings;
            translateHint.Text = "Double-press " + settings.ShortcutLabel + " quickly to translate into " + TranslationLanguage.Find(settings.TranslationLanguage).Name + ".";
        }
        internal bool StartupIdle() => !window.controller.IsBusy;

        /// <summary>
        /// Leaves the switch disabled when reading fails, so the user cannot toggle a value that
        /// was never loaded.
        /// </summary>
        internal async Task RefreshStartupAsync()
        {
            try
            {
                var on = await window.uiActions.GetStartup();
                startupSaved = on;
                startup.IsChecked = on;
                startup.IsEnabled = true;
            }
            catch { startupError.Text = "Windows couldn’t read the startup setting. You can check it in Windows Settings → Apps → Startup."; }
            finally { readingStartup = false; }
        }

        internal async void StartupChanged(object sender, RoutedEventArgs args)
        {
            // Setting IsChecked from code raises this handler again; the flag makes those
            // programmatic changes, and toggles during a pending write, do nothing.
            if (readingStartup) { return; }
            var on = startup.IsChecked == true;
            readingStartup = true;
            startup.IsEnabled = false;
            window.busyActions++;
            try { await window.uiActions.SetStartup(on); startupSaved = on; startupError.Text = ""; }
            catch (Exception toggle) { startup.IsChecked = startupSaved; startupError.Text = SettingsError(toggle); }
            finally { readingStartup = false; startup.IsEnabled = true; window.busyActions--; window.RefreshStatus(); }
        }

        internal void ThemeChanged(object value)
        {
            // Applies the theme only when the choice is user-made and already stored in settings;
            // changes during a settings sync, or a value that differs from the stored one, are
            // ignored.
            if (window.syncingSettings || window.controller.Settings.Theme != (string)value) { return; }
            (Application.Current as App)?.ApplyTheme((string)value);
        }
    }

    // MARK: - Languages, output style and microphone

    private sealed class CaptureSettings
    {
        public MainWindow window = null!;
        public string? builtLanguages;
        public SettingsFlowPanel flow = null!;
        public PortalButton edit = null!;
        public TextBlock output = null!;
        public TextBlock exampleNote = null!;
        public string? savedMic;

        internal void RefreshCaptureLanguages()
        {
            var languages = window.controller.Settings.Languages;
            var key = string.Join(",", languages);
            // The chips are rebuilt only when the language list text changes, so repeated
            // refreshes keep the existing controls and focus.
            if (key == builtLanguages) { return; }
            builtLanguages = key;
            flow.Children.Clear();
            foreach (var code in languages) { SettingsUi.AddToFlow(flow, SettingsUi.Chip(LanguageName(code), null, null)); }
            SettingsUi.AddToFlow(flow, edit);
            AutomationProperties.SetItemStatus(edit, SettingsLanguageSummary(languages));
        }

        internal void RefreshRewriteOutput()
        {
            var mode = window.controller.Settings.Mode;
            output.Text = ProductDesign.Copy(mode switch { RewriteMode.Full => "fullRewriteExample", RewriteMode.Light => "lightRewriteExample", _ => "verbatimExample" });
            exampleNote.Text = ProductDesign.Copy(mode == RewriteMode.None ? "exampleVerbatimHelp" : "examplePreservation");
        }

        internal bool IsSavedMicrophone((string, string) device) => device.Item1 == savedMic;
        internal void MicChanged(object value)
        {
            // Switching microphone restarts the test only while a test is already running and the
            // change did not come from a settings sync.
            if (!window.syncingSettings && window.micTest != null) { window.StartMicrophoneTestAsync((string)value); }
        }
        internal bool MicIdle() => !window.controller.IsBusy;
        internal void TestMicrophone()
        {
            // The same button starts and stops the test.
            if (window.micTest != null) { window.StopMicrophoneTestAsync(); return; }
            window.StartMicrophoneTestAsync(window.controller.Settings.MicrophoneId);
        }
    }

    // MARK: - Translation · double press / favourites

    private sealed class TranslationSettings
    {
        public MainWindow window = null!;
        public PortalButton add = null!;
        public string? builtFavorites;
        public SettingsFlowPanel flow = null!;
        public TextBlock notes = null!;

        internal bool GestureIdle() => !window.controller.Settings.HoldToTalkOnly;

        internal ContextMenu TranslationMenu()
        {
            var menu = new ContextMenu { PlacementTarget = add, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, HorizontalOffset = -12 };
            // Lists only languages not already favourites; the appended list is normalised before
            // being stored.
            foreach (var language in TranslationLanguage.All.Where(l => !window.controller.Settings.TranslationFavorites.Contains(l.Code)))
            {
                var code = language.Code;
                menu.Items.Add(PortalControls.MenuEntry(language.Native + " · " + language.Name, () => window.ApplySetting(c =>
                    c.TranslationFavorites = Settings.NormalizedTranslationFavorites(c.TranslationFavorites.Append(code))), null, false, false, true, null));
            }
            return menu;
        }

        internal void OpenTranslationMenu(object sender, RoutedEventArgs args)
        {
            var menu = TranslationMenu();
            add.ContextMenu = menu;
            menu.IsOpen = true;
        }
        // A keyboard context-menu request opens the same menu at the button.
        internal void OpenTranslationMenuAtKeyboard(object sender, ContextMenuEventArgs args) => add.ContextMenu = TranslationMenu();

        internal void RefreshTranslationOrder()
        {
            var languages = window.controller.Settings.TranslationFavorites;
            var key = string.Join(",", languages);
            // Chips are rebuilt only when the favourites change, but the add button's enabled
            // state is refreshed every time.
            if (key != builtFavorites)
            {
                builtFavorites = key;
                flow.Children.Clear();
                for (var index = 0; index < languages.Count; index++)
                {
                    var language = TranslationLanguage.Find(languages[index]);
                    var code = language.Code;
                    // The chip shows its 1-based position, e.g. the third favourite is labelled
                    // "3".
                    var chip = SettingsUi.Chip(language.Native, (index + 1).ToString(),
                        SettingsUi.ChipRemove("Remove " + language.Name + " from quick-switch languages", () => window.ApplySetting(c =>
                            c.TranslationFavorites = c.TranslationFavorites.Where(x => x != code).ToList())));
                    AutomationProperties.SetAutomationId(chip, "TranslationFavorite" + (index + 1));
                    SettingsUi.AddToFlow(flow, chip);
                }
                SettingsUi.AddToFlow(flow, add);
            }
            // Once the list reaches the limit, no further language can be added.
            add.IsEnabled = languages.Count < Settings.TranslationFavoriteLimit;
        }

        internal void RefreshAltShortcutNotes()
        {
            var state = window.controller.Settings;
            notes.Text = state.HoldToTalkOnly
                ? "Turn off Hold to speak in General to use double-press."
                : state.DoubleTapTranslates
                    ? "Once you are speaking, press " + state.ShortcutLabel + " once to finish."
                    : "Turn on double-press to use this gesture. You can also start translation from the tray menu and press " + state.ShortcutLabel + " to finish.";
        }
    }

    // MARK: - Updates

    private sealed partial class UpdateSettings
    {
        public MainWindow window = null!;
        public Border steps = null!;
        public PortalButton toggle = null!;

        internal void Restart() => window.updater?.RestartAsync();
        internal void Download() => window.updater?.DownloadAsync();
        internal void CancelDownload() => window.updater?.CancelDownload();
        internal void Check() => window.updater?.CheckAsync(true);

        internal void OpenDownloadPage()
        {
            try { window.uiActions.OpenUrl(ReleaseInfo.Load().DownloadUrl); }
            catch (Exception browser) { window.ShowToast(SettingsError(browser)); }
        }
        internal bool UpdateConfigured() => window.updater?.IsConfigured ?? false;
    }
}
