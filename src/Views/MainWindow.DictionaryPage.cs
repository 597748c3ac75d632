/*
 * Shows the dictionary's words and replacement rules as a searchable grid of chips, and handles
 * adding, editing, deleting with undo, importing a term file and replacing all rules at once.
 * Render rebuilds the grid from GetDictionaryWords and GetDictionaryRules on every call and
 * records each chip in `chips` by entry id, so Reveal can find a chip after a deferred layout
 * pass. Each change made here is written through SaveDictionary, which returns an error string or
 * null; on success the grid is rendered again. The sheets share closeSheet and sheetDraft: a
 * non-null closeSheet means a sheet is open, and both fields are cleared when it closes.
 * EntrySheet holds the controls and starting values of the add/edit form.
 */
using ValriNor.Core;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ValriNor.Views;

public sealed partial class MainWindow
{
    // ---- Dictionary tab: the global correction list every dictation passes through ----
    // Each entry shows what was dictated and what it becomes.
    private sealed partial class DictionaryPage
    {
        internal void Render()
        {
            // The counts are shown for the full lists, before the search filter is applied.
            var words = GetDictionaryWords();
            var rules = GetDictionaryRules();
            ShowCounts(words.Count, rules.Count);
            // Only the trimmed query is used for matching; the raw box text is what gets stored on
            // the owner.
            var query = search.Text.Trim();
            owner.dictionarySearch = search.Text;
            // Rules come first, then words. A rule entry carries the written form as Text and the
            // spoken phrase as Spoken, while a word entry has no spoken phrase.
            var entries = rules.Select(r => new DictionaryEntry(true, r.To, r.From))
                .Concat(words.Select(w => new DictionaryEntry(false, w, null)))
                .Where(e => DictionaryEntryMatches(e, query))
                .ToList();
            // Old chips are dropped so that a lookup by id after this render can only find chips
            // from the current grid.
            chips.Clear();
            if (entries.Count == 0)
            {
                // The empty view gets both the unfiltered total and the query.
                gridHost.Content = owner.DictionaryEmpty(words.Count + rules.Count, query);
                return;
            }
            var grid = new DictionaryChipGrid();
            AutomationProperties.SetName(grid, "Dictionary entries");
            foreach (var entry in entries)
            {
                // For example, a rule from "q b r" to "QBR" reads: Typed as “QBR” when you say “q
                // b r”.
                var detail = entry.IsRule ? $"Typed as “{entry.Text}” when you say “{entry.Spoken}”" : "Added by you";
                var chip = new DictionaryChip(entry.Id, entry.IsRule, entry.Text, entry.Spoken, query, detail,
                    () => Edit(entry),
                    () => Delete(entry),
                    () => new object[]
                    {
                        PortalControls.MenuEntry("Edit", () => Edit(entry), "pencil"),
                        PortalControls.MenuEntry("Remove", () => Delete(entry), "trash", true),
                    });
                // Assigning through the indexer means a repeated id keeps only the later chip in
                // the map, though both chips are added to the grid.
                chips[entry.Id] = chip;
                grid.Children.Add(chip);
            }
            gridHost.Content = grid;
        }

