using System.ComponentModel;
using System.Diagnostics;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;
using ValriNor.Platform;
using ValriNor.Providers;

namespace ValriNor.Views;

/// <summary>The handlers the settings sections call: General, Dictation, Translation, Account and About.</summary>
public sealed partial class MainWindow
{
    // MARK: General

    /// <summary>The one line on double-press translation, without a closing stop.</summary>
    private string LanguageHint()
    {
        var settings = controller.Settings;
        return "Double-press " + settings.ShortcutLabel + " quickly to translate into "
            + TranslationLanguage.Find(settings.TranslationLanguage).Name;
    }

    /// <summary>Plays the start sound, then the stop sound a moment later.</summary>
    private void PreviewSound()
    {
        previewTimer?.Stop();
        previewTimer = null;
        previewPlayer?.Stop();
        if (!PlayPreview("start")) { RefreshStatus(); return; }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.8) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (previewTimer != timer) return;
            previewTimer = null;
            PlayPreview("stop");
            RefreshStatus();
        };
        previewTimer = timer;
        timer.Start();
        RefreshStatus();
    }

    private bool PlayPreview(string kind)
    {
        try
        {
            previewPlayer = new SoundPlayer(SoundPath(kind));
            previewPlayer.Play();
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            ShowToast("The sound couldn’t be played.");
            return false;
        }
    }

    // MARK: Dictation · microphone test

    private bool testingMic => micTest is not null;

    private void StopMicTest()
    {
        if (micTest is not null) StopMicrophoneTestAsync();
    }

    /// <summary>
    /// Opens the chosen microphone and shows its level on the meter until stopped, a dictation
    /// starts, or 15 seconds pass.
    /// </summary>
    private async Task StartMicrophoneTestAsync(string deviceId)
    {
        if (micTest is not null) _ = StopMicrophoneTestAsync();
        var request = ++micTestRequest;
        if (micTestStop is { } stopping) await stopping;
        // A later start or a stop made while this one waited wins.
        if (request != micTestRequest || controller.IsBusy) { RefreshStatus(); return; }
        var capture = uiActions.CreateMicrophone();
        micTest = capture;
        micTestHeard = false;
        capture.Level += level => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (micTest != capture) return;
            if (settingsMicMeter is not null && micTestBars is not null) SettingsUi.ShowLevel(settingsMicMeter, micTestBars, level);
            if (level >= AudioCapture.AudibleLevel && !micTestHeard)
            {
                micTestHeard = true;
                if (micTestStatus is not null) micTestStatus.Text = "ValriNor can hear you.";
            }
        }));
        capture.Failed += error => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (micTest != capture) return;
            if (micTestStatus is not null) micTestStatus.Text = WindowsUsability.MicrophoneError(error);
            StopMicrophoneTestAsync();
        }));
        try
        {
            capture.Start(deviceId, controller.Settings.SampleRate);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException or UnauthorizedAccessException or IOException)
        {
            micTest = null;
            if (micTestStatus is not null) micTestStatus.Text = WindowsUsability.MicrophoneError(ex);
            await capture.DisposeAsync();
            RefreshStatus();
            return;
        }
        if (micTestStatus is not null) micTestStatus.Text = "Speak now…";
        if (settingsMicMeter is not null) settingsMicMeter.Visibility = Visibility.Visible;
        if (micTestButton is not null) SettingsUi.Retitle(micTestButton, "Stop test");
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (micTest != capture) return;
            if (!micTestHeard && micTestStatus is not null)
                micTestStatus.Text = "No sound reached ValriNor. Check the input above and Windows microphone access.";
            StopMicrophoneTestAsync();
        };
        micTestTimer = timer;
        timer.Start();
        RefreshStatus();
    }

    /// <summary>Stops the test; the returned task ends once the microphone is released.</summary>
    private Task StopMicrophoneTestAsync()
    {
        micTestRequest++;
        micTestTimer?.Stop();
        micTestTimer = null;
        var capture = micTest;
        if (capture is null) return micTestStop ?? Task.CompletedTask;
        micTest = null;
        micTestStop = Release(capture);
        if (settingsMicMeter is not null && micTestBars is not null) SettingsUi.ShowLevel(settingsMicMeter, micTestBars, 0);
        if (settingsMicMeter is not null) settingsMicMeter.Visibility = Visibility.Collapsed;
        if (micTestButton is not null) SettingsUi.Retitle(micTestButton, "Test microphone");
        RefreshStatus();
        return micTestStop;

        static async Task Release(IAudioCapture capture)
        {
            try { await capture.StopAsync(); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException or IOException) { }
            finally { await capture.DisposeAsync(); }
        }
    }

    // MARK: Translation

    /// <summary>Fills the add menu with the languages not yet favourites; false when none can be added.</summary>
    private bool FillFavoriteAdd(ContextMenu menu)
    {
        menu.Items.Clear();
        var favorites = controller.Settings.TranslationFavorites;
        // Lists only languages not already favourites; the appended list is normalised before
        // being stored.
        foreach (var language in TranslationLanguage.All.Where(l => !favorites.Contains(l.Code)))
        {
            var code = language.Code;
            menu.Items.Add(PortalControls.MenuEntry(language.Native + " · " + language.Name, () => ApplySetting(c =>
                c.TranslationFavorites = Settings.NormalizedTranslationFavorites(c.TranslationFavorites.Append(code))), null, false, false, true, null));
        }
        // Once the list reaches the limit, no further language can be added.
        return menu.Items.Count > 0 && favorites.Count < Settings.TranslationFavoriteLimit;
    }

    /// <summary>A favourite's chip, with a button that removes it from the list.</summary>
    private FrameworkElement FavoriteChip(Panel favorites, string code, string name) =>
        SettingsUi.Chip(name, null, SettingsUi.ChipRemove("Remove " + name + " from quick-switch languages", () => ApplySetting(c =>
            c.TranslationFavorites = c.TranslationFavorites.Where(x => x != code).ToList())));

    /// <summary>How double-press and the tray start translation, as the settings stand.</summary>
    private string TranslationSummary()
    {
        var settings = controller.Settings;
        return settings.HoldToTalkOnly
            ? "Turn off Hold to speak in General to use double-press."
            : settings.DoubleTapTranslates
                ? "Once you are speaking, press " + settings.ShortcutLabel + " once to finish."
                : "Turn on double-press to use this gesture. You can also start translation from the tray menu and press " + settings.ShortcutLabel + " to finish.";
    }

    // MARK: Account

    /// <summary>After the card's sign-in, switch or sign-out: providers, status and the form follow.</summary>
    private Task CompleteSignedOutAccountActionAsync(SignedOutAccountKind kind, CancellationToken token)
    {
        if (!token.IsCancellationRequested)
        {
            controller.RetryProviders();
            controller.ClearStatus();
        }
        SyncSettings();
        RefreshStatus();
        return Task.CompletedTask;
    }

    /// <summary>The colour token of the billing line: amber while unpaid or out of minutes.</summary>
    private static string BillingStatusToken(BillingUsage usage) =>
        !usage.Paid || usage.IncludedMinutes is { } included && usage.UsedMinutes >= included ? "amber" : "greenText";

    // MARK: About & help

    /// <summary>"Check my account": the connection settings, with the personal keys shown.</summary>
    private void CheckPersonalKeys() => OpenConnection();

    /// <summary>Shows the newest saved recording in File Explorer.</summary>
    private void OpenLatestRecordingInFolder()
    {
        try
        {
            var latest = RecordingArchive.List(storage).OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
            if (latest is null) { ShowToast("There are no saved recordings."); return; }
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + latest + "\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            ShowToast("File Explorer could not be opened.");
        }
    }

    /// <summary>Opens the product's page named in release.json, where support is reached.</summary>
    private void OpenSupport()
    {
        var url = ReleaseInfo.Load().DownloadUrl;
        if (url.Length == 0) { ShowToast("No support page is configured for this build. Copy app details and send them to your administrator."); return; }
        try { uiActions.OpenUrl(url); }
        catch (Exception ex) { ShowToast(SettingsError(ex)); }
    }

    /// <summary>Copies the version numbers support asks for; nothing else.</summary>
    private void CopySupportDetails()
    {
        var details = $"ValriNor {ReleaseInfo.DisplayVersion} ({ReleaseInfo.Version})" + Environment.NewLine
            + $"Windows {Environment.OSVersion.Version}" + Environment.NewLine
            + $".NET {Environment.Version}";
        CopyText(details, "App details copied.");
    }

    /// <summary>"Check setup" runs the setup checks again.</summary>
    private void StartReadinessCheck() => RequestSetup();
}
