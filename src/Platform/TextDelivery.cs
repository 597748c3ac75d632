using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using ValriNor.Core;
using WinForms = System.Windows.Forms;

namespace ValriNor.Platform;

/// <summary>
/// Describes the focused field at capture time; Error carries why it could not be used, and the
/// optional fields default to empty or zero when unread.
/// </summary>
public sealed record FocusTarget(nint Window, uint ProcessId, string Identity, string App, AppCategory Category,
    bool Secure, bool Editable, int ActionVersion, string Error,
    string AutomationId = "", string? SelectionSignature = null, string? PrecedingText = null,
    string? FollowingText = null, int SelectionLength = 0, bool Chromium = false, uint FieldProcessId = 0);
/// <summary>
/// Refusal defaults to CopyOnly; After holds the focus seen after delivery when it was read.
/// </summary>
public sealed record DeliveryResult(bool Submitted, string Message, FocusTarget? After = null, DeliveryRefusal Refusal = DeliveryRefusal.CopyOnly);

public interface ITextDelivery
{
    /// <summary>
    /// The action version lets a stale capture be told apart from a newer dictation.
    /// </summary>
    Task<FocusTarget> CaptureAsync(int actionVersion, CancellationToken token = default);
    Task<DeliveryResult> InsertAsync(
        FocusTarget original,
        string text,
        bool restoreClipboard,
        Func<int> actionVersion,
        CancellationToken token,
        Settings settings = null);
}

/// <summary>
/// Reasons text is not typed into the target and is left for copying instead.
/// </summary>
public enum DeliveryRefusal
{
    CopyOnly,
    OtherApplication,
    FocusNotReady
}

public enum ShortcutSetupMode
{
    None,
    Paused,
    Check
}

/// <summary>
/// Types dictated text into the field that had focus when the dictation began: reads the focused
/// field through UI Automation, puts the text on the clipboard and sends Ctrl+V, then restores
/// what the clipboard held before.
/// </summary>
public sealed class TextDelivery : ITextDelivery
{
    /// <summary>Characters read before and after the caret.</summary>
    private const int PrecedingLength = 500, FollowingLength = 100;
    /// <summary>Time the app gets to read the clipboard after the paste keys.</summary>
    private static readonly TimeSpan PasteSettle = TimeSpan.FromMilliseconds(250);
    private const string CopyHint = "Copy this text and paste it where you want.";
    /// <summary>The refusal whose copy card offers Typing help.</summary>
    internal const string TypingHelpNote = "This editor has not exposed its text and caret. Open Typing help for editor setup, or copy your text.";

    public Task<FocusTarget> CaptureAsync(int actionVersion, CancellationToken token = default) =>
        // UI Automation is read off the UI thread, because the focused field may be one of this
        // process's own windows, which answer on the UI thread.
        Task.Run(() => Read(actionVersion), token);

    public async Task<DeliveryResult> InsertAsync(FocusTarget original, string text, bool restoreClipboard,
        Func<int> actionVersion, CancellationToken token, Settings? settings = null)
    {
        token.ThrowIfCancellationRequested();
        var now = await Task.Run(() => Read(actionVersion()), token);
        if (Refuse(original, now, actionVersion()) is { } refused) return refused;
        if (settings is { SmartSpacing: true })
            text = CaretText.Spacing(text, now.PrecedingText, now.FollowingText, now.SelectionLength, now.Chromium,
                settings.CjkSpacing, settings.Dictionary);
        // Keys still held from the shortcut (Alt, Shift, Windows) would join the paste keys, so
        // the paste waits up to two seconds for their release.
        for (int wait = 0; wait < 40 && HeldModifier(); wait++) await Task.Delay(50, token);
        WinForms.IDataObject? saved = null;
        uint written;
        try
        {
            if (restoreClipboard) saved = SaveClipboard();
            WinForms.Clipboard.SetText(text);
            written = Native.GetClipboardSequenceNumber();
            ClipboardChanges.Own(written);
        }
        catch (ExternalException)
        {
            return new(false, "The clipboard is busy. " + CopyHint, now, DeliveryRefusal.FocusNotReady);
        }
        // Checked again just before the keys go out: a key or click since the read means the
        // caret may no longer be where it was.
        bool ready = actionVersion() == original.ActionVersion && Native.GetForegroundWindow() == now.Window;
        bool pasted = ready && Native.Paste(ShiftPaste(now.Category));
        if (pasted) await Task.Delay(PasteSettle, CancellationToken.None);
        // Restored only while the clipboard still holds this write, so a copy the user made
        // meanwhile is kept.
        if (restoreClipboard && Native.GetClipboardSequenceNumber() == written)
        {
            try
            {
                if (saved != null) WinForms.Clipboard.SetDataObject(saved, true);
                else WinForms.Clipboard.Clear();
                ClipboardChanges.Own(Native.GetClipboardSequenceNumber());
            }
            catch (ExternalException) { }
        }
        if (!pasted)
            return ready
                ? new(false, "Windows blocked typing into " + Named(now.App) + ". " + CopyHint, now)
                : new(false, "You moved on before your text was ready. " + CopyHint, now);
        var after = await Task.Run(() => Read(actionVersion()), CancellationToken.None);
        return new(true, "", after);
    }

