/*
 * Builds the status rail text, the update controls and the Dictionary and History pages of the
 * main window. RailStatus picks the rail's text, dot and suggested fix from controller and updater
 * state, and FitStatusSub wraps its subtitle when it overflows. Dictionary() and History() build
 * each page's header and containers, hand them to a DictionaryPage or HistoryView object that
 * wires events and renders, and remove their window key handlers when the search box unloads.
 * History rows copy through TryCopy and delete through DeleteHistory, which writes to storage and
 * offers an undo toast. Shared fields such as page, dictionarySearch, historySearch,
 * revealRecordings and trackDrafts carry state between page builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;
using ValriNor.Providers;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window {
    /// <summary>
    /// Checks run in priority order and the first match wins: recording, pending dictation work,
    /// incomplete setup, no connection, busy updater, then ready. For example, recording while
    /// disconnected still shows "Listening…", because recording is checked before the connection.
    /// </summary>
    private (string Main, string? Subtitle, bool ClampDetail, string DotKind, bool DotPulse, ShellFix Fix) RailStatus(bool setup, bool connected) {
        var app = controller.Settings;
        var shortcut = app.ShortcutLabel;
        // Hold-to-talk users finish by releasing the shortcut, and others press it again, so only
        // the verb changes.
        if (controller.IsRecording) return ("Listening…", app.HoldToTalkOnly ? $"Release {shortcut} to finish. Esc to cancel." : $"Press {shortcut} to finish. Esc to cancel.", false, "ok", true, ShellFix.None);
        if (controller.HasDictationWork) return (Transcribing ? "Transcribing" : "Finishing your text", null, false, "ok", false, ShellFix.None);
        // Setup is checked before the connection, so an unfinished setup points to Onboarding even
        // when the connection is also down.
        if (!setup) return ("Setup incomplete", "Continue your microphone, shortcut and practice checks.", false, "warnDot", false, ShellFix.Onboarding);
        if (!connected) return ("Connection unavailable", "Open Settings to restore your connection.", false, "warnDot", false, ShellFix.Connection);
        // While the updater is busy its own status replaces the shortcut hint, and this is the only
        // branch that sets ClampDetail.
        if (updater?.Busy == true) return ("Ready", updater.Status, true, "ok", false, ShellFix.None);
        var devPreview = ExpertiseAccount.DevelopmentBuild ? "Dev preview · " : "";
        // A staged install shows the updater's version, or the running version when that is null,
        // followed by "is ready".
        var version = updater?.State.HasStagedInstall == true ? $"{devPreview}Version {updater.State.Version ?? ReleaseInfo.DisplayVersion} is ready" : $"{devPreview}Version {ReleaseInfo.DisplayVersion}";
        // With HoldToTalkOnly on and shortcut label S, this reads "Hold S to dictate · Version V";
        // otherwise the "Hold " prefix is dropped.
        return ("Ready", $"{(app.HoldToTalkOnly ? "Hold " : "")}{shortcut} to dictate · {version}", false, "ok", false, ShellFix.None);
    }
    /// <summary>
    /// Appends a version label, an update status hint and four update buttons to target, or to page
    /// when target is null. The hint and buttons are kept in fields so that other code can update
    /// them later. With no updater, each button's action does nothing and the hint shows the
    /// not-configured text.
    /// </summary>
    private void UpdateControls(StackPanel? target = null) {
        var panel = target ?? page;
        panel.Children.Add(Label(((ExpertiseAccount.DevelopmentBuild ? "Dev preview · " : "") + $"Version {ReleaseInfo.DisplayVersion}"), 14, true));
        updateStatus = Hint(updater?.Status ?? "Automatic updates are not configured for this build.");
        panel.Children.Add(updateStatus);
        var row = new WrapPanel();
        checkUpdate = HubControls.Button("Check for updates", HubKind.Secondary, false, () => updater?.CheckAsync(true));
        downloadUpdate = HubControls.Button("Download update", HubKind.Secondary, false, () => updater?.DownloadAsync());
        restartUpdate = HubControls.Button("Restart to update", HubKind.Primary, false, () => updater?.RestartAsync());
        cancelUpdate = HubControls.Button("Cancel download", HubKind.Secondary, false, () => updater?.CancelDownload());
        foreach (var control in new[] { checkUpdate, downloadUpdate, restartUpdate, cancelUpdate }) row.Children.Add(control);
        panel.Children.Add(row);
    }
    private bool ConnectionConfigured() => controller.ConnectionConfigured;
    // Break the part after the first middot onto its own line when the status doesn't fit.
    private void FitStatusSub() {
        // A separator at index 0 or none at all, or a width of 0 before layout, skips measuring
        // and keeps one line.
        var separator = statusSub.IndexOf(" · ", StringComparison.Ordinal);
        double width = statusDetail.ActualWidth;
        var text = Portal.NoOrphan(statusSub);
        if (separator > 0 && width > 0) {
            var face = new Typeface(statusDetail.FontFamily, statusDetail.FontStyle, statusDetail.FontWeight, statusDetail.FontStretch);
            // Measures the whole subtitle in the detail block's own font at its current DPI, so
            // the fit test matches what is drawn.
            var laid = new FormattedText(statusSub, CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, face, statusDetail.FontSize, System.Windows.Media.Brushes.Black, VisualTreeHelper.GetDpi(statusDetail).PixelsPerDip);
            if (laid.WidthIncludingTrailingWhitespace > width)
                text = $"{Portal.NoOrphan(statusSub[..separator])}\n{Portal.NoOrphan(statusSub[(separator + 3)..])}";
        }
        // Writes only when the text differs, so repeated calls with the same result leave the
        // block unchanged.
        if (statusDetail.Text != text) statusDetail.Text = text;
    }

    // Nudge a button's own glyph, drawing nothing.
    private static void NudgeGlyph(ContentControl owner, double x, double y) {
        // Content that isn't a DependencyObject, or that has no glyph, is left as it is; a glyph
        // that is found loses any transform it already had.
        if (owner.Content is DependencyObject root && FindSegoeGlyph(root) is { } glyph)
            glyph.RenderTransform = new TranslateTransform(x, y);
    }

    private void RequestSetup() {
        SetupRequested?.Invoke();
        // With no subscriber the event call does nothing, so Settings opens at "About & help"
        // instead.
        if (SetupRequested is null) OpenSettings("About & help");
    }

    /// <summary>
    /// Returns null when the word is acceptable and a message otherwise; an empty word is never
    /// flagged here. Length is checked first, so a 120-character word containing "&lt;" gets the
    /// length message.
    /// </summary>
    private static string? WordProblem(string word) {
        if (word.Length == 0) return null;
        if (word.Length > 100) return "Words must be 100 characters or fewer.";
        return word.IndexOfAny(['\r', '\n', '<', '>']) < 0 ? null : "Words can’t contain < or > or line breaks.";
    }
    // A paste holding several terms at once.
    private static bool IsWordList(string text) => text.IndexOfAny([',', '\n', '\r']) >= 0;
    // Keys match when they are equal after trimming, ignoring case.
    private static bool SameKey(string a, string? b) =>
        string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the Dictionary header, filter row, grid host and import row, then gives them to a
    /// DictionaryPage that handles search, add, import and more actions and renders the list.
    /// trackDrafts stays false from here until the filter row unloads.
    /// </summary>
    private void Dictionary() {
        var dictionaryPage = new DictionaryPage { owner = this };
        trackDrafts = false;
        // Registers a draft source that returns "" while the page has no open sheet.
        drafts.Add(new Draft(() => dictionaryPage.sheetDraft?.Invoke() ?? "", false));
        var search = new PortalSearch("Search words", "Clear search");
        AutomationProperties.SetAutomationId(search.Field, "DictionarySearch");
        // Restores the last search text and expands the box so it is visible.
        if (dictionarySearch.Length > 0) { search.Text = dictionarySearch; search.Expand(); }
        var filterRow = new AdaptiveRow { Gap = 12, StackedGap = 8, Margin = new Thickness(0, 0.67, 0, 6) };
        // This and the similar lines below shift glyphs by fractional pixels; each applies only
        // when the control's content has the expected shape and is otherwise skipped.
        if ((search.Children.OfType<PortalButton>().FirstOrDefault()?.Content as Grid)?.Children is [FrameworkElement goGlyph, ..]) goGlyph.RenderTransform = new TranslateTransform(0, .58);
        ContentControl gridHost = new() { Focusable = false, IsTabStop = false, Margin = new Thickness(0, 14, 0, 0) };
        var importResult = PortalControls.Text("", PortalControls.Style(12.5), "ink2", true);
        importResult.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(importResult, "DictionaryImportResult");
        var more = PortalControls.IconButton("ellipsis", "More actions");
        AutomationProperties.SetAutomationId(more, "DictionaryMore");
        var fresh = PortalControls.Pill("New word", PillKind.Green, glyph: "plus");
        AutomationProperties.SetAutomationId(fresh, "NewDictionaryEntry");
        // Only a pill stack with at least two children has its first child shifted.
        if ((fresh.Content as Grid)?.Children.OfType<StackPanel>().FirstOrDefault() is { Children.Count: > 1 } pillStack) pillStack.Children[0].RenderTransform = new TranslateTransform(0, 0.67);
        more.Margin = new Thickness(1.2, 0, -1.2, 0);
        var actions = PortalControls.HStack(8, [more, fresh]);
        actions.RenderTransform = new TranslateTransform(0, 1.67);
        if ((more.Content as Grid)?.Children.OfType<TextBlock>().FirstOrDefault() is { } moreGlyph) moreGlyph.RenderTransform = new TranslateTransform(0, .08);
        PageTitle("Dictionary", null, actions);
        System.Windows.Input.KeyEventHandler find = (_, e) => {
            // Needs Control held but doesn't reject other modifiers, so Ctrl+Shift+F also opens
            // search.
            if (e.Key != Key.F || (Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            search.Expand();
            search.Field.Focus();
            search.Field.SelectAll();
            // Marking it handled stops the key from reaching other handlers.
            e.Handled = true;
        };
        // This subscribes on the window each time the page is built and unsubscribes when the page
        // unloads, so only the shown search box answers.
        PreviewKeyDown += find;
        search.Unloaded += (_, _) => PreviewKeyDown -= find;
        page.Children.Add(filterRow);
        page.Children.Add(gridHost);
        var import = PortalControls.Link("Import from file…");
        import.ToolTip = "Add terms from a text file, one per line. Lines starting with # are ignored.";
        AutomationProperties.SetAutomationId(import, "DictionaryImport");
        import.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var resultRow = PortalControls.VStack(8, import, importResult);
        resultRow.Margin = new Thickness(0, PageTopOffset, 0, 0);
        page.Children.Add(resultRow);
        // Draft tracking turns back on only once this page's filter row leaves the tree.
        filterRow.Unloaded += (_, _) => trackDrafts = true;
        (dictionaryPage.search, dictionaryPage.filterRow, dictionaryPage.gridHost, dictionaryPage.importResult, dictionaryPage.more) = (search, filterRow, gridHost, importResult, more);
        search.TextChanged += dictionaryPage.SearchChanged;
        fresh.Click += dictionaryPage.AddClicked;
        import.Click += dictionaryPage.ImportClicked;
        more.Click += dictionaryPage.MoreClicked;
        dictionaryPage.Render();
    }

    private static void SetPillTitle(PortalButton pill, string title) {
        // The automation name is set even when no TextBlock is found, so screen readers still get
        // the new title.
        if (FindTextBlock(pill.Content as DependencyObject) is { } text) text.Text = title;
        AutomationProperties.SetName(pill, title);
    }

    /// <summary>
    /// Depth-first search of the logical tree that returns the first TextBlock in pre-order;
    /// children that aren't DependencyObjects, such as plain strings, are skipped.
    /// </summary>
    private static TextBlock? FindTextBlock(DependencyObject? node) {
        if (node is TextBlock text) return text;
        if (node is null) return null;
        foreach (var child in LogicalTreeHelper.GetChildren(node)) {
            if (child is DependencyObject element && FindTextBlock(element) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Order matters: an empty dictionary wins over a search, and a search wins over the
    /// Replacements filter. With 5 words, no query and the Replacements filter, this gives "No
    /// replacements yet."
    /// </summary>
    private FrameworkElement DictionaryEmpty(int total, string query) {
        if (total == 0) return PortalControls.EmptyState("No words yet.", "Add names, products and specialist terms so they’re spelled right.");
        if (query.Length > 0) return PortalControls.EmptyState("No words match your search.", "Try part of the word, or add it with New word.");
        if (dictionaryFilter == "Replacements") return PortalControls.EmptyState("No replacements yet.", "A replacement types your spelling whenever you say a phrase.");
        return PortalControls.EmptyState("No words yet.", "Add names, products and specialist terms so they’re spelled right.");
    }

    /// <summary>
    /// Any mode starting with "Translate" counts, compared ordinally and with case.
    /// </summary>
    private static bool IsTranslation(HistoryEntry item) => item.Mode.StartsWith("Translate", StringComparison.Ordinal);

    private static string HistoryModeLabel(HistoryEntry item) {
        // "Translate→French" gives "Translated to French"; a translation mode with no arrow gives
        // just "Translated".
        if (IsTranslation(item)) {
            var arrow = item.Mode.IndexOf('→');
            return arrow < 0 ? "Translated" : "Translated to " + item.Mode[(arrow + 1)..].Trim();
        }
        // Text that doesn't parse is shown as stored; "42" parses as a number but isn't a defined
        // member, so "42" is shown too.
        if (!Enum.TryParse<RewriteMode>(item.Mode, out var mode) || !Enum.IsDefined(mode)) return item.Mode;
        return ModeName(mode);
    }

    /// <summary>
    /// Returns null for non-translations and "another language" when the mode names no target after
    /// the arrow.
    /// </summary>
    private static string? TranslationTarget(HistoryEntry item) {
        if (!IsTranslation(item)) return null;
        var arrow = item.Mode.IndexOf('→');
        return arrow < 0 ? "another language" : item.Mode[(arrow + 1)..].Trim();
    }

    /// <summary>
    /// Reports success with the given notice text; a COMException, thrown when the clipboard can't
    /// be opened, gets a retry notice instead.
    /// </summary>
    private void CopyText(string text, string done) {
        try {
            System.Windows.Clipboard.SetText(text);
            ShowNotice(done);
        } catch (COMException) {
            ShowNotice("Clipboard is busy. Try again.");
        }
    }

    /// <summary>
    /// Reports failure by toast and the return value, leaving callers to announce success
    /// themselves.
    /// </summary>
    private bool TryCopy(string text) {
        try {
            System.Windows.Clipboard.SetText(text);
            return true;
        } catch (COMException) {
            ShowToast("Clipboard is busy. Try again.", null, null);
            return false;
        }
    }

    /// <summary>
    /// Without recent, adds a full HistoryRow with an empty query, marked first when the panel is
    /// still empty. With recent, builds a compact card with the text, a Copy button, and the meta
    /// and time.
    /// </summary>
    private void AddHistory(HistoryEntry item, bool recent = false, StackPanel? container = null) {
        var panel = container ?? page;
        var meta = string.Join(" · ", new[] { item.Target, HistoryModeLabel(item) }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!recent) {
            panel.Children.Add(HistoryRowFor(item, "", panel.Children.Count == 0));
            return;
        }
        // A read-only TextBox keeps the text selectable; MaxHeight 44 with a hidden scrollbar
        // clips longer text.
        var text = new WpfTextBox {
            Text = item.Text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            MinHeight = 20,
            MaxHeight = 44,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden
        };
        // A resource reference, unlike a fixed brush, follows later changes to InkBrush.
        text.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "InkBrush");
        AutomationProperties.SetName(text, "Dictation text");
        var copy = HubControls.Button("Copy", HubKind.Secondary, false, () => CopyText(item.Text, "Copied."));
        copy.FontSize = 14;
        copy.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetName(copy, "Copy dictation");
        var row = new DockPanel { LastChildFill = true };
        copy.Margin = new Thickness(12, 0, 0, 0);
        // Copy is docked right and added before the body, so LastChildFill gives the body all the
        // remaining width.
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        var body = new StackPanel();
        body.Children.Add(text);
        // Empty parts are dropped, so an entry with no meta shows just the local date and time,
        // such as "Mar 4, 3:07 PM".
        var when = Hint(string.Join(" · ", new[] { meta, item.Date.ToLocalTime().ToString("MMM d, h:mm tt") }.Where(x => x.Length > 0)));
        when.Margin = new Thickness(0, 3, 0, 0);
        body.Children.Add(when);
        row.Children.Add(body);
        var card = new Border { Child = row, Padding = new Thickness(0, 12, 0, 12), BorderThickness = new Thickness(0, 1, 0, 0) };
        card.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
        panel.Children.Add(card);
    }

    /// <summary>
    /// Translation rows get only item.Target plus " ·" as meta, because the target language is
    /// passed separately; other rows join item.Target and the mode label. The second action copies
    /// item.Raw rather than item.Text.
    /// </summary>
    private HistoryRow HistoryRowFor(HistoryEntry item, string query, bool first) {
        var target = TranslationTarget(item);
        var meta = target != null
            ? (string.IsNullOrWhiteSpace(item.Target) ? "" : item.Target + " ·")
            : string.Join(" · ", new[] { item.Target, HistoryModeLabel(item) }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return new HistoryRow(item, new HistoryRowOptions(meta, target, query, first, TryCopy,
            () => { if (TryCopy(item.Raw)) ShowToast("Copied", null, null); },
            () => DeleteHistory(item), true));
    }

    /// <summary>
    /// A failed removal toasts and returns before any undo is offered, so no undo can restore an
    /// entry that was never removed.
    /// </summary>
    private void DeleteHistory(HistoryEntry item) {
        try {
            storage.RemoveHistory(item.Id);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            ShowToast("History could not be updated. Nothing was deleted.", null, null);
            return;
        }
        ShowToast("Deleted from history", "Undo", () => {
            // If an entry with this Id is already present, for example after a second Undo press,
            // nothing is added, which avoids duplicates.
            if (storage.History.Any(x => x.Id == item.Id)) return;
            try {
                storage.AddHistory(item);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                ShowToast("History could not be updated. The dictation was not restored.", null, null);
            }
        });
    }

    /// <summary>
    /// Builds the History header, privacy card, recordings slot, count, filter row and entry list,
    /// then hands them to a HistoryView for event handling and rendering. The view starts with the
    /// trimmed saved query and shown set to 60.
    /// </summary>
    private void History() {
        var view = new HistoryView { owner = this, query = historySearch.Trim(), shown = 60 };
        var search = new PortalSearch("Search history", "Clear search");
        AutomationProperties.SetAutomationId(search.Field, "HistorySearch");
        if (historySearch.Length > 0) { search.Text = historySearch; search.Expand(); }
        var more = PortalControls.IconButton("ellipsis", "More actions");
        AutomationProperties.SetAutomationId(more, "HistoryMore");
        more.Click += view.OnMoreClick;
        more.Margin = new Thickness(-0.5, 0, -1.5, 0);
        var actions = PortalControls.HStack(8, [search, more]);
        actions.RenderTransform = new TranslateTransform(0, 2);
        if ((more.Content as Grid)?.Children.OfType<TextBlock>().FirstOrDefault() is { } moreGlyph) moreGlyph.RenderTransform = new TranslateTransform(0, -0.25);
        PageTitle("History", null, actions);
        // The handler is stored in view.find so the same delegate instance can be removed on
        // unload; a new lambda would not match.
        PreviewKeyDown += view.find = view.OnKeyDown;
        search.Unloaded += (_, _) => PreviewKeyDown -= view.find;
        var privacy = PrivacyCard();
        privacy.Margin = new Thickness(0, 0, 0, 18);
        page.Children.Add(privacy);
        var recordings = new Border { Margin = new Thickness(0, 0, 0, 18) };
        AutomationProperties.SetAutomationId(recordings, "HistorySavedRecordings");
        page.Children.Add(recordings);
        var count = PortalControls.Text("", PortalControls.Style(12.5), "ink3", false);
        Typography.SetNumeralAlignment(count, FontNumeralAlignment.Tabular);
        // Polite live updates let screen readers announce the count when it changes, without
        // interrupting.
        AutomationProperties.SetLiveSetting(count, AutomationLiveSetting.Polite);
        AutomationProperties.SetAutomationId(count, "HistoryCount");
        var filterRow = new AdaptiveRow { Gap = 12, StackedGap = 6, Margin = new Thickness(0, 0.67, 0, 6) };
        page.Children.Add(filterRow);
        var entries = new StackPanel();
        page.Children.Add(entries);
        // A 160 ms timer that the view's search handlers drive, so typing doesn't re-render on
        // every key.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
        (view.search, view.more, view.recordings, view.count, view.filterRow, view.entries, view.debounce) = (search, more, recordings, count, filterRow, entries, debounce);
        debounce.Tick += view.OnDebounceTick;
        search.TextChanged += view.OnSearchChanged;
        search.Unloaded += view.OnUnloaded;
        // Lets other code re-render this page through refreshHistory.
        refreshHistory = view.Render;
        view.Render();
        // revealRecordings is one-shot: it is cleared first, and the reveal is queued at Loaded
        // priority so it runs after the page has been laid out.
        if (revealRecordings) {
            revealRecordings = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(view.RevealRecordings));
        }
    }

    /// <summary>
    /// Clears the search so no filter hides entries and sets the flag that the next History() build
    /// consumes, then shows History.
    /// </summary>
    private void Recovery() {
        historySearch = "";
        revealRecordings = true;
        ShowPage("History", false);
    }

    /// <summary>
    /// Today and Yesterday match only when day has a midnight time, as DateTime.Today does. Dates
    /// in the current year omit the year.
    /// </summary>
    private static string DayTitle(DateTime day) {
        if (day == DateTime.Today) return "Today";
        if (day == DateTime.Today.AddDays(-1)) return "Yesterday";
        return day.ToString(day.Year == DateTime.Today.Year ? "dddd, MMMM d" : "dddd, MMMM d, yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// With no entries, the text depends on whether history saving is on; a search comes next, then
    /// an empty Translations filter, whose hint depends on whether double-press translation is on.
    /// </summary>
    private FrameworkElement HistoryEmpty(int total, string query, int translations) {
        if (total == 0) return PortalControls.EmptyState(controller.Settings.SaveHistory ? "No saved dictations yet." : "History is off. Your dictations won’t be saved here.", null);
        if (query.Length > 0) return PortalControls.EmptyState("No dictations match your search.", "Try another word, or clear the search.");
        if (historyFilter == "Translations" && translations == 0)
            return PortalControls.EmptyState("No translations yet.", controller.Settings.DoubleTapTranslates
                ? $"Translations appear here after you double-press {controller.Settings.ShortcutLabel}."
                : "Translations appear here after you turn on translation in Settings › Translation.");
        return PortalControls.EmptyState("No saved dictations yet.", null);
    }

    private void OpenHistoryMenu(FrameworkElement anchor) {
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, HorizontalOffset = -12 };
        menu.Items.Add(PortalControls.MenuEntry("History settings…", () => OpenSettings("Privacy", null), "lock", false, false, true, null));
        menu.Items.Add(new Separator());
        // The clear entry's flag follows whether any history exists.
        menu.Items.Add(PortalControls.MenuEntry("Clear saved history…", ClearHistoryFromPage, "trash", false, false, storage.History.Count > 0, null));
        menu.IsOpen = true;
    }

    private void ClearHistoryFromPage() {
        // Cancelling the confirmation returns before anything is removed; a failed clear also
        // reports that nothing was removed.
        if (!uiActions.Confirm("This removes all saved dictation text from this computer. Daily usage statistics are kept; you can clear them in Settings › Privacy.", "Clear saved history?")) return;
        try {
            storage.ClearHistory();
            ShowToast("Saved history cleared.", null, null);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            ShowToast("History could not be cleared. Nothing was removed.", null, null);
        }
    }
}
