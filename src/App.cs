/*
 * Runs the desktop application's lifetime. Startup allows one instance per session through a named
 * mutex, and a later launch signals the running one through a named auto-reset event. It then
 * builds the dictation controller, windows, updater, tray icon and system-event hooks, and wires
 * their change and notice events together. Tray items, power, session and preference events, and
 * the update installer all reach the controller and windows on the UI dispatcher. Quitting goes
 * through one path that confirms discarding work, may turn into an update restart, then tears
 * components down in a fixed order. A fixture constructor skips startup so objects can be injected
 * through BindUiFixture.
 */
using ValriNor.Core;
using ValriNor.Views;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace ValriNor;

public partial class App : Application
{
    /// <summary>
    /// When true, OnStartup returns at once and the collaborators can only be attached through
    /// BindUiFixture.
    /// </summary>
    private readonly bool fixture;
    /// <summary>
    /// Owned for the whole process so later launches in the same session see it already exists;
    /// released in OnExit.
    /// </summary>
    private Mutex? instance;
    private EventWaitHandle? activation;
    private System.Windows.Forms.NotifyIcon? tray;
    private DictationController? controller;
    private MainWindow? hub;
    private OverlayWindow? overlay;
    private OnboardingWindow? onboarding;
    /// <summary>
    /// Set once by QuitAsync; after that, QuitAsync, ResetAppAsync and InstallUpdateAsync return
    /// early and the activation loop stops.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// True while an installer is being launched; QuitAsync then skips the automatic restart check
    /// and leaves the updater undisposed.
    /// </summary>
    private bool preparingUpdate;
    private AppUpdater? updater;
    private DispatcherTimer? updateTimer;
    private ValriNor.Platform.WindowsNetworkPath? networkPath;
    private UiLeafActions uiActions = new();
    public App() : this(false) { }
    public App(bool fixture) => this.fixture = fixture;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (fixture) return;
        base.OnStartup(e);
        // The "Local\" prefix scopes the name to the current session; created is false when
        // another process there already holds it.
        instance = new(true, "Local\\ValriNor.Windows", out var created);
        if (!created)
        {
            // Wakes the running instance so it shows its window. If that instance has not created
            // the event yet, the exception is swallowed and this launch just shuts down.
            try { EventWaitHandle.OpenExisting("Local\\ValriNor.Activate").Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown(); return;
        }
        activation = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ValriNor.Activate");
        // Each Set releases exactly one WaitOne because the event auto-resets. QuitAsync sets
        // exiting before it signals, so that last wake ends the loop without showing the hub.
        _ = Task.Run(() =>
        {
            while (!exiting)
            {
                activation.WaitOne();
                if (!exiting)
                    Dispatcher.BeginInvoke(ShowHub);
            }
        });

        var storage = new Storage();
        var keys = new KeyStore(storage);
        var settings = storage.ReadSettings();
        RecordingArchive.PruneCompleted(storage, DateTimeOffset.UtcNow);
        // Marking the exception handled keeps the app running. The failure is recorded and
        // reported in the setup window if it is showing, otherwise in the hub.
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            storage.RecordUiFailure(args.Exception);
            if (onboarding?.IsVisible == true)
                onboarding.ShowUiError("That action couldn’t finish. Try again, or close and reopen Typer. Your recordings are still saved.");
            else hub?.ShowNotice("That action couldn’t finish. Try again, or close and reopen Typer. Your recordings are still saved.");
        };
        ApplyTheme(settings.Theme);
        // SetupRequired is taken from the stored settings at this point; the tray's start items
        // send the user to setup while it is set.
        controller = new DictationController(storage, keys, settings)
        {
            SetupRequired = !settings.OnboardingComplete,
        };
        // Availability changes are posted to the dispatcher before they reach the controller, so
        // the controller handles them on the UI thread.
        networkPath = new ValriNor.Platform.WindowsNetworkPath(available =>
            Dispatcher.BeginInvoke(() => controller?.HandleNetworkAvailability(available)));
        networkPath.Start();
        // The context callback reads live state each time it runs: busy if the controller, hub or
        // setup window has work in flight, whether dictation can be dismissed, whether update
        // settings or setup are on screen, and whether the hub has unsaved changes.
        updater = new AppUpdater(storage, ReleaseInfo.Load(), () => controller.Settings, () => new UpdateState.Context(controller.IsBusy || controller.HasBackgroundOperations || hub?.HasActiveUiOperation == true || onboarding?.HasActiveOperation == true, controller.CanDismiss, hub?.UpdateSettingsVisible == true || onboarding?.IsVisible == true, hub?.HasUnsavedChanges == true));
        hub = new MainWindow(controller, storage, keys, updater, uiActions);
        overlay = new OverlayWindow(controller);
        overlay.TypingHelpRequested += () => { ShowHub(); hub.OpenTypingHelp(); };
        overlay.SettingsRequested += () => { ShowHub(); hub.OpenConnection(); };
        // Installers found by the updater are handed to InstallUpdateAsync, which launches them
        // and quits.
        updater.Install = InstallUpdateAsync;
        onboarding = new OnboardingWindow(controller, () => { ShowHub(); hub.Navigate("Home"); }, keys: keys) { Actions = uiActions };
        onboarding.ExitRequested += async () => await QuitAsync();
        hub.SetupRequested += ShowOnboarding;
        updater.Changed += () => hub.RefreshStatus();
        // Ticks the updater once a second at background priority on this dispatcher; QuitAsync
        // stops it before teardown.
        updateTimer = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => updater.Tick(), Dispatcher);
        updateTimer.Start();
        MainWindow = hub;
        // Controller changes refresh both the hub and the overlay, and controller notices are
        // shown in both.
        controller.Changed += () => { hub.RefreshStatus(); overlay.RefreshState(); };
        controller.Notice += message => { hub.ShowNotice(message); overlay.ShowNotice(message); };
        tray = new()
        {
            Text = "ValriNor",
            Icon = new System.Drawing.Icon(GetResourceStream(new("pack://application:,,,/ValriNor;component/Assets/ValriNor.ico")).Stream),
            Visible = true
        };
        tray.DoubleClick += (_, _) => ShowHub();
        tray.ContextMenuStrip = CreateTrayMenu();
        // Global shortcuts are connected only after every controller event above is subscribed.
        controller.Shortcuts.Connect();
        SystemEvents.PowerModeChanged += PowerChanged;
        SystemEvents.SessionSwitch += SessionChanged;
        SystemEvents.UserPreferenceChanged += PreferenceChanged;
        // A first run opens setup; with "--background" the app starts with only the tray icon and
        // the hub stays hidden.
        if (!settings.OnboardingComplete) ShowOnboarding();
        else if (!e.Args.Contains("--background")) ShowHub();
        // Not awaited, so startup finishes while the updater starts.
        updater.StartAsync();
        // A storage warning goes to whichever window is in front, matching the unhandled-exception
        // handler.
        if (storage.Warning != null)
        {
            if (onboarding.IsVisible) onboarding.ShowUiError(storage.Warning);
            else hub.ShowNotice(storage.Warning);
        }
    }

    /// <summary>
    /// Captures the controller, hub and updater when the menu is built and throws if any is
    /// missing, so it must run after startup wiring or BindUiFixture. Both start items open setup
    /// instead while setup is required, and show any exception as a hub notice.
    /// </summary>
    public System.Windows.Forms.ContextMenuStrip CreateTrayMenu()
    {
        var controller = this.controller ?? throw new InvalidOperationException("No dictation controller is attached.");
        var hub = this.hub ?? throw new InvalidOperationException("No main window is attached.");
        var updater = this.updater ?? throw new InvalidOperationException("No updater is attached.");
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open ValriNor", null, (_, _) => ShowHub());
        menu.Items.Add("Settings", null, (_, _) => { ShowHub(); hub.Navigate("Preferences"); });
        menu.Items.Add("Check setup", null, (_, _) => ShowOnboarding());
        menu.Items.Add("Saved recordings", null, (_, _) => { ShowHub(); hub.Navigate("Saved recordings"); });
        menu.Items.Add("Start dictation", null, async (_, _) => { try { if (controller.SetupRequired) ShowOnboarding(); else await controller.StartAsync(false); } catch (Exception ex) { hub.ShowNotice(ex.Message); } });
        menu.Items.Add("Start translation", null, async (_, _) => { try { if (controller.SetupRequired) ShowOnboarding(); else await controller.StartAsync(true); } catch (Exception ex) { hub.ShowNotice(ex.Message); } });
        menu.Items.Add("Paste last dictation", null, async (_, _) => await controller.PasteLastAsync());
        menu.Items.Add("Check for updates", null, async (_, _) => { ShowHub(); await updater.CheckAsync(true); });
        menu.Items.Add("Restart to update", null, async (_, _) => await updater.RestartAsync());
        menu.Items.Add("Cancel dictation", null, (_, _) => controller.Cancel());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Quit ValriNor", null, async (_, _) => await QuitAsync());
        return menu;
    }

    public void BindUiFixture(DictationController controller, MainWindow hub, AppUpdater updater,
        OnboardingWindow onboarding, UiLeafActions actions)
    {
        // Allowed only on a fixture application and only once; a second call finds the controller
        // already set and throws.
        if (!fixture || this.controller is not null) throw new InvalidOperationException(
            "Private fixture objects require an unused fixture application.");
        this.controller = controller; this.hub = hub; this.updater = updater; this.onboarding = onboarding;
        uiActions = actions;
    }

    public void ShowHub()
    {
        // While onboarding is incomplete the hub is never shown and setup opens instead; with no
        // controller this check is skipped.
        if (controller?.Settings.OnboardingComplete == false) { ShowOnboarding(); return; }
        if (hub is not { } windowHub) return;
        windowHub.Show();
        if (windowHub.WindowState == WindowState.Minimized) windowHub.WindowState = WindowState.Normal;
        windowHub.Activate();
    }

    private void ShowOnboarding()
    {
        if (onboarding is null || controller is null) return;
        // Setup will not open over a running dictation unless it is already open. The hub is
        // hidden so only the setup window is on screen.
        if (controller.IsBusy && !onboarding.IsVisible)
        {
            hub?.ShowNotice("Finish or cancel this dictation before checking setup.");
            return;
        }
        hub?.Hide();
        onboarding.Show();
        if (onboarding.WindowState == WindowState.Minimized) onboarding.WindowState = WindowState.Normal;
        onboarding.Activate();
    }

    private void PreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // The handler is posted to the dispatcher before touching resources. The theme is re-read
        // from settings so a "System" theme follows the OS change.
        Dispatcher.BeginInvoke(() =>
        {
            if (controller != null) ApplyTheme(controller.Settings.Theme);
            // Preferences live inside each window, so the refresh has to go to
            // every open surface — the setup window included — or it keeps the
            // colours it was built with.
            foreach (Window window in Windows)
                if (window is Views.MainWindow or Views.OnboardingWindow)
                    Views.WindowsUsability.Refresh(window);
        });
    }

    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Suspend stops a recording in progress; resume lets the controller handle the wake.
        if (e.Mode == PowerModes.Suspend)
            Dispatcher.BeginInvoke(async () => { if (controller?.IsRecording == true) await controller.StopAsync(); });
        else if (e.Mode == PowerModes.Resume)
            Dispatcher.BeginInvoke(() => controller?.HandleSystemWake());
    }

    private void SessionChanged(object? sender, SessionSwitchEventArgs e)
    {
        // Locking the session is treated like suspend and unlocking like resume.
        if (e.Reason == SessionSwitchReason.SessionLock)
            Dispatcher.BeginInvoke(async () => { if (controller?.IsRecording == true) await controller.StopAsync(); });
        else if (e.Reason == SessionSwitchReason.SessionUnlock)
            Dispatcher.BeginInvoke(() => controller?.HandleSystemWake());
    }

    private async Task<bool> InstallUpdateAsync(string path)
    {
        // Nothing is installed once quitting has begun, or unless the updater's recheck returns
        // true.
        if (exiting || updater?.RecheckInstallation() != true) return false;
        // On Windows the old process must leave before Setup replaces it. EXE
        // maintenance passes the quiet and post-update arguments directly.
        preparingUpdate = true;
        // The hub is disabled and the controller marked as updating before the installer starts,
        // so no new work begins during handover.
        if (hub != null) hub.IsEnabled = false;
        if (controller != null) controller.Updating = true;
        try
        {
            var start = new ProcessStartInfo(path) { UseShellExecute = true };
            // The installer gets quiet, restart and this process id arguments, so it can wait for
            // this process to leave before replacing files.
            start.ArgumentList.Add("/S");
            start.ArgumentList.Add("/UPDATEPID=" + Environment.ProcessId);
            start.ArgumentList.Add("/RESTART");
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("The verified installer could not start.");
            // Because preparingUpdate is set, this quit skips the automatic restart and keeps the
            // updater alive.
            await QuitAsync();
            return true;
        }
        catch
        {
            // If the installer fails to start, the hub and controller are restored and the
            // exception goes back to the updater.
            preparingUpdate = false;
            if (hub != null) hub.IsEnabled = true;
            if (controller != null) controller.Updating = false;
            throw;
        }
    }

    public async Task ResetAppAsync(Storage? storage)
    {
        if (exiting || preparingUpdate || controller is null || hub is null) return;
        // Checked again after the dialog because dictation, sign-in or a microphone check can
        // start while confirmation is open.
        if (BusyForAppAction()) { hub.ShowNotice("Finish or cancel dictation, account sign-in and microphone checks before resetting."); return; }
        if (!uiActions.ConfirmReset(ProductDesign.Copy("resetConfirmation"), ProductDesign.Copy("resetConfirmationTitle")))
            return;
        if (BusyForAppAction()) { hub.ShowNotice("Finish or cancel dictation, account sign-in and microphone checks before resetting."); return; }
        // Passing storage skips the unsaved-changes prompt and the update restart, and wipes local
        // data after teardown.
        await QuitAsync(storage);
    }

    public Task QuitAsync() => QuitAsync(null);

    private async Task QuitAsync(Storage? resetStorage)
    {
        if (exiting) return;
        // The unsaved-changes prompt applies only to a plain quit, not to a reset.
        if (resetStorage is null && hub?.HasUnsavedChanges == true && !uiActions.Confirm("Discard your unsaved changes and quit?", "Unsaved changes"))
            return;
        // With automatic checking and downloading both on and a restart available, quitting
        // becomes a restart into the update. If that restart already drove quitting and set
        // exiting, this call stops; otherwise the normal quit continues.
        if (resetStorage is null && !preparingUpdate && (updater?.CanRestart ?? false)
            && controller?.Settings.AutomaticallyCheckForUpdates == true && controller.Settings.AutomaticallyDownloadUpdates)
        {
            await updater.RestartAsync();
            if (exiting) return;
        }
        // Pending dictation work needs confirmation; captured audio is kept for recovery.
        if (controller?.HasDictationWork == true
            && !uiActions.Confirm("Quit and keep captured audio for recovery? Processing will stop.", "Quit ValriNor"))
            return;
        // Set before any teardown so re-entrant quits and the activation loop stop at once.
        exiting = true;
        if (hub is not null) hub.IsEnabled = false;
        if (controller is not null) controller.Updating = true;
        updateTimer?.Stop();
        // Wakes the activation loop so its thread sees exiting and ends.
        activation?.Set();
        // Setup closes first, then the controller and updater are disposed, before the tray,
        // overlay and hub go away.
        if (onboarding is not null) await onboarding.CloseForExitAsync();
        if (controller is not null) await controller.DisposeAsync();
        if (updater is not null && !preparingUpdate) await updater.DisposeAsync();
        tray?.Dispose();
        overlay?.Close();
        hub?.AllowClose();
        // Local data is wiped only after everything using it is disposed. An IO or access failure
        // is shown, but shutdown still proceeds.
        if (resetStorage != null)
        {
            try { resetStorage.ResetLocalData(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MessageBox.Show(ProductDesign.Copy("resetFailureBody") + " " + ex.Message, ProductDesign.Copy("resetFailureTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        uiActions.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional calls cover the second-instance path, where startup stopped before
        // these objects existed.
        networkPath?.Dispose();
        SystemEvents.PowerModeChanged -= PowerChanged;
        SystemEvents.SessionSwitch -= SessionChanged;
        SystemEvents.UserPreferenceChanged -= PreferenceChanged;
        tray?.Dispose();
        instance?.Dispose();
        activation?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Assumes the controller is attached; ResetAppAsync checks this before calling. Choosing a
    /// shortcut also counts as busy.
    /// </summary>
    private bool BusyForAppAction() => controller!.IsBusy || controller.HasBackgroundOperations
        || controller.CanDismiss || hub?.HasActiveUiOperation == true
        || onboarding?.HasActiveOperation == true || controller.Shortcuts.ChoosingShortcut;
    public void ApplyTheme(string theme)
    {
        Resources["HubFont"] = ProductDesign.Font;
        Resources["HubBodySize"] = ProductDesign.Metric("bodySize");
        Resources["HubRadius"] = new CornerRadius(ProductDesign.Metric("radius"));
        // Dark when the theme is "Dark", or "System" and the registry value is 0. A missing or
        // non-integer value becomes 1, meaning light: "System" with 0 gives dark, "System" with no
        // value gives light.
        var dark = theme == "Dark" || (theme == "System" && (Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        "AppsUseLightTheme", 1) as int? ?? 1) == 0);
        // High contrast overrides both schemes with ThemeMode.None and passes the flag to the
        // Portal resources.
        ThemeMode = SystemParameters.HighContrast ? ThemeMode.None : dark ? ThemeMode.Dark : ThemeMode.Light;
        Views.Portal.Apply(Resources, dark, SystemParameters.HighContrast);
        Views.PortalControls.PublishResources(Resources, dark, SystemParameters.HighContrast);
        // In high contrast, the named brushes are set to system colours after the Portal resources
        // are published, so these values are the ones that remain.
        if (SystemParameters.HighContrast)
        {
            foreach (var key in new[] { "PageBrush", "CardBrush", "RailBrush" })
                Resources[key] = SystemColors.WindowBrush;
            foreach (var key in new[] { "InkBrush", "BodyBrush", "MutedBrush", "WarningBrush", "DangerBrush" })
                Resources[key] = SystemColors.WindowTextBrush;
            foreach (var key in new[] { "LineBrush", "CardLineBrush", "FieldLineBrush" })
                Resources[key] = SystemColors.WindowTextBrush;
            Resources["SelectedBrush"] = SystemColors.HighlightBrush;
            Resources["SelectedTextBrush"] = SystemColors.HighlightTextBrush;
            Resources["AccentBrush"] = SystemColors.HighlightBrush;
            Resources["ActionBrush"] = SystemColors.HighlightBrush;
            Resources["ActionTextBrush"] = SystemColors.HighlightTextBrush;
            Resources["HoverBrush"] = SystemColors.WindowBrush;
            Resources["SoftAccentBrush"] = SystemColors.WindowBrush;
            Resources["HelperBrush"] = SystemColors.WindowTextBrush;
            Resources["SwitchThumbBrush"] = SystemColors.WindowBrush;
        }
        else
        {
            // Otherwise each brush key takes its design token in the current scheme; MutedBrush
            // shares the body token.
            foreach (var (key, token) in new Dictionary<string, string>
            {
                ["PageBrush"] = "cream", ["RailBrush"] = "rail", ["CardBrush"] = "card",
                ["InkBrush"] = "ink", ["BodyBrush"] = "body", ["MutedBrush"] = "body",
                ["LineBrush"] = "line2", ["CardLineBrush"] = "line", ["FieldLineBrush"] = "field",
                ["AccentBrush"] = "green", ["WarningBrush"] = "amber",
                ["ActionBrush"] = "buttonGreen", ["SelectedBrush"] = "selection",
                ["SelectedTextBrush"] = "ink", ["HoverBrush"] = "hover", ["SoftAccentBrush"] = "greenSoft", ["HelperBrush"] = "eyebrow"
            })
                Resources[key] = ProductDesign.Brush(token, dark);
            Resources["DangerBrush"] = ProductDesign.Brush("flag", dark);
            // Text on saturated fills (filled buttons, the switch thumb, the
            // record mark) is constant white in both schemes.
            Resources["ActionTextBrush"] = System.Windows.Media.Brushes.White;
            Resources["SwitchThumbBrush"] = System.Windows.Media.Brushes.White;
        }
    }
}
