/*
 * Records a new dictation shortcut from raw key events and saves it through a callback. While
 * loaded, it registers Receive with the ShortcutService, so key events feed a ShortcutCapture. The
 * capture's result fills the read-only field and the error line and sets whether Save is enabled.
 * Keyboard capture is on only while the field has focus, and the capture resets on every focus
 * change. Losing window activation or unloading ends capture. Save checks that no dictation is
 * running and that the shortcut is available before it calls apply and then close.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ValriNor.Core;
using ValriNor.Platform;

namespace ValriNor.Views;

internal sealed class ShortcutRecorder : StackPanel
{
    private readonly ShortcutService shortcuts;
    private readonly ShortcutCapture capture = new();
    private readonly PortalField field;
    private readonly PortalButton save;
    private readonly TextBlock error;
    private readonly Action close;
    private readonly Action<Settings> apply;
    private readonly Func<bool> busy;
    /// <summary>
    /// Holds the latest shortcut from the capture. Null keeps Save disabled and makes Save return
    /// at once.
    /// </summary>
    private Settings? candidate;
    /// <summary>
    /// Kept so the Deactivated handler can be removed from the same window on unload.
    /// </summary>
    private Window? owner;

    public IInputElement FocusTarget => this.field.TextBox;

    public ShortcutRecorder(ShortcutService shortcuts, Action<Settings> apply, Action close, Func<bool> busy)
    {
        this.shortcuts = shortcuts;
        this.apply = apply;
        this.close = close;
        this.busy = busy;
        Children.Add(SettingsUi.Note(ProductDesign.Copy("shortcutCaptureHelp")));
        field = new PortalField("Dictation shortcut", ProductDesign.Copy("shortcutCapturePrompt"), maxLines: 6)
        {
            Margin = new Thickness(0, 12, 0, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Read-only so typed keys never edit the text; the field only shows the captured label.
        field.TextBox.IsReadOnly = true;
        field.TextBox.IsReadOnlyCaretVisible = false;
        AutomationProperties.SetAutomationId(field.TextBox, "shortcut-capture");
        Children.Add(field);
        error = SettingsUi.Status("flag");
        // Assertive so screen readers announce an error as soon as it appears.
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        AutomationProperties.SetAutomationId(error, "shortcut-error");
        Children.Add(error);
        var cancel = PortalControls.Pill("Cancel", PillKind.Soft, ControlSize.Small, click: close);
        save = PortalControls.Pill("Save", PillKind.Green, ControlSize.Small, null, false, Save);
        save.IsEnabled = false;
        AutomationProperties.SetAutomationId(cancel, "shortcut-cancel");
        AutomationProperties.SetAutomationId(save, "shortcut-save");
        var buttons = PortalControls.HStack(8, cancel, save);
        buttons.Margin = new Thickness(0, 12, 0, 0);
        Children.Add(buttons);
        // The capture resets both on gaining and on losing focus, so a partly pressed combination
        // never carries over to the next focus session.
        field.GotKeyboardFocus += delegate { capture.Reset(); shortcuts.CaptureKeyboard = true; };
        field.LostKeyboardFocus += delegate { shortcuts.CaptureKeyboard = false; capture.Reset(); };
        Loaded += delegate
        {
            owner = Window.GetWindow(this);
            if (owner is not null) owner.Deactivated += Deactivated;
            // A zero handle is passed when the panel has no window. Receive handles captured keys
            // and Navigate handles focus moves.
            shortcuts.BeginCapture(owner is null ? nint.Zero : new WindowInteropHelper(owner).Handle, Receive, Navigate);
        };
        Unloaded += delegate
        {
            // The same Receive method is passed so the service can remove that callback.
            shortcuts.EndCapture(Receive);
            if (owner is not null) owner.Deactivated -= Deactivated;
            owner = null;
        };
    }

    /// <summary>
    /// Stops capture at once, but closes on a later dispatcher turn. The close is skipped if the
    /// panel was unloaded in the meantime.
    /// </summary>
    private void Deactivated(object? sender, EventArgs args)
    {
        shortcuts.EndCapture(Receive);
        Dispatcher.BeginInvoke(() => { if (IsLoaded) close(); });
    }

    /// <summary>
    /// Moves keyboard focus to the next or previous element when the service reports a navigation
    /// key.
    /// </summary>
    private void Navigate(bool backwards)
    {
        if (Keyboard.FocusedElement is UIElement element)
            _ = element.MoveFocus(new TraversalRequest(backwards ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
    }

    /// <summary>
    /// A null result changes nothing and a cancel closes without saving. Otherwise the field, the
    /// error and Save all follow the new candidate. A result with no settings clears the field and
    /// restores the prompt as its accessible name.
    /// </summary>
    internal void Receive(uint key, bool down, bool up)
    {
        var result = capture.Handle(key, down, up);
        if (result is null) return;
        if (result.Value.cancelled) { close(); return; }
        candidate = result.Value.settings;
        error.Text = result.Value.error ?? "";
        save.IsEnabled = candidate is not null;
        field.Text = candidate?.ShortcutLabel ?? "";
        AutomationProperties.SetName(field.TextBox, candidate?.ShortcutLabel ?? ProductDesign.Copy("shortcutCapturePrompt"));
    }

    private void Save()
    {
        if (candidate is null) return;
        // The candidate is kept, so Save can be pressed again once dictation ends.
        if (busy()) { error.Text = "Finish your dictation before changing the speaking keys."; return; }
        if (!shortcuts.ShortcutAvailable(candidate))
        {
            error.Text = ProductDesign.Copy("shortcutUnavailable");
            return;
        }
        // File and data errors from apply are shown inline and keep the panel open; any other
        // exception propagates.
        try
        {
            apply(candidate);
            close();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            error.Text = ex.Message;
        }
    }
}
