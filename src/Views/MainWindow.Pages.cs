using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

// The hub pages' own parts: the Dictionary page's state and its reads and writes of the settings,
// the History page's layout and file helpers, and the Home page's recent-row helpers.
public sealed partial class MainWindow
{
    private sealed partial class DictionaryPage
    {
        public MainWindow owner = null!;
        public PortalSearch search = null!;
        public AdaptiveRow filterRow = null!;
        public PortalSegmented? segments;
        public (int Words, int Rules)? counts;
        public ContentControl gridHost = null!;
        public TextBlock importResult = null!;
        public PortalIconButton more = null!;
        public readonly Dictionary<string, DictionaryChip> chips = [];
        public Action? closeSheet;
        public Func<string>? sheetDraft;

        // Copies, so a caller can edit the lists and hand them to SaveDictionary.
        internal List<string> GetDictionaryWords() => [.. owner.controller.Settings.Dictionary];

        internal List<Replacement> GetDictionaryRules() => [.. owner.controller.Settings.Replacements];

        // Writes both lists through the controller; null when saved, else the reason to show.
        internal string? SaveDictionary(List<string> words, List<Replacement> rules)
        {
            try
            {
                var settings = owner.controller.Settings.Snapshot();
                settings.Dictionary = words;
                settings.Replacements = rules;
                owner.controller.UpdateSettings(settings);
                owner.RefreshStatus();
                return null;
            }
            catch (Exception error)
            {
                return SafeError(error);
            }
        }

        // The dictionary is not changed while a dictation or sign-in is running.
        internal bool Unavailable()
        {
            if (!owner.controller.IsBusy) return false;
            owner.ShowToast("Finish the current dictation before changing your dictionary.");
            return true;
        }

        // The filter segments carry the counts; they are rebuilt only when a count changes.
        internal void ShowCounts(int words, int rules)
        {
            if (counts == (words, rules) && segments != null) return;
            counts = (words, rules);
            var hadFocus = segments?.IsKeyboardFocusWithin ?? false;
            segments = new PortalSegmented(new[]
            {
                new Segment("All", "All", words + rules),
                new Segment("Words", "Words", words),
                new Segment("Replacements", "Replacements", rules),
            }, owner.dictionaryFilter, ControlSize.Regular, "Show");
            segments.SelectionChanged += value =>
            {
                owner.dictionaryFilter = (string)value!;
                Render();
            };
            // The row holds the segments and, trailing, the search; the segments keep their full
            // natural width before the row stacks.
            segments.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            filterRow.MinimumLeadingWidth = segments.DesiredSize.Width;
            if (filterRow.Children.Count == 0) { filterRow.Children.Add(segments); filterRow.Children.Add(search); }
            else filterRow.Children[0] = segments;
            if (hadFocus) segments.Buttons.FirstOrDefault(b => b.IsChecked == true)?.Focus();
        }

        // An entry shows when it fits the filter and its text or spoken phrase holds the query.
        internal bool DictionaryEntryMatches(DictionaryEntry entry, string query) =>
            (owner.dictionaryFilter == "All" || (owner.dictionaryFilter == "Replacements") == entry.IsRule)
            && (query.Length == 0
                || entry.Text.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (entry.Spoken?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false));
    }

    // Plain text for the settings rows and older cards: a label, and the muted line that explains it.
    private static TextBlock Label(string text, double size, bool bold) =>
        HubControls.Text(text, size, bold ? FontWeights.SemiBold : FontWeights.Normal, "InkBrush");

    private static TextBlock Hint(string text) => HubControls.Text(text, 13, FontWeights.Normal, "MutedBrush");

    private static TextBlock SheetMessage(string token)
    {
        var message = PortalControls.Text("", PortalControls.Style(12, FontWeights.Normal), token, true);
        message.Visibility = Visibility.Collapsed;
        return message;
    }

    private static TextBlock SheetSectionTitle(string title) =>
        PortalControls.Text(title, PortalControls.Style(13, FontWeights.SemiBold), "ink1", false);

    // Lets a pending resize settle before positions are read.
    private void WaitForLayoutPass() => UpdateLayout();

    // Keeps an element the reader is working in on screen after its row restacks.
    private void BringIntoView(FrameworkElement element)
    {
        if (element.IsKeyboardFocusWithin) element.BringIntoView();
    }

    private bool Confirm(string title, string message, string action) => uiActions.Confirm(message, title);

    // Opens File Explorer on the recording's audio, or on its folder when the audio is missing.
    private void ShowRecordingFile(RecordingChoice choice)
    {
        var audio = Path.Combine(choice.Path, "audio.pcm");
        var target = File.Exists(audio) ? audio : choice.Path;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
        {
            ShowToast("File Explorer could not be opened.");
        }
    }

    // Saves a shortcut changed in place on the live settings, which also restarts the listener.
    private void ShortcutChanged()
    {
        try { controller.UpdateSettings(controller.Settings.Snapshot()); }
        catch (Exception error) { ShowToast(SafeError(error)); }
        RefreshStatus();
    }

    // The copy, menu and hover parts of a Home recent row.
    private static void SetRecentRowHover(Border row, Panel actions, FrameworkElement? copy, bool copied, bool hover)
    {
        if (hover) row.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        else row.Background = Brushes.Transparent;
        // The near-zero opacity keeps the buttons hit-testable and reachable by keyboard.
        actions.Opacity = hover || actions.IsKeyboardFocusWithin || copied ? 1 : 0.001;
    }

    // The menu of a Home recent row: the items the row's closure builds (copy, copy what you said,
    // delete with Undo).
    private IEnumerable<object> RecentMenu(HistoryEntry item, Action refresh) => new RecentHistoryRow
    {
        owner = this, item = item,
        hasOriginal = !string.IsNullOrWhiteSpace(item.Raw) && item.Raw.Trim() != item.Text.Trim(),
    }.ContextItems();
}
