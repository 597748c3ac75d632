/*
 * Runs a five-step setup wizard: microphone access, a live microphone level check, a test of the
 * speaking keys, a practice dictation, and a summary. Go rebuilds the scrolling body for a step,
 * tells the controller how the shortcut should behave on that step, starts or stops the microphone
 * capture, and then calls Refresh. Refresh reads the controller's Setup records to set the status
 * line and to enable Continue or Finish. Controller events record new passes in Setup and refresh
 * the page, but only while the matching step is showing. Hiding the window calls Leave, which ends
 * every check. Closing the window only hides it, unless CloseForExitAsync set exiting first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Views;

/// <summary>
/// The setup wizard: microphone access, a live microphone check, the speaking keys, a practice
/// dictation into its own box, and a last summary. Each check is recorded in controller.Setup, so a
/// settings change that breaks a part is seen here as that part no longer passing.
/// </summary>
public sealed class OnboardingWindow : Window
{
    /// <summary>
    /// The header receives the step's enum number against this count, and the constructor starts it
    /// at 0 for Permissions.
    /// </summary>
    private const int Total = 5;
    /// <summary>
    /// The practice box gets this automation id, and PracticeDelivered counts a delivery only when
    /// its target carries this id in this process.
    /// </summary>
    private const string PracticeId = "TyperOnboardingPractice";

    private readonly DictationController controller;
    private readonly Action finished;
    private readonly KeyStore keys;
    private readonly HubHeader header;
    private readonly StackPanel body = new() { Margin = new(32, 12, 32, 12) };
    private readonly ScrollViewer scroller = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    private readonly TextBlock error = HubControls.Text("", 13, FontWeights.Medium, "DangerBrush");
    private readonly TextBlock status = HubControls.Text("", 14, FontWeights.Medium, "AccentBrush");
    private readonly PortalButton back, next, finish;
    private readonly HubMicMeter meter = HubControls.MicrophoneMeter();
    /// <summary>
    /// Key tiles built by ShortcutStep and cleared on every Go, so the key-down and verified
    /// updates reach only the shortcut step's tiles.
    /// </summary>
    private readonly List<HubKeyTile> tiles = [];
    /// <summary>
    /// The language summary line exists only on the microphone step; Go sets it to null first, so
    /// the language sheet's callback updates it only while it is shown.
    /// </summary>
    private TextBlock? languages;
    private OnboardingStep step;
    /// <summary>
    /// The open microphone check, or null; callbacks compare against it by reference so a stopped
    /// capture cannot change the page.
    /// </summary>
    private IAudioCapture? capture;
    /// <summary>
    /// Starts completed, so HasActiveOperation is false and CloseForExitAsync awaits nothing when
    /// no check ever ran.
    /// </summary>
    private Task stopping = Task.CompletedTask;
    /// <summary>
    /// Set only by CloseForExitAsync, so that OnClosing lets a real close through instead of
    /// turning it into a hide.
    /// </summary>
    private bool exiting;

    /// <summary>Raised when the user closes the wizard before setup was ever finished.</summary>
    public event Action? ExitRequested;

    public OnboardingWindow(DictationController controller, Action finished, KeyStore keys)
    {
        this.controller = controller;
        this.finished = finished;
        this.keys = keys;
        Title = ProductDesign.Name + " setup";
        Width = 720;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "PageBrush");
        header = HubControls.Header(0, Total, StepTitle(OnboardingStep.Permissions));
        // Back and Continue step through the enum by arithmetic; Refresh hides Back on Permissions
        // and Continue on Ready, so neither button can move past either end.
        back = HubControls.Button("Back", HubKind.Secondary, click: () => Go(step - 1));
        next = HubControls.Button("Continue", HubKind.Primary, click: () => Go(step + 1));
        finish = HubControls.Button("Finish", HubKind.Primary, click: Finish);
        // Both buttons are defaults, and Refresh makes only one of them visible at a time.
        next.IsDefault = finish.IsDefault = true;
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // Errors interrupt the screen reader, while the status line waits its turn.
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        scroller.Content = body;
        DockPanel.SetDock(header, Dock.Top);
        DockPanel buttons = new() { LastChildFill = false, Margin = new(0, 12, 0, 0) };
        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(finish, Dock.Right);
        buttons.Children.Add(back);
        // Finish and Continue share the right edge of the footer; they are never visible together.
        buttons.Children.Add(finish);
        buttons.Children.Add(next);
        StackPanel footer = PortalControls.VStack(0, error, buttons);
        footer.Margin = new(32, 8, 32, 24);
        DockPanel.SetDock(footer, Dock.Bottom);
        // The scroller is added last, so it fills the space left between the header and the
        // footer.
        Content = new DockPanel { Children = { header, footer, scroller } };
        WindowsUsability.Attach(this);

        // Each showing starts over at the first step; hiding ends every check the wizard started,
        // so neither the microphone nor the shortcut stays in a setup state behind it.
        IsVisibleChanged += (_, _) => { if (IsVisible) Go(OnboardingStep.Permissions); else Leave(); };
        // Settings changes made elsewhere re-evaluate the current step's check, so a part that
        // stops passing disables Continue again.
        controller.Changed += () => { if (IsVisible) Refresh(); };
        controller.PracticeDelivered += PracticeDelivered;
        // Off the shortcut step the tile list is empty, so key presses change nothing.
        controller.Shortcuts.SetupKeyChanged += down => { foreach (var tile in tiles) tile.IsDown = down; };
        controller.Shortcuts.GestureChecked += GestureChecked;
    }

    /// <summary>Where the microphone settings open and how a microphone is made; App hands in its own.</summary>
    public UiLeafActions Actions { get; init; } = new();

    /// <summary>A microphone check is open or still closing.</summary>
    public bool HasActiveOperation => capture is not null || !stopping.IsCompleted;

    public void ShowUiError(string message)
    {
        // Stays visible until the next Go clears and collapses it.
        error.Text = message;
        error.Visibility = Visibility.Visible;
    }

    /// <summary>Ends the checks and closes the window for good; the app is quitting.</summary>
    public async Task CloseForExitAsync()
    {
        // Set before Leave and Close so that OnClosing does not cancel this close.
        exiting = true;
        Leave();
        // Waits until the microphone has stopped and been disposed before the window goes away.
        await stopping;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // During an app exit the close proceeds normally.
        if (exiting) return;
        // The window is kept for the next "Check setup"; closing hides it. Before setup was ever
        // finished there is nothing else to go back to, so the app is asked to quit. Both run
        // after this handler, as a window can't be hidden or closed while it is closing.
        e.Cancel = true;
        Dispatcher.BeginInvoke(() =>
        {
            Hide();
            // After setup has been finished once, hiding returns to the rest of the app; before
            // that, the app is asked to quit.
            if (controller.Settings.OnboardingComplete) finished();
            else ExitRequested?.Invoke();
        });
    }

    private static string StepTitle(OnboardingStep step) => step switch
    {
        OnboardingStep.Permissions => "Microphone access",
        OnboardingStep.Microphone => "Microphone check",
        OnboardingStep.Shortcut => "Speaking keys",
        OnboardingStep.Practice => "Practice",
        _ => "Ready"
    };

    /// <summary>
    /// Permissions has no recorded check and always passes; every other step asks controller.Setup
    /// against the current settings.
    /// </summary>
    private bool Passed(OnboardingStep step) => step switch
    {
        OnboardingStep.Microphone => controller.Setup.MicrophonePassed(controller.Settings),
        OnboardingStep.Shortcut => controller.Setup.ShortcutPassed(controller.Settings),
        OnboardingStep.Practice => controller.Setup.PracticePassed(controller.Settings),
        OnboardingStep.Ready => controller.Setup.Ready(controller.Settings),
        _ => true
    };

    private void Go(OnboardingStep step)
    {
        this.step = step;
        error.Text = "";
        error.Visibility = Visibility.Collapsed;
        // Go always sets this.step first, so Refresh and the event handlers read the new step.
        header.SetStep((int)step, Total, StepTitle(step));
        // The shortcut is tested without dictating on its own step and dictates for real only in
        // practice; on the other steps a press does nothing.
        controller.Shortcuts.SetupMode = step switch
        {
            OnboardingStep.Shortcut => ShortcutSetupMode.Check,
            OnboardingStep.Practice => ShortcutSetupMode.None,
            _ => ShortcutSetupMode.Paused
        };
        // Only the practice step lets the controller treat dictation as practice.
        controller.SetupPracticeActive = step == OnboardingStep.Practice;
        (meter.Parent as Panel)?.Children.Remove(meter);
        // The meter is reused on every build and was detached from its old card just above,
        // because an element can have only one parent.
        body.Children.Clear();
        tiles.Clear();
        languages = null;
        TextBlock heading = HubControls.Text(StepTitle(step), 24, FontWeights.SemiBold, "InkBrush");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        body.Children.Add(heading);
        foreach (var part in step switch
        {
            OnboardingStep.Permissions => PermissionsStep(),
            OnboardingStep.Microphone => MicrophoneStep(),
            OnboardingStep.Shortcut => ShortcutStep(),
            OnboardingStep.Practice => PracticeStep(),
            _ => ReadyStep()
        })
        {
            // The step methods are iterators, so their parts are built here, after tiles and
            // languages were reset.
            if (part is FrameworkElement element) element.Margin = new(0, 16, 0, 0);
            body.Children.Add(part);
        }
        status.Margin = new(0, 16, 0, 0);
        // The shared status line is placed below each step's parts.
        body.Children.Add(status);
        scroller.ScrollToTop();
        // Started once the page stands, so a failure's recovery buttons stay on it.
        if (step == OnboardingStep.Microphone) StartMicrophone(); else StopMicrophone();
        Refresh();
    }

    /// <summary>Follows the checks: the status line, the verified keys and which button goes on.</summary>
    private void Refresh()
    {
        // The check is computed once, and the buttons, tiles and status line all follow the same
        // result.
        var passed = Passed(step);
        // Hidden rather than Collapsed, so the left side of the footer keeps its space on the
        // first step.
        back.Visibility = step == OnboardingStep.Permissions ? Visibility.Hidden : Visibility.Visible;
        next.Visibility = step == OnboardingStep.Ready ? Visibility.Collapsed : Visibility.Visible;
        finish.Visibility = step == OnboardingStep.Ready ? Visibility.Visible : Visibility.Collapsed;
        next.IsEnabled = passed;
        finish.IsEnabled = passed;
        foreach (var tile in tiles) tile.IsVerified = passed;
        // On the microphone step, "Listening…" shows only while a capture is open, so after a
        // failure the line goes empty and the error shows instead.
        status.Text = step switch
        {
            OnboardingStep.Microphone => passed ? "We can hear you." : capture != null ? "Listening…" : "",
            OnboardingStep.Shortcut => passed ? "Your speaking keys work." : "",
            OnboardingStep.Practice => passed ? "Your words arrived. Dictation works." : "",
            OnboardingStep.Ready => passed ? "" : "Something changed since you checked it. Go back and check it again.",
            _ => ""
        };
    }

    private IEnumerable<UIElement> PermissionsStep()
    {
        yield return HubControls.Text("ValriNor listens only while you use your speaking keys. Windows has to let desktop apps use the microphone first.", 14, FontWeights.Normal, "BodyBrush");
        yield return HubControls.Button("Open microphone settings", HubKind.Secondary, click: Actions.OpenMicrophoneSettings);
        HubDisclosure how = HubControls.Disclosure("But how do I do this?");
        StackPanel steps = PortalControls.VStack(10,
            HubControls.NumberedInstruction(1, "Open microphone settings", "The button above opens Privacy & security › Microphone."),
            HubControls.NumberedInstruction(2, "Turn on Microphone access"),
            HubControls.NumberedInstruction(3, "Turn on Let desktop apps access your microphone"));
        // The numbered steps stay collapsed until the disclosure is expanded and collapse again
        // when it closes.
        steps.Visibility = Visibility.Collapsed;
        how.Click += (_, _) => steps.Visibility = how.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
        yield return PortalControls.VStack(8, how, steps);
    }

    private IEnumerable<UIElement> MicrophoneStep()
    {
        yield return HubControls.Text("Say a few words. The bars rise when we can hear you.", 14, FontWeights.Normal, "BodyBrush");
        yield return HubControls.Card(0, meter);
        // Assigned while Go enumerates this step, so it is non-null only while the microphone page
        // is showing.
        languages = HubControls.Text("Languages you speak: " + OnboardingLanguageSheet.Summary(controller.Settings.Languages), 13, FontWeights.Normal, "BodyBrush");
        yield return PortalControls.VStack(4, languages, HubControls.HelpLink("Change languages", ChooseLanguages));
    }

    private IEnumerable<UIElement> ShortcutStep()
    {
        var settings = controller.Settings;
        yield return HubControls.Text("Press your speaking keys once and let go. Nothing is recorded on this step.", 14, FontWeights.Normal, "BodyBrush");
        StackPanel keysRow = PortalControls.HStack(12);
        keysRow.HorizontalAlignment = HorizontalAlignment.Center;
        // One tile per key part: for a label of "Ctrl + Alt", the row shows a Ctrl tile, then "+",
        // then an Alt tile; the "+" is skipped before the first tile because tiles is still empty.
        foreach (var key in settings.ShortcutLabel.Split(" + "))
        {
            if (tiles.Count > 0) keysRow.Children.Add(new TextBlock { Text = "+", FontSize = 24, VerticalAlignment = VerticalAlignment.Center });
            tiles.Add(HubControls.KeyTile(key));
            keysRow.Children.Add(tiles[^1]);
        }
        yield return keysRow;
        yield return HubControls.Text("Or use other keys:", 13, FontWeights.Medium, "HelperTextBrush");
        StackPanel choices = PortalControls.HStack(8);
        foreach (var label in WindowsUsability.Shortcuts(settings))
            choices.Children.Add(HubControls.Button(label, label == settings.ShortcutLabel ? HubKind.Primary : HubKind.Secondary, true, () => ChooseShortcut(label)));
        yield return choices;
    }

    private IEnumerable<UIElement> PracticeStep()
    {
        var settings = controller.Settings;
        yield return HubControls.NumberedInstruction(1, "Click in the box below");
        yield return HubControls.NumberedInstruction(2, "Say a sentence", settings.RecordingHelp);
        PortalField practice = new("Practice box", "Your words appear here", multiline: true);
        if (practice.TextBox is { } box)
        {
            // The controller types practice text only into this box, found by its automation id.
            AutomationProperties.SetAutomationId(box, PracticeId);
            // Focus is deferred to input priority so the box is in the visual tree before it takes
            // the keyboard.
            Dispatcher.BeginInvoke(() => Keyboard.Focus(box), DispatcherPriority.Input);
        }
        yield return practice;
        if (!controller.ConnectionConfigured)
        {
            // Practice sends the words to the transcription service, which needs its key first.
            var provider = settings.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai";
            PortalField key = new(provider == "openai" ? "OpenAI API key" : "AssemblyAI API key", "Paste your key", password: true);
            yield return HubControls.Card(12,
                HubControls.Text("Your speech key", 14, FontWeights.SemiBold, "InkBrush"),
                HubControls.Text("Practice sends your words to the speech service. The key stays encrypted on this computer.", 13, FontWeights.Normal, "BodyBrush"),
                key,
                HubControls.Button("Save key", HubKind.Secondary, true, () => SaveKey(provider, key.Text)));
        }
    }

    private IEnumerable<UIElement> ReadyStep()
    {
        yield return HubControls.Text("You’re ready. Dictate into any app with your speaking keys.", 14, FontWeights.Normal, "BodyBrush");
        yield return HubControls.Card(10, HubControls.KeyBadge(controller.Settings.ShortcutLabel),
            HubControls.Text(controller.Settings.RecordingHelp, 13, FontWeights.Normal, "BodyBrush"));
    }

    private void StartMicrophone()
    {
        // Only one capture may be open; a repeated start is ignored.
        if (capture != null) return;
        var settings = controller.Settings;
        var microphone = Actions.CreateMicrophone();
        // Stored before Start, so callbacks raised during Start already match the open check.
        capture = microphone;
        // The capture reports from its audio thread; only the check still open may change the page.
        microphone.Level += level => Dispatcher.BeginInvoke(() => { if (capture == microphone) Heard(level); });
        microphone.Failed += ex => Dispatcher.BeginInvoke(() => { if (capture == microphone) MicrophoneFailed(ex); });
        meter.Running = true;
        // A synchronous throw from Start is handled the same way as a Failed event.
        try { microphone.Start(settings.MicrophoneId, settings.SampleRate); }
        catch (Exception ex) { MicrophoneFailed(ex); }
    }

    private void Heard(float level)
    {
        meter.SetLevel(level);
        // Every level moves the meter, but only the first audible level after the check stops
        // passing records a pass and refreshes.
        if (level < AudioCapture.AudibleLevel || controller.Setup.MicrophonePassed(controller.Settings)) return;
        controller.Setup.HeardSound(controller.Settings);
        Refresh();
    }

    private void MicrophoneFailed(Exception ex)
    {
        // Stopping first clears capture, so the Refresh below shows no "Listening…" text.
        StopMicrophone();
        ShowUiError(WindowsUsability.MicrophoneError(ex));
        Refresh();
        if (WindowsUsability.MicrophoneBlocked(ex))
            body.Children.Add(HubControls.HelpLink("Open microphone settings", Actions.OpenMicrophoneSettings));
        // Try again rebuilds the page through Go, which starts a fresh capture.
        body.Children.Add(HubControls.Button("Try again", HubKind.Secondary, true, () => Go(OnboardingStep.Microphone)));
    }

    private void StopMicrophone()
    {
        if (capture is not { } microphone) return;
        // Cleared before the asynchronous stop, so late level or failure callbacks from this
        // capture are dropped.
        capture = null;
        meter.Running = false;
        stopping = StopAsync(microphone);
    }

    private static async Task StopAsync(IAudioCapture microphone)
    {
        // Dispose runs even when stopping throws; that exception then surfaces through the
        // stopping task.
        try { await microphone.StopAsync(); }
        finally { await microphone.DisposeAsync(); }
    }

    private void Leave()
    {
        StopMicrophone();
        // Returns the shortcut to normal dictation and ends practice, whatever step was showing.
        controller.Shortcuts.SetupMode = ShortcutSetupMode.None;
        controller.SetupPracticeActive = false;
    }

    private void ChooseLanguages()
    {
        // The wizard page is kept so that confirming or cancelling the sheet can put it back as
        // the window's content.
        var page = Content;
        var sheet = OnboardingLanguageSheet.Build(controller.Settings, (codes, variant) =>
        {
            // Settings are changed on a snapshot and handed to the controller as a whole.
            var updated = controller.Settings.Snapshot();
            updated.Languages = codes;
            updated.ChineseVariant = variant;
            controller.UpdateSettings(updated);
            Content = page;
            if (languages != null) languages.Text = "Languages you speak: " + OnboardingLanguageSheet.Summary(codes);
        }, () => Content = page, out var focus);
        Content = new Border
        {
            Child = sheet, Width = OnboardingLanguageSheet.Width, HorizontalAlignment = HorizontalAlignment.Center,
            LayoutTransform = (page as FrameworkElement)?.LayoutTransform ?? Transform.Identity
        };
        Dispatcher.BeginInvoke(() => Keyboard.Focus(focus), DispatcherPriority.Input);
    }

    private void ChooseShortcut(string label)
    {
        var updated = controller.Settings.Snapshot();
        // Changing the label makes the controller drop the earlier shortcut pass.
        WindowsUsability.SetShortcut(updated, label);
        // The controller forgets the old shortcut check when the label changes.
        controller.UpdateSettings(updated);
        // Rebuilds the step so the tiles and choice buttons match the new keys.
        Go(OnboardingStep.Shortcut);
    }

    private void SaveKey(string provider, string value)
    {
        // A blank or whitespace-only key is refused; otherwise the trimmed key is stored.
        if (value.Trim().Length == 0) { ShowUiError("Paste your key first."); return; }
        keys.Set(provider, value.Trim());
        // A stored key is used only with personal keys turned on, so the setting is switched on
        // when it was off.
        if (!controller.Settings.UsePersonalKeys)
        {
            var updated = controller.Settings.Snapshot();
            updated.UsePersonalKeys = true;
            controller.UpdateSettings(updated);
        }
        // Rebuilds the practice page, which shows the key card again only while the controller
        // still reports no connection.
        Go(OnboardingStep.Practice);
    }

    private void GestureChecked()
    {
        // Gestures count only on the visible shortcut step.
        if (step != OnboardingStep.Shortcut || !IsVisible) return;
        controller.Setup.UsedShortcut(controller.Settings);
        Refresh();
    }

    private void PracticeDelivered(FocusTarget target, string text)
    {
        // Only text typed into this window's own practice box, on the visible practice step,
        // counts as a practice pass.
        if (step != OnboardingStep.Practice || !IsVisible || target.AutomationId != PracticeId
            || target.ProcessId != (uint)Environment.ProcessId) return;
        controller.Setup.TypedPractice(controller.Settings);
        Refresh();
    }

    private void Finish()
    {
        // Rechecks everything; if something broke since it was checked, Refresh shows the go-back
        // message instead of finishing.
        if (!controller.Setup.Ready(controller.Settings)) { Refresh(); return; }
        var updated = controller.Settings.Snapshot();
        updated.OnboardingComplete = true;
        controller.UpdateSettings(updated);
        controller.SetupRequired = false;
        // Hiding raises IsVisibleChanged, which calls Leave before finished runs.
        Hide();
        finished();
    }
}
