/*
 * Nested helpers for the settings sections. Each holds its section's controls and reaches the
 * shared window state through `window`: the controller's settings and busy flag, `uiActions`,
 * `syncingSettings` and `busyActions`. The refresh methods redraw a section from the live
 * settings. The handlers write changes back or call out to Windows, the microphone test or the
 * updater.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ValriNor.Core;

namespace ValriNor.Views;

// The settings sections' own state and handlers.
public sealed partial class MainWindow : Window
{
    // MARK: - Shortcut / start-with-Windows bindings

    private sealed class ShortcutSettings
    {
        public TextBlock keys = null!;
        public MainWindow window = null!;
        public PortalButton change = null!;
        public TextBlock translateHint = null!;
        /// <summary>
        /// The last startup value that was read or written successfully. A failed write restores
        /// the switch to this value.
        /// </summary>
        public bool startupSaved;
        public PortalSwitch startup = null!;
        public SettingsStatusText startupError = null!;
        /// <summary>
        /// While true, StartupChanged returns at once, so a switch change made during a pending
        /// operation starts no second write.
        /// </summary>
        public bool startupBusy;

        internal void RefreshShortcutLabel()
        {
            keys.Text = window.controller.Settings.ShortcutLabel;
            change.IsEnabled = !window.controller.IsBusy;
        }
        internal void RefreshTranslateHint()
        {
            translateHint.Text = window.LanguageHint() + ".";
        }
        internal bool StartupIdle() => !window.controller.IsBusy;

        /// <summary>
        /// On success, the read value is both recorded and shown, and the switch is enabled. On
        /// failure, only the error text is set, and the switch keeps whatever enabled state it had.
        /// The busy flag is cleared either way.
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
            finally { startupBusy = false; }
        }

        /// <summary>
        /// The intended value is taken before the switch is disabled. While the write runs,
        /// `busyActions` is raised. RefreshStatus runs last in finally, so the status sees the
        /// count back down even after a failure.
        /// </summary>
        internal async void StartupChanged(object sender, RoutedEventArgs args)
        {
            if (startupBusy) { return; }
            var on = startup.IsChecked == true;
            startupBusy = true;
            startup.IsEnabled = false;
            window.busyActions++;
            try { await window.uiActions.SetStartup(on); startupSaved = on; startupError.Text = ""; }
            catch (Exception error) { startup.IsChecked = startupSaved; startupError.Text = SettingsError(error); }
            finally { startupBusy = false; startup.IsEnabled = true; window.busyActions--; window.RefreshStatus(); }
        }

        internal void ThemeChanged(object value)
        {
            // The theme is applied only outside syncing, and only when the saved settings already
            // hold the chosen value. A value that differs from the saved theme is ignored here.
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
            // The key is the codes joined by commas, so ["en","de"] gives "en,de". The chips are
            // rebuilt only when the list or its order changes.
            if (key == builtLanguages) { return; }
            builtLanguages = key;
            flow.Children.Clear();
            foreach (var code in languages) { SettingsUi.AddToFlow(flow, SettingsUi.Chip(LanguageName(code), null, null)); }
            // The edit button is re-added after the chips, so it always ends the flow.
            SettingsUi.AddToFlow(flow, edit);
            AutomationProperties.SetItemStatus(edit, SettingsLanguageSummary(languages));
        }

        internal void RefreshRewriteOutput()
        {
            SettingsUi.SetRewriteExample(output, exampleNote, window.controller.Settings.Mode);
        }

        /// <summary>
        /// Only the first item of the pair is compared with the saved microphone.
        /// </summary>
        internal bool IsSavedMicrophone((string, string) device) => device.Item1 == savedMic;
        internal void MicChanged(object value)
        {
            // A new selection restarts the test only while a test is already running.
            if (!window.syncingSettings && window.micTest != null) { window.StartMicrophoneTestAsync((string)value); }
        }
        internal bool MicIdle() => !window.controller.IsBusy;
        internal void TestMicrophone()
        {
            // Acts as a toggle: a running test is stopped, otherwise a test starts on the saved
            // microphone.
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
            // A new menu is built on each call, so its items reflect the current favourites.
            var menu = new ContextMenu { PlacementTarget = add, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, HorizontalOffset = -12 };
            window.FillFavoriteAdd(menu);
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
            // The chips are rebuilt only when the favourites change, but the add button's enabled
            // state is recomputed on every call.
            if (key != builtFavorites)
            {
                builtFavorites = key;
                flow.Children.Clear();
                for (var index = 0; index < languages.Count; index++)
                {
                    var language = TranslationLanguage.Find(languages[index]);
                    var code = language.Code;
                    // Each chip shows the native name and its 1-based position. The remove action
                    // filters by the captured code, not the index, so it still targets the right
                    // language after a reorder.
                    var chip = SettingsUi.Chip(language.Native, (index + 1).ToString(),
                        SettingsUi.ChipRemove("Remove " + language.Name + " from quick-switch languages", () => window.ApplySetting(c =>
                            c.TranslationFavorites = c.TranslationFavorites.Where(x => x != code).ToList())));
                    AutomationProperties.SetAutomationId(chip, "TranslationFavorite" + (index + 1));
                    SettingsUi.AddToFlow(flow, chip);
                }
                SettingsUi.AddToFlow(flow, add);
            }
            // The add button is disabled once the count reaches the limit.
            add.IsEnabled = languages.Count < Settings.TranslationFavoriteLimit;
        }

        internal void RefreshAltShortcutNotes()
        {
            notes.Text = window.TranslationSummary();
        }
    }

    // MARK: - Updates

    private sealed partial class UpdateSettings
    {
        public MainWindow window = null!;
        public Border steps = null!;
        public PortalButton toggle = null!;

        /// <summary>
        /// Each update action does nothing when there is no updater. The returned tasks are not
        /// awaited.
        /// </summary>
        internal void Restart() => window.updater?.RestartAsync();
        internal void Download() => window.updater?.DownloadAsync();
        internal void CancelDownload() => window.updater?.CancelDownload();
        internal void Check() => window.updater?.CheckAsync(true);

        internal void OpenDownloadPage()
        {
            // A failure to load the release info or to open the link becomes a toast.
            try { window.uiActions.OpenUrl(ReleaseInfo.Load().DownloadUrl); }
            catch (Exception error) { window.ShowToast(SettingsError(error)); }
        }
        internal bool UpdateConfigured() => window.updater?.IsConfigured ?? false;
    }
}