    /// <summary>The same field of the same window, as far as UI Automation can tell.</summary>
    public static bool SameIdentity(FocusTarget first, FocusTarget second) =>
        first.Window == second.Window && first.ProcessId == second.ProcessId &&
        first.Identity.Length > 0 && first.Identity == second.Identity;

    /// <summary>
    /// Why text must not be typed into the field now in focus, or null when it may be. A version of
    /// -1 aborts; another app in front waits for the user's return; any key or click since the
    /// capture, another field or a moved caret leave the text for copying, as does a Chromium code
    /// editor that exposes no text and caret (its card offers Typing help).
    /// </summary>
    internal static DeliveryResult? Refuse(FocusTarget original, FocusTarget now, int version)
    {
        if (version == -1) return new(false, CopyHint, now);
        if (now.Window == 0) return new(false, "No app is in front. " + CopyHint, now, DeliveryRefusal.FocusNotReady);
        if (now.ProcessId != original.ProcessId)
            return new(false, "Go back to " + Named(original.App) + " to paste your text, or copy it.", now, DeliveryRefusal.OtherApplication);
        if (version != original.ActionVersion) return new(false, "You moved on before your text was ready. " + CopyHint, now);
        if (now.Error.Length > 0) return new(false, now.Error + " " + CopyHint, now, DeliveryRefusal.FocusNotReady);
        if (original.Error.Length > 0 || !SameIdentity(original, now) || now.SelectionSignature != original.SelectionSignature)
            return new(false, "The cursor moved before your text was ready. " + CopyHint, now);
        if (now.Category == AppCategory.Code && now.Chromium && now.SelectionSignature == null)
            return new(false, TypingHelpNote, now);
        if (now.Secure) return new(false, "Password fields don’t take dictated text. " + CopyHint, now);
        if (!now.Editable) return new(false, "There’s no text field here to type into. " + CopyHint, now);
        return null;
    }

    /// <summary>Terminals paste with Ctrl+Shift+V, since Ctrl+V reaches the shell as a key.</summary>
    internal static bool ShiftPaste(AppCategory category) => category == AppCategory.Terminal;

    /// <summary>The kind of app, from its process name.</summary>
    internal static AppCategory Category(string app) => app.ToLowerInvariant() switch
    {
        "slack" or "discord" or "teams" or "ms-teams" or "telegram" or "whatsapp" or "signal" or "skype"
            or "zoom" or "messenger" or "element" or "lync" => AppCategory.Chat,
        "outlook" or "olk" or "hxoutlook" or "thunderbird" or "mailspring" or "mailclient" => AppCategory.Email,
        "code" or "code - insiders" or "cursor" or "windsurf" or "devenv" or "rider64" or "idea64" or "pycharm64"
            or "webstorm64" or "clion64" or "goland64" or "studio64" or "sublime_text" or "notepad++" or "zed" => AppCategory.Code,
        "windowsterminal" or "openconsole" or "conhost" or "cmd" or "powershell" or "pwsh" or "wsl" or "mintty"
            or "alacritty" or "wezterm-gui" or "putty" or "kitty" or "tabby" or "hyper" => AppCategory.Terminal,
        "winword" or "onenote" or "notepad" or "wordpad" or "soffice.bin" or "swriter" or "notion" or "obsidian"
            or "evernote" or "typora" or "logseq" => AppCategory.Documents,
        "chatgpt" or "claude" or "copilot" or "perplexity" or "gemini" => AppCategory.AiAssistant,
        _ => AppCategory.Other
    };