        // Scroll a dictionary entry into view, clearing a search that hides it, and flash it so the eye finds it.
        internal void Reveal(string? id)
        {
            if (id is null) return;
            // Builds the entries the same way Render does, so the id lookup matches what the grid
            // will hold.
            var entry = GetDictionaryRules().Select(r => new DictionaryEntry(true, r.To, r.From))
                .Concat(GetDictionaryWords().Select(w => new DictionaryEntry(false, w, null)))
                .FirstOrDefault(e => e.Id == id);
            // The search and the filter are reset only when the entry exists and the current query
            // would hide it; an unknown id still triggers a render, and the deferred lookup then
            // finds nothing.
            if (entry is not null && !DictionaryEntryMatches(entry, search.Text.Trim()))
            {
                owner.dictionaryFilter = "All";
                search.Text = "";
                if (segments is not null) segments.SelectedValue = "All";
            }
            Render();
            // Loaded priority runs after the new grid has been laid out. The PresentationSource
            // check skips a chip that is no longer attached to a visual tree.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (chips.TryGetValue(id, out var chip) && PresentationSource.FromVisual(chip) is not null)
                {
                    chip.BringIntoView();
                    chip.Flash();
                }
            });
        }

        internal void SearchChanged(string text)
        {
            // Render reads the search box itself.
            Render();
        }

        internal void Edit(DictionaryEntry entry)
        {
            // The sheet opens only when Unavailable() returns false.
            if (!Unavailable()) OpenSheet(entry);
        }

        internal void Delete(DictionaryEntry entry)
        {
            // The position is kept so that Undo can reinsert the entry where it was.
            int index;
            if (Unavailable()) return;
            var words = GetDictionaryWords();
            var rules = GetDictionaryRules();
            if (entry.IsRule)
            {
                // Rules are found by their spoken phrase and words by their text, both through
                // SameKey. If nothing matches, the method returns without saving or showing a
                // toast.
                index = rules.FindIndex(r => SameKey(r.From, entry.Spoken));
                if (index < 0) return;
                rules.RemoveAt(index);
            }
            else
            {
                index = words.FindIndex(w => SameKey(w, entry.Text));
                if (index < 0) return;
                words.RemoveAt(index);
            }
            // On a failed save the error is shown, and neither a re-render nor an Undo toast
            // follows.
            if (SaveDictionary(words, rules) is string noSave) { owner.ShowToast(noSave); return; }
            Render();

            // This is a snapshot of the state the delete produced, which the Undo check compares
            // against.
            var leftWords = GetDictionaryWords();
            var leftRules = GetDictionaryRules();
            owner.ShowToast($"Removed {entry.Display} from dictionary", "Undo", () =>
            {
                // Only restore when the dictionary is still the state the delete produced;
                // writing this snapshot back over a later change would silently undo that work.
                if (!GetDictionaryWords().SequenceEqual(leftWords) || !GetDictionaryRules().SequenceEqual(leftRules)) return;
                // The min clamps the stored index to the list length; for example, index 2 taken
                // from a three-item list leaves two items, and Math.Min(2, 2) puts the entry back
                // at the end.
                var restoredWords = GetDictionaryWords();
                var restoredRules = GetDictionaryRules();
                if (entry.IsRule)
                    restoredRules.Insert(Math.Min(index, restoredRules.Count), new ValriNor.Core.Replacement(entry.Spoken, entry.Text));
                else
                    restoredWords.Insert(Math.Min(index, restoredWords.Count), entry.Text);
                if (SaveDictionary(restoredWords, restoredRules) is string noRestore) { owner.ShowToast(noRestore); return; }
                // Reveal re-renders, clears any search that would hide the restored entry, and
                // flashes its chip.
                Reveal(entry.Id);
            });
        }

        // Open the system picker for a UTF-8 text list of terms, merge what is new, and say what
        // happened in place rather than only in the toast, since the toast clears on its own.
        internal void ImportDictionary()
        {
            if (Unavailable()) return;
            // A cancelled picker returns a non-string, and the import stops there.
            if (owner.uiActions.ChooseDictionaryFile(owner) is not string path) return;
            // Only I/O, access and invalid-data failures are caught. The messages of
            // InvalidDataException are written here and shown as they are, while the others get a
            // generic message.
            try
            {
                var info = new FileInfo(path);
                // A term list is tens of kilobytes; refuse anything absurd before reading it.
                if (info.Length > DictionaryImport.MaximumBytes) throw new InvalidDataException("That file is too large for a term list.");
                // Strict UTF-8: Encoding.UTF8 substitutes U+FFFD silently, which would write
                // corrupt terms into the dictionary with no warning.
                string content;
                try { content = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(File.ReadAllBytes(path)); }
                catch (System.Text.DecoderFallbackException) { throw new InvalidDataException("Save the term list as UTF-8 text, then import it again."); }
                var words = GetDictionaryWords();
                // Merge compares the file against the current words; only the terms in
                // result.Added are appended. A save happens only when something is new, so a file
                // made entirely of known terms writes nothing but still gets a summary.
                var result = DictionaryImport.Merge(words, content);
                if (result.Added.Length > 0)
                {
                    words.AddRange(result.Added);
                    var outcome = SaveDictionary(words, GetDictionaryRules());
                    if (outcome is not null) { owner.ShowToast(outcome); return; }
                }
                var summary = DictionaryImport.Summary(result, info.Name);
                // The summary stays visible on the page after the toast has gone.
                importResult.Text = summary;
                importResult.Visibility = Visibility.Visible;
                owner.ShowToast(summary);
                Render();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            { owner.ShowToast(exception is InvalidDataException ? exception.Message : "That file could not be read."); }
        }

        internal void ReplaceReplacements()
        {
            if (Unavailable()) return;
            var field = new PortalField("Replacement rules", null, true, 10, false);
            AutomationProperties.SetAutomationId(field, "DictionaryRulesField");
            // This message stays collapsed until parsing or saving fails.
            var problem = PortalControls.Text("", PortalControls.Style(12, FontWeights.Normal), "amber", true);
            problem.Visibility = Visibility.Collapsed;
            problem.Margin = new Thickness(0, 6, 0, 0);

            var cancel = PortalControls.Pill("Cancel", PillKind.Soft);
            var apply = PortalControls.Pill("Replace my replacements", PillKind.Green);
            // Apply stays disabled until the field holds non-blank text, and any edit hides an
            // earlier error.
            apply.IsEnabled = false;

            field.TextBox.TextChanged += (_, _) =>
            {
                apply.IsEnabled = field.Text.Trim().Length > 0;
                problem.Visibility = Visibility.Collapsed;
            };
            var sheet = PortalOverlayHost.SheetContent("Import replacement rules", "One rule per line; =>, ->, → or = separates the phrase and its spelling. # starts a comment. Applying replaces all of your current replacements.", PortalControls.VStack(0, new UIElement[] { field, problem }), new UIElement[] { cancel, apply }, null);
            // Enter anywhere in this sheet, including inside the rules field, closes it without
            // applying, because the sheet's tunnelling handler marks the key as handled first.
            sheet.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; closeSheet?.Invoke(); } };

            var host = owner.SheetHost();
            // The close callback clears closeSheet and sheetDraft, which is what lets OpenSheet
            // open a sheet again. Unlike SheetClosed, it does not refresh the owner's status.
            closeSheet = host.PresentSheet(sheet, () => field.Text.Trim().Length == 0, () => { closeSheet = null; sheetDraft = null; }, true, field.TextBox);
            // The draft is "rules:" followed by the field text, or an empty string when the field
            // is blank.
            sheetDraft = () => field.Text.Trim().Length > 0 ? $"rules:{field.Text}" : "";
            cancel.Click += (_, _) => closeSheet?.Invoke();
            apply.Click += (_, _) =>
            {
                List<ValriNor.Core.Replacement> entries;
                // A parse failure is shown inside the sheet, which stays open.
                try { entries = TextReplacements.Parse(field.Text); }
                catch (Exception exception) { problem.Text = SafeError(exception); problem.Visibility = Visibility.Visible; return; }
                // The parsed rules replace every existing rule, while the words are written back
                // unchanged.
                var outcome = SaveDictionary(GetDictionaryWords(), entries);
                if (outcome is not null) { problem.Text = outcome; problem.Visibility = Visibility.Visible; return; }
                closeSheet?.Invoke();
                Render();
                // N0 adds digit grouping by the current culture, so 1200 becomes "1,200 rules"
                // under English formatting.
                owner.ShowToast(entries.Count == 1 ? "Replacements now hold 1 rule." : $"Replacements now hold {entries.Count:N0} rules.");
            };
        }

        internal void AddClicked(object sender, RoutedEventArgs e)
        {
            OpenSheet(null);
        }

        internal void ImportClicked(object sender, RoutedEventArgs e)
        {
            ImportDictionary();
        }

        internal void MoreClicked(object sender, RoutedEventArgs e)
        {
            // The menu opens below the More button, shifted 12 units to the left.
            var menu = new ContextMenu { PlacementTarget = more, Placement = PlacementMode.Bottom, HorizontalOffset = -12 };
            menu.Items.Add(PortalControls.MenuEntry("Import from file…", ImportDictionary, "square.and.arrow.down"));
            menu.Items.Add(PortalControls.MenuEntry("Import replacement rules…", ReplaceReplacements, "square.and.arrow.down"));
            menu.IsOpen = true;
        }

        // Add a word, or edit the given entry, in a sheet.
        internal void OpenSheet(DictionaryEntry? entry)
        {
            var form = new EntrySheet { page = this, entry = entry };
            // The form is built before this guard, but when a sheet is already open nothing is
            // shown.
            if (closeSheet is not null) return;
            // When adding, there is no entry, so the starting values are blank text and an
            // unticked box.
            form.editing = form.entry is not null;
            form.initialRule = form.entry?.IsRule ?? false;
            form.initialText = form.entry?.Text ?? "";
            form.initialSpoken = form.entry?.Spoken ?? "";

            form.word = new PortalField("Word or name", null, true, 6, false);
            form.word.Text = form.initialText;
            form.wordBox = form.word.TextBox;
            AutomationProperties.SetAutomationId(form.wordBox, "DictionaryWord");
            form.spoken = new PortalField("When I say…", "e.g. q b r", false, 6, false);
            form.spoken.Text = form.initialSpoken;
            form.spokenBox = form.spoken.TextBox;
            AutomationProperties.SetAutomationId(form.spokenBox, "DictionarySpoken");
            // The box starts ticked when the entry being edited is a rule.
            form.check = new DictionaryCheckBox("Replace a spoken phrase", form.initialRule)
            {
                ToolTip = "Type the written form above, and what you say here.",
            };
            AutomationProperties.SetAutomationId(form.check, "DictionaryReplaceToggle");

            form.wordLine = SheetMessage("ink3");
            form.spokenLine = SheetMessage("ink3");
            form.spokenNote = SheetMessage("ink3");
            form.spokenNote.Text = "Not used unless “Replace a spoken phrase” is on.";
            // Polite live regions let screen readers announce these lines when their text changes.
            AutomationProperties.SetLiveSetting(form.wordLine, AutomationLiveSetting.Polite);
            AutomationProperties.SetLiveSetting(form.spokenLine, AutomationLiveSetting.Polite);
            form.checkHelp = SheetMessage("ink3");
            form.checkHelp.Text = "Type the written form above, and what you say here.";
            var header = PortalControls.VStack(6, new UIElement[] { SheetSectionTitle("Word or name"), form.word, form.wordLine });
            var checkRow = PortalControls.VStack(4, new UIElement[] { form.check, form.checkHelp });
            checkRow.Margin = new Thickness(0, 14, 0, 0);
            form.spokenGroup = PortalControls.VStack(6, new UIElement[] { SheetSectionTitle("When I say…"), form.spoken, form.spokenLine, form.spokenNote });
            form.spokenGroup.Margin = new Thickness(0, 12, 0, 0);
            var body = PortalControls.VStack(0, new UIElement[] { header, checkRow, form.spokenGroup });

            var cancel = PortalControls.Pill("Cancel", PillKind.Soft);
            AutomationProperties.SetAutomationId(cancel, "DictionaryCancel");
            form.submit = PortalControls.Pill(form.editing ? "Save" : "Add", PillKind.Green);
            AutomationProperties.SetAutomationId(form.submit, "DictionaryAdd");
            PortalButton? importLink = null;
            // The import link is offered only when adding, not when editing.
            if (!form.editing)
            {
                importLink = PortalControls.Link("Import from file…", null);
                importLink.ToolTip = "Add terms from a text file, one per line. Lines starting with # are ignored.";
            }
            FrameworkElement sheet = PortalOverlayHost.SheetContent(form.editing ? "Edit word" : "Add a word", "Names, products and specialist terms you want spelled exactly this way.", body, new UIElement[] { cancel, form.submit }, importLink);
            form.addedNote = "";

            form.wordBox.TextChanged += form.OnWordChanged;
            form.spokenBox.TextChanged += form.OnSpokenChanged;
            form.check.Checked += form.OnChecked;
            form.check.Unchecked += form.OnUnchecked;
            // Both boxes share the form's key handler.
            foreach (var box in new[] { form.wordBox, form.spokenBox })
                box.PreviewKeyDown += form.OnKeyDown;
            // Enter elsewhere in the sheet closes it; the sheet's tunnelling handler runs before the
            // boxes' own, so it leaves Enter in the word and spoken boxes to them.
            sheet.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && !form.wordBox.IsKeyboardFocusWithin && !form.spokenBox.IsKeyboardFocusWithin) { e.Handled = true; closeSheet?.Invoke(); } };

            cancel.Click += (_, _) => closeSheet?.Invoke();
            form.submit.Click += form.OnSubmitClick;
            if (importLink is not null)
                importLink.Click += (_, _) => { closeSheet?.Invoke(); ImportDictionary(); };

            var host = owner.SheetHost();
            // SheetClosed is the close callback, so closing clears the shared sheet state and
            // refreshes the status.
            closeSheet = host.PresentSheet(sheet, form.IsUnchanged, SheetClosed, true, form.wordBox);
            sheetDraft = form.DraftKey;
            // Input priority defers focusing the word box until after the sheet has been
            // presented.
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(form.FocusWord));
            form.Refresh();
        }

        internal void SheetClosed()
        {
            // Clearing closeSheet lets OpenSheet present a new sheet.
            closeSheet = null;
            sheetDraft = null;
            owner.RefreshStatus();
        }
    }

    private sealed partial class EntrySheet
    {
        public PortalField word;
        public PortalField spoken;
        public bool editing;
        public DictionaryCheckBox check;
        /// <summary>
        /// Null when the sheet adds a new word, and the entry being edited otherwise.
        /// </summary>
        public DictionaryEntry? entry;
        /// <summary>
        /// Set from the entry, or to an empty string when adding.
        /// </summary>
        public string initialText;
        public string initialSpoken;
        /// <summary>
        /// Whether the entry being edited was a rule; false when adding.
        /// </summary>
        public bool initialRule;
        public PortalButton submit;
        public TextBlock checkHelp;
        public StackPanel spokenGroup;
        public TextBlock spokenNote;
        public string addedNote;
        public TextBlock wordLine;
        public TextBlock spokenLine;
        public TextBox spokenBox;
        public TextBox wordBox;
        /// <summary>
        /// The page that opened this form, used for its shared sheet state and dictionary access.
        /// </summary>
        public DictionaryPage page;
    }
}
