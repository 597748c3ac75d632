/*
 * Builds two settings sections for the main window: an API key editor for one provider and an
 * account sign-in card. The key editor keeps a masked password box and a visible text field
 * mirrored through a shared flag. It tracks the last stored value in a draft and sends Save and
 * Verify through local functions that call Evaluate to recompute titles, enabled states and
 * labels. Verify saves first, checks the key against a settings snapshot and drops the result if
 * the key or address changed meanwhile. The account card signs in or out through the account
 * object, sharing busyActions, accountSignIn and controller.AccountChanging with the rest of the
 * window.
 */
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
        // draft.Saved holds the value last written to the key store, and every "unsaved", "Remove
        // key" and Save decision compares the entry text against it.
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
        // With no delay and a 32767 ms duration, the tooltip appears at once and stays open for
        // about 33 seconds.
        ToolTipService.SetInitialShowDelay(entry, 0);
        ToolTipService.SetShowDuration(entry, 32767);
        AutomationProperties.SetName(entry, title + " API key");
        // shown is the visible twin of the password box and starts collapsed until Show is
        // pressed; both begin with the stored key.
        var shown = new PortalField { Width = Double.NaN, MinWidth = 240, VerticalAlignment = VerticalAlignment.Center, ToolTip = entry.ToolTip, Text = draft.Saved, Visibility = Visibility.Collapsed };
        // Reaches through the field's decorator to its inner TextBox so the font matches the
        // password box, and so Enter and focus can be handled on it.
        var shownBox = (TextBox)((Decorator)shown.Child!).Child;
        shownBox.FontFamily = entry.FontFamily;
        shownBox.FontSize = entry.FontSize;
        AutomationProperties.SetName(shownBox, title + " API key, visible");
        // syncing stops the two-way mirror from echoing: while one field writes into the other,
        // the other's change handler sees the flag and does not write back.
        var syncing = false;

        var status = new SettingsStatusText();
        void ShowStatus(string text, bool ok)
        {
            status.Text = text;
            // Success uses the ink2 theme key and failure uses flag; a resource reference keeps
            // the colour following theme changes.
            status.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(ok ? "ink2" : "flag"));
        }
        var unsaved = new TextBlock { Text = "Unsaved changes", Style = Resource<Style>("SettingsSecondary"), Visibility = Visibility.Collapsed };
        var requiredLabel = new TextBlock { Text = "Required", Style = Resource<Style>("SettingsSecondary"), Visibility = required ? Visibility.Visible : Visibility.Collapsed };

        var verifying = false;
        PortalButton? save = null, verify = null;
        // Recomputes every derived state from three inputs: the entry text, draft.Saved and
        // verifying. save and verify are assigned before the first call at the end of the method,
        // so the null-forgiving uses hold.
        void Evaluate()
        {
            var pending = entry.Password != draft.Saved;
            // Hidden rather than Collapsed keeps the label's space reserved, so the row does not
            // shift as edits come and go.
            unsaved.Visibility = pending ? Visibility.Visible : Visibility.Hidden;
            requiredLabel.Visibility = required && draft.Saved.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, if a key is stored and the box is cleared, the button reads "Remove
            // key", because saving an empty value deletes the stored key.
            SettingsUi.Retitle(save!, entry.Password.Length == 0 && draft.Saved.Length > 0 ? "Remove key" : "Save");
            SettingsUi.Retitle(verify!, verifying ? "Verifying…" : "Verify");
            save!.IsEnabled = pending && !verifying;
            // This is the same 16-character minimum that Save enforces. Fifteen characters plus
            // surrounding spaces leaves Verify disabled.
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
        // Writing entry.Password raises PasswordChanged. EntryChanged then runs Evaluate, but
        // while syncing is still true it skips copying the text back.
        shown.TextChanged += (_, __) => { if (!syncing) { syncing = true; entry.Password = shown.Text; syncing = false; } };

        // Only openai and anthropic map to a base URL setting; any other provider returns its own
        // name, so its address never differs between snapshots.
        string addr(Settings settings)
        {
            return provider switch { "openai" => settings.OpenAIBaseUrl, "anthropic" => settings.AnthropicBaseUrl, _ => provider };
        }
        // This is true only when an address draft reader is registered for this provider and its
        // text differs from the saved address. In that case keys are blocked so they are never
        // stored or checked against an uncommitted address.
        bool addressChanged() => settingsAddressDrafts.TryGetValue(provider, out var read) && read() != addr(controller.Settings);
        bool Save()
        {
            if (addressChanged()) { ShowStatus("Save the address first, then save or check this key.", false); return false; }
            var value = entry.Password.Trim();
            // An empty value is accepted and means removal, while 1 to 15 characters are rejected.
            // For example, "abc" fails but "" deletes the key.
            if (value.Length > 0 && value.Length < 16) { ShowStatus("That is too short to be an API key", false); return false; }
            // Writing the trimmed text back makes the box show exactly what gets stored, and it
            // fires EntryChanged.
            if (value != entry.Password) { entry.Password = value; }
            // If the text already equals the stored value, nothing is written, and Save just
            // re-evaluates and reports success.
            if (value != draft.Saved)
            {
                // If the store fails, draft.Saved is left unchanged, so the entry still counts as
                // pending and Save stays enabled.
                try { keys.Set(provider, value); }
                catch (Exception e) when (e is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
                { ShowStatus("Could not save the key", false); return false; }
                draft.Saved = value;
                ShowStatus(value.Length == 0 ? "Key removed" : "Saved · ends with " + KeyTail(value), true);
                controller.RetryProviders();
            }
            Evaluate();
            RefreshStatus();
            return true;
        }
        async Task VerifyKey()
        {
            // Verify always saves first. A refused save aborts, and an empty stored key leaves
            // nothing to check.
            if (!Save()) { return; }
            var value = draft.Saved;
            if (value.Length == 0) { return; }
            // The snapshot fixes the settings used for the check, so an address edit made during
            // the await can be detected afterwards.
            var editable = controller.Settings.Snapshot();
            verifying = true;
            Evaluate();
            ShowStatus("Checking with " + title + "…", true);
            // busyActions counts in-flight operations for RefreshStatus, and the finally block
            // decrements it even when verification throws.
            busyActions++;
            RefreshStatus();
            try
            {
                // The call has no cancellation, so it runs to completion even if the user keeps
                // editing.
                await uiActions.VerifyProviderKey(keys, provider, value, editable, CancellationToken.None);
                // If the key was edited during the check, the result belongs to an old value and
                // is dropped silently; the finally block still clears verifying.
                if (entry.Password.Trim() != value) { return; }
                // This compares both the live saved address against the snapshot and any
                // uncommitted address draft.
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

        // Both buttons start disabled, and Evaluate enables them once their conditions hold.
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
        // revealed records which of the two fields is visible; only one is shown at a time.
        bool revealed = false;
        var hidden = new PortalField { Child = entry };
        var show = PortalControls.TextButton("Show", false, false);
        show.Click += (_, __) =>
        {
            revealed = !revealed;
            shown.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
            hidden.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
            SettingsUi.Retitle(show, revealed ? "Hide" : "Show");
            // Focus moves to whichever field just became visible, so typing continues without a
            // click.
            if (revealed) { shownBox.Focus(); } else { entry.Focus(); }
        };
        var paste = PortalControls.TextButton("Paste", false, false);
        AutomationProperties.SetName(paste, "Paste API key from clipboard");
        paste.ToolTip = "Paste your key beginning sk-…";
        paste.Click += (_, __) =>
        {
            // Clipboard access throws COMException while another process holds the clipboard, and
            // that case is reported as busy.
            try
            {
                // Clipboard may hold non-text.
                var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
                // Blank or non-text clipboard content leaves the entry untouched.
                if (text.Length == 0) { ShowStatus("The clipboard has no text on it", false); return; }
                // This goes through EntryChanged, which updates the mirror and buttons but does
                // not save the key.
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
        // The control is identified as "api-key-" plus the provider, giving one distinct entry per
        // provider.
        holder.Children.Add(SettingsUi.Control("api-key-" + provider, title, help, new UIElement[] { hidden, shown, paste, controls }));
        holder.Children.Add(new Border { Height = Sp(8) });
        holder.Children.Add(status);
        holder.Children.Add(new Border { Height = Sp(6) });
        holder.Children.Add(actions);
        AutomationProperties.SetName(status, title + " API key status");
        // Sets the initial label, title and enabled states now that save and verify exist.
        Evaluate();

        // Enter in either field saves instead of passing on; verification still needs the Verify
        // button.
        entry.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Save(); } };
        shownBox.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Save(); } };
    }

    // MARK: - Account

    private sealed class AccountControl
    {
        /// <summary>
        /// Refresh redraws the signed-in identity, and RefreshEnabled reapplies the controller's
        /// busy state to the buttons.
        /// </summary>
        public StackPanel Root = null!;
        public Action Refresh = null!, RefreshEnabled = null!;
    }

    private AccountControl BuildAccountControl(ValriNor.Providers.ExpertiseAccount account)
    {
        var status = new SettingsStatusText();
        // token names a theme brush key, defaulting to ink2; errors pass flag.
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
        // The avatar stacks a circle, an initial letter and a person icon, and RefreshAccount
        // shows either the letter or the icon.
        var person = Icon("person 24 regular", 18, "Accent", centered: false);
        var avatar = new Grid { Width = 32, Height = 32, Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center };
        avatar.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Brush("AccentSubtle") });
        avatar.Children.Add(initial);
        avatar.Children.Add(person);
        PortalControls.SetThemeBackground(avatar.Children[0], "AccentSubtle");

        var signIn = new PortalButton { Content = "Sign in…", Appearance = PortalButtonAppearance.Primary, VerticalAlignment = VerticalAlignment.Center };
        var switchAccount = new PortalButton { Content = "Sign in with another account", Appearance = PortalButtonAppearance.Secondary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        var signOut = new PortalButton { Content = "Sign out", Appearance = PortalButtonAppearance.Tertiary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        // Cancel acts on whichever sign-in source is currently pending; if none is pending it does
        // nothing.
        var cancel = SettingsUi.Title(new PortalButton { Content = "Cancel", Appearance = PortalButtonAppearance.Tertiary, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center }, () => accountSignIn?.Cancel());

        void RefreshAccount()
        {
            var signedIn = account.SignedIn;
            var accountEmail = signedIn ? account.Email : "";
            email.Text = signedIn ? accountEmail : "Not signed in";
            email.ToolTip = signedIn ? accountEmail : null;
            subtitle.Text = signedIn ? "Expertise account" : "Sign in or create an account to dictate. No provider API key is needed.";
            // The first character of the email is upper-cased, so an address starting with "j"
            // shows "J". An empty email shows no letter.
            initial.Text = signedIn && accountEmail.Length > 0 ? accountEmail[..1].ToUpperInvariant() : "";
            initial.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            person.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            signIn.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            switchAccount.Visibility = signOut.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
            // signInButton is repointed to whichever sign-in button is currently visible.
            signInButton = signedIn ? switchAccount : signIn;
        }
        void RefreshAccountEnabled()
        {
            // All account buttons are disabled while the controller is busy.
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
            // Any earlier attempt is cancelled first, so only one sign-in waits on the browser at
            // a time.
            accountSignIn?.Cancel();
            // The source is disposed when the method ends. Because the finally block clears
            // accountSignIn only if it still refers to this source, a newer attempt's source
            // survives.
            using var cancellation = new CancellationTokenSource();
            accountSignIn = cancellation;
            // AccountChanging is cleared straight after success so the later steps run with it
            // off, and it is cleared again in finally for failures.
            controller.AccountChanging = true;
            busyActions++;
            RefreshStatus();
            try
            {
                // The callback gets a URL and a code; the code is shown before the browser opens,
                // so the user can compare them.
                await account.SignInAsync((url, code) =>
                {
                    ShowPendingAccountSignIn(code);
                    openBrowser(url);
                }, cancellation.Token);
                controller.AccountChanging = false;
                // A successful sign-in switches settings away from personal keys.
                ApplySetting(c => c.UsePersonalKeys = false);
                ShowStatus("Connected to Expertise.", "ink2");
                RefreshAccount();
                ShowToast("Signed in as " + account.Email);
            }
            catch (Exception sign)
            {
                // Cancellation gets its own message. The return skips the onboarding check, but
                // finally still runs.
                ShowStatus(sign is OperationCanceledException ? "Sign-in cancelled. You can try again." : SettingsError(sign), "flag");
                return;
            }
            finally
            {
                controller.AccountChanging = false;
                if (ReferenceEquals(accountSignIn, cancellation)) { accountSignIn = null; }
                busyActions--;
                RefreshStatus();
            }
            // This is reached only after a successful sign-in, and asks for setup if onboarding is
            // unfinished.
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
                // Providers are retried so the controller picks up the signed-out state.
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
        // Both sign-in buttons share SignIn, so switching accounts is just a fresh sign-in.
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
        // The avatar docks left and the actions dock right. The undocked border defaults to left
        // as a spacer, and the text, added last, fills the remaining width.
        content.Children.Add(avatar); content.Children.Add(actions); content.Children.Add(new Border { Margin = new Thickness(11, 0, 11, 0) }); content.Children.Add(text);

        var root = new StackPanel { Orientation = Orientation.Vertical };
        root.Children.Add(content);
        root.Children.Add(status);
        AutomationProperties.SetName(status, "Expertise account status");
        // RefreshAccount is never called here, so the caller must invoke Refresh before the email
        // and buttons show real state.
        return new AccountControl { Root = root, Refresh = RefreshAccount, RefreshEnabled = RefreshAccountEnabled };
    }
}