    private static bool HeldModifier() => Native.Down(Native.VK_MENU) || Native.Down(Native.VK_SHIFT) ||
        Native.Down(Native.VK_LWIN) || Native.Down(Native.VK_RWIN);

    private static string Named(string app) => app.Length > 0 ? app : "the app";

    private static FocusTarget Read(int actionVersion)
    {
        nint window = Native.GetForegroundWindow();
        if (window == 0) return Unread(0, 0, "", actionVersion, "No app is in front.");
        Native.GetWindowThreadProcessId(window, out uint pid);
        string app = ProcessName(pid);
        // Wakes the accessibility tree of an embedded Chromium renderer before its focus is read.
        ChromiumAccessibility.Prepare(window, pid);
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element == null) return Unread(window, pid, app, actionVersion, "No field has focus.");
            var field = element.Current;
            uint fieldPid = (uint)field.ProcessId;
            // A field of another process counts only inside a renderer that the window owns.
            if (fieldPid != pid && !ChromiumAccessibility.OwnsWindow(window, pid, FieldWindow(element)))
                return Unread(window, pid, app, actionVersion, "The field in focus belongs to another window.");
            bool readOnly = element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) &&
                ((ValuePattern)value).Current.IsReadOnly;
            bool hasText = element.TryGetCurrentPattern(TextPattern.Pattern, out var textPattern);
            bool editable = field.IsEnabled && !readOnly && (hasText || value != null ||
                field.ControlType == ControlType.Edit || field.ControlType == ControlType.Document);
            string? preceding = null, following = null, signature = null;
            int selected = 0;
            if (hasText && ((TextPattern)textPattern).SupportedTextSelection != SupportedTextSelection.None &&
                ((TextPattern)textPattern).GetSelection() is [var selection, ..])
            {
                var before = selection.Clone();
                before.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.Start);
                before.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -PrecedingLength);
                var after = selection.Clone();
                after.MoveEndpointByRange(TextPatternRangeEndpoint.Start, selection, TextPatternRangeEndpoint.End);
                after.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, FollowingLength);
                preceding = before.GetText(-1);
                following = after.GetText(-1);
                string selectedText = selection.GetText(-1);
                selected = selectedText.Length;
                signature = HashCode.Combine(preceding, selectedText, following).ToString("x8");
            }
            return new FocusTarget(window, pid, string.Join(".", element.GetRuntimeId()), app, Category(app),
                field.IsPassword, editable, actionVersion, "", field.AutomationId, signature, preceding, following,
                selected, field.FrameworkId == "Chrome", fieldPid);
        }
        catch (Exception e) when (e is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            return Unread(window, pid, app, actionVersion, "The field in focus couldn’t be read.");
        }
    }

    private static FocusTarget Unread(nint window, uint pid, string app, int actionVersion, string error) =>
        new(window, pid, "", app, Category(app), false, false, actionVersion, error);

    /// <summary>The nearest window handle at or above the element: a renderer's content has none.</summary>
    private static nint FieldWindow(AutomationElement element)
    {
        for (int depth = 0; element != null && depth < 32; depth++)
        {
            if (element.Current.NativeWindowHandle != 0) return element.Current.NativeWindowHandle;
            element = TreeWalker.RawViewWalker.GetParent(element);
        }
        return 0;
    }

    private static string ProcessName(uint pid)
    {
        try { using var process = Process.GetProcessById((int)pid); return process.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return ""; }
    }

    /// <summary>A copy of every format the clipboard holds, or null when it is empty.</summary>
    private static WinForms.IDataObject? SaveClipboard()
    {
        var data = WinForms.Clipboard.GetDataObject();
        if (data == null) return null;
        var copy = new WinForms.DataObject();
        foreach (var format in data.GetFormats(false))
        {
            try { if (data.GetData(format, false) is { } item) copy.SetData(format, false, item); }
            catch (ExternalException) { }
        }
        return copy.GetFormats(false).Length > 0 ? copy : null;
    }
}
