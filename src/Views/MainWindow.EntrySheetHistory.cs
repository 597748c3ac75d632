/*
 * Drives the dictionary entry sheet and the history list inside the main window. Each edit to the
 * sheet's fields or checkbox calls Evaluate again. Evaluate returns either a message, or an Apply
 * closure that Submit runs, saves through the page, and then either keeps the sheet open for a
 * follow-up rule or closes it and reveals the new entry. The history view narrows stored entries
 * by search text and a segment filter, groups them by local day and renders only the first `shown`
 * of them, 60 more per "Show more". The history toggle writes the save-history setting and resets
 * the switch if the update throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
	private sealed partial class EntrySheet
	{
		/// <summary>
		/// Has three paths: rule mode when the box is checked, a pasted list when adding, and a
		/// single word. Apply is null when submit must stay disabled. An Apply that returns null
		/// means nothing changed. Each Apply reads the dictionary lists again when it runs, so it
		/// edits what is saved at that moment rather than the lists read here.
		/// </summary>
		internal WordSheetEval Evaluate()
		{
			var words = page.GetDictionaryWords();
			var rules = page.GetDictionaryRules();
			var w = word.Text.Trim();
			var s = spoken.Text.Trim();
			var button = editing ? "Save" : "Add";
			// A null message disables submit without showing any text, which is how empty fields
			// are handled.
			WordSheetEval Fail(string? message, bool onSpoken = false) => new WordSheetEval(null, message, onSpoken, null, button);

			if (check.IsChecked == true)
			{
				// In rule mode the spoken phrase becomes the rule's From and the written form its
				// To, so "chat simple" with "ChatSimple" gives Replacement("chat simple",
				// "ChatSimple").
				if (s.IndexOfAny(new[] { '<', '>', '\r', '\n' }) >= 0) return Fail("Phrases can’t contain < or > or line breaks.", true);
				if (s.Length > 100) return Fail("Phrases must be 100 characters or fewer.", true);
				if (w.IndexOfAny(new[] { '<', '\r', '\n' }) >= 0) return Fail("The written form can’t contain < or line breaks.");
				if (w.Length == 0 || s.Length == 0) return Fail(null);
				// Index of the rule being edited, left out of the duplicate check so saving it
				// again is not a clash. It is -1 when adding, or when editing a plain word.
				var own = entry?.IsRule ?? false ? rules.FindIndex(r => SameKey(r.From, entry.Spoken)) : -1;
				if (rules.Where((_, i) => i != own).Any(r => SameKey(r.From, s))) return Fail("“" + s + "” already has a replacement.", true);
				var rule = new Replacement(s, w);
				// An edit where both strings are exactly equal to the stored rule yields a no-op
				// Apply, so Submit closes the sheet without saving.
				if (own >= 0 && rules[own].From == s && rules[own].To == w) return new WordSheetEval(() => null, null, false, null, button);
				return new WordSheetEval(() =>
				{
					var currentWords = page.GetDictionaryWords();
					var currentRules = page.GetDictionaryRules();
					if (own >= 0)
					{
						// Finds the edited rule again by its original spoken key in the current
						// list. If it has gone, the new rule is appended instead.
						var index = currentRules.FindIndex(r => SameKey(r.From, entry!.Spoken));
						if (index >= 0) currentRules[index] = rule;
						else currentRules.Add(rule);
					}
					else
					{
						// Turning an existing word into a rule removes the word, so the entry
						// lives only as the rule.
						if (entry != null && !entry.IsRule)
						{
							var index = currentWords.FindIndex(x => SameKey(x, entry.Text));
							if (index >= 0) currentWords.RemoveAt(index);
						}
						currentRules.Add(rule);
					}
					// The id lets Submit reveal the saved entry.
					return (currentWords, currentRules, new DictionaryEntry(true, w, s).Id, (string?)null);
				}, null, false, null, button);
			}

			// The bulk path runs only when adding. Preview lines appear under the word field and
			// the button carries the count: 3 added gives "Add 3 words". Zero added leaves Apply
			// null.
			if (!editing && IsWordList(word.Text))
			{
				var result = DictionaryImport.Merge(words, word.Text);
				var lines = new List<string> { result.Added.Length == 1 ? "1 new word" : $"{result.Added.Length:N0} new words" };
				if (result.Duplicates > 0)
					lines.Add(result.Duplicates == 1 ? "1 was already in your dictionary." : $"{result.Duplicates:N0} were already in your dictionary.");
				if (result.Rejected > 0)
					lines.Add(result.Rejected == 1 ? "1 entry was skipped (over 100 characters or containing < or >)." : $"{result.Rejected:N0} entries were skipped (over 100 characters or containing < or >).");
				var label = result.Added.Length == 1 ? "Add 1 word" : $"Add {result.Added.Length:N0} words";
				if (result.Added.Length == 0) return new WordSheetEval(null, null, false, lines.ToArray(), label);
				// The toast is "Added N words." followed by the duplicate and skipped lines, which
				// are every preview line after the first.
				var toast = string.Join(" ", new[] { result.Added.Length == 1 ? "Added 1 word." : $"Added {result.Added.Length:N0} words." }.Concat(lines.Skip(1)));
				return new WordSheetEval(() =>
				{
					var currentWords = page.GetDictionaryWords();
					// Merges again against the current words, so the saved additions may differ
					// from the preview if the dictionary changed.
					var merged = DictionaryImport.Merge(currentWords, word.Text);
					currentWords.AddRange(merged.Added);
					return (currentWords, page.GetDictionaryRules(), merged.Added.Length != 0 ? new DictionaryEntry(false, merged.Added[0], null).Id : null, toast);
				}, null, false, lines.ToArray(), label);
			}

			var problem = WordProblem(w);
			if (problem != null) return Fail(problem);
			if (w.Length == 0) return Fail(null);
			// When a rule is turned into a word, the duplicate check is skipped. Apply then adds
			// the word only if no matching word exists.
			var fromRule = entry?.IsRule ?? false;
			var ownWord = entry != null && !entry.IsRule ? words.FindIndex(x => SameKey(x, entry.Text)) : -1;
			if (!fromRule && words.Where((_, i) => i != ownWord).Any(x => SameKey(x, w))) return Fail("That word is already in your dictionary.");
			// A word saved exactly as it already stands yields a no-op Apply, which closes the
			// sheet.
			if (ownWord >= 0 && words[ownWord] == w) return new WordSheetEval(() => null, null, false, null, button);
			return new WordSheetEval(() =>
			{
				var currentWords = page.GetDictionaryWords();
				var currentRules = page.GetDictionaryRules();
				if (fromRule)
				{
					var index = currentRules.FindIndex(MatchesOwnRule);
					if (index >= 0) currentRules.RemoveAt(index);
					if (!currentWords.Any(x => SameKey(x, w))) currentWords.Add(w);
				}
				else if (ownWord >= 0)
				{
					var index = currentWords.FindIndex(MatchesOwnWord);
					if (index >= 0) currentWords[index] = w;
					else currentWords.Add(w);
				}
				else currentWords.Add(w);
				return (currentWords, currentRules, new DictionaryEntry(false, w, null).Id, (string?)null);
			}, null, false, null, button);
		}

		/// <summary>
		/// Within Evaluate these are used only where entry is set: fromRule is true, or ownWord is
		/// at least 0.
		/// </summary>
		internal bool MatchesOwnRule(Replacement r) => SameKey(r.From, entry.Spoken);

		internal bool MatchesOwnWord(string x) => SameKey(x, entry.Text);

		internal bool IsDirty()
		{
			// Dirty when either text differs from its starting value, or when only the checkbox
			// differs from initialRule.
			if (word.Text == initialText && spoken.Text == initialSpoken)
				return (check.IsChecked == true) != initialRule;
			return true;
		}

		internal void Refresh()
		{
			var evaluation = Evaluate();
			var rule = check.IsChecked == true;
			// Submit is enabled only when Evaluate produced an Apply.
			SetPillTitle(submit, evaluation.Button);
			submit.IsEnabled = evaluation.Apply != null;
			checkHelp.Visibility = rule ? Visibility.Visible : Visibility.Collapsed;
			// The spoken group stays visible after unchecking if it still holds text, and the note
			// appears in that case.
			var showSpoken = rule || spoken.Text.Length > 0;
			spokenGroup.Visibility = showSpoken ? Visibility.Visible : Visibility.Collapsed;
			spokenNote.Visibility = !rule && spoken.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			// The word-line message is chosen in this order: a word-field error, then the bulk
			// preview, then the note left by the last add, then a paste hint shown only when
			// adding a plain word.
			var wordMessage = evaluation.Message != null && !evaluation.OnSpoken ? evaluation.Message
				: evaluation.Preview != null ? string.Join(" ", evaluation.Preview)
				: addedNote.Length > 0 ? addedNote
				: editing || rule ? null
				: "To add several, paste a list: one per line or separated by commas.";
			wordLine.Text = wordMessage ?? "";
			wordLine.Visibility = wordMessage == null ? Visibility.Collapsed : Visibility.Visible;
			// Amber marks an error on this field, ink3 everything else.
			wordLine.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(evaluation.Message != null && !evaluation.OnSpoken ? "amber" : "ink3"));
			var spokenMessage = evaluation.Message != null && evaluation.OnSpoken ? evaluation.Message : rule ? "For example, “chat simple” → “ChatSimple”." : null;
			spokenLine.Text = spokenMessage ?? "";
			spokenLine.Visibility = spokenMessage == null ? Visibility.Collapsed : Visibility.Visible;
			spokenLine.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(evaluation.Message != null && evaluation.OnSpoken ? "amber" : "ink3"));
		}

		internal void Submit()
		{
			var evaluation = Evaluate();
			if (evaluation.Apply == null) return;
			// Computed before Apply runs: a plain word added with a spoken phrase keeps the sheet
			// open so the phrase can become a rule.
			var keepOpen = check.IsChecked != true && spoken.Text.Trim().Length > 0;
			if (evaluation.Apply() is not { } change)
			{
				page.closeSheet?.Invoke();
				return;
			}
			var (words, rules, id, toast) = change;
			// A save error is shown in amber on the word line and the sheet stays open.
			var error = page.SaveDictionary(words, rules);
			if (error != null)
			{
				wordLine.Text = error;
				wordLine.Visibility = Visibility.Visible;
				wordLine.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key("amber"));
				return;
			}
			if (!editing && keepOpen)
			{
				// The note is set before the word is cleared. OnWordChanged clears it only when
				// the word field has text, so emptying it here keeps the note. Checking the box
				// also raises OnChecked.
				addedNote = id != null ? "Added “" + word.Text.Trim() + "”." : "";
				word.Text = "";
				check.IsChecked = true;
				page.Render();
				Refresh();
				spokenBox.Focus();
				spokenBox.SelectAll();
				if (toast != null) page.owner.ShowToast(toast, null, null);
				return;
			}
			page.closeSheet?.Invoke();
			page.Reveal(id);
			if (toast != null) page.owner.ShowToast(toast, null, null);
		}

		internal void OnWordChanged(object sender, TextChangedEventArgs e)
		{
			if (word.Text.Length > 0) addedNote = "";
			Refresh();
		}

		internal void OnSpokenChanged(object sender, TextChangedEventArgs e) => Refresh();

		internal void OnChecked(object sender, RoutedEventArgs e)
		{
			Refresh();
			// Focus is deferred to Input priority so the spoken box, just made visible by Refresh,
			// can join the visual tree before FocusSpoken checks it.
			page.owner.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusSpoken));
		}

		internal void FocusSpoken()
		{
			if (spokenBox.IsVisible && PresentationSource.FromVisual(spokenBox) != null)
				spokenBox.Focus();
		}

		internal void OnUnchecked(object sender, RoutedEventArgs e) => Refresh();

		internal void OnKeyDown(object sender, KeyEventArgs e)
		{
			// Shift+Enter is left to the text box. Enter with no modifier, or with any other one,
			// submits.
			if (e.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift)
			{
				e.Handled = true;
				Submit();
			}
		}

		internal void OnSubmitClick(object sender, RoutedEventArgs e) => Submit();

		internal bool IsUnchanged() => !IsDirty();

		internal string DraftKey()
		{
			if (!IsDirty()) return "";
			return "word:" + word.Text + "\u0001" + spoken.Text + "\u0001" + check.IsChecked.ToString();
		}

		internal void FocusWord()
		{
			if (wordBox.IsVisible)
			{
				wordBox.Focus();
				wordBox.SelectAll();
			}
		}
	}

	private sealed class HistoryView
	{
		public MainWindow owner = null!;
		public PortalIconButton more = null!;
		public PortalSearch search = null!;
		public KeyEventHandler find = null!;
		/// <summary>
		/// The last (all, dictations, translations) triple, cached so segments are rebuilt only
		/// when a count changes.
		/// </summary>
		public (int All, int Dictations, int Translations)? counts;
		public PortalSegmented? segments;
		/// <summary>
		/// The number of entries rendered, reset to 60 whenever the filter or query changes.
		/// </summary>
		public int shown;
		public AdaptiveRow filterRow = null!;
		public TextBlock count = null!;
		public StackPanel entries = null!;
		public Border recordings = null!;
		public string query = "";
		public DispatcherTimer debounce = null!;

		internal void OnMoreClick(object sender, RoutedEventArgs e) => owner.OpenHistoryMenu(more);

		internal void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && search.IsVisible && !owner.settingsOpen)
			{
				search.Open();
				e.Handled = true;
			}
		}

		internal void UpdateSegments(int all, int translations)
		{
			// For example, all = 10 and translations = 3 gives (10, 7, 3).
			var next = (all, all - translations, translations);
			if (counts == next && segments != null) return;
			counts = next;
			var hadFocus = segments?.IsKeyboardFocusWithin ?? false;
			segments = new PortalSegmented(new[]
			{
				new Segment("All", "All", all),
				new Segment("Dictations", "Dictations", all - translations),
				new Segment("Translations", "Translations", translations),
			}, owner.historyFilter, ControlSize.Regular, "Show");
			segments.SelectionChanged += value =>
			{
				owner.historyFilter = (string)value;
				shown = 60;
				Render();
			};
			// Measured with unbounded space so the row gets the segments' natural width as its
			// minimum leading width.
			segments.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			filterRow.MinimumLeadingWidth = segments.DesiredSize.Width;
			filterRow.Children.Clear();
			filterRow.Children.Add(segments);
			filterRow.Children.Add(count);
			// Keyboard focus moves to the checked segment of the new control only if the replaced
			// one held it.
			if (hadFocus) segments.Buttons.FirstOrDefault(b => b.IsChecked == true)?.Focus();
		}

		internal void Render()
		{
			entries.Children.Clear();
			var all = owner.storage.History.ToArray();
			var translations = all.Count(IsTranslation);
			UpdateSegments(all.Length, translations);
			owner.RenderRecordings(recordings, query.Length == 0, Render);
			var compare = CultureInfo.CurrentCulture.CompareInfo;
			// An empty query matches everything. Otherwise Text, Raw or Target must contain it
			// under a culture-aware compare that ignores case, diacritics and width. Results are
			// then filtered and sorted newest first.
			var found = all
				.Where(x => query.Length == 0 || new[] { x.Text, x.Raw, x.Target }.Any(value =>
					!string.IsNullOrEmpty(value) && compare.IndexOf(value, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) >= 0))
				.Where(MatchesFilter)
				.OrderByDescending(x => x.Date)
				.ToArray();
			count.Text = query.Length != 0
				? found.Length == 1 ? "1 match" : $"{found.Length:N0} matches"
				: found.Length == 1 ? "1 dictation" : $"{found.Length:N0} dictations";
			if (found.Length == 0)
			{
				entries.Children.Add(owner.HistoryEmpty(all.Length, query, translations));
				return;
			}
			// Only the first `shown` entries are grouped, by local calendar day. The list is
			// already sorted, so days come out newest first. With 75 found and shown at 60, the
			// button reads "Show more (15 more)".
			foreach (var day in found.Take(shown).GroupBy(x => x.Date.LocalDateTime.Date))
			{
				var heading = PortalControls.Text(DayTitle(day.Key), PortalControls.Style(12.5, FontWeights.Medium), "ink3", false);
				// The first heading gets a slightly larger top margin than later ones.
				heading.Margin = new Thickness(2, entries.Children.Count == 0 ? 18.5 : 18.33, 2, 7.67);
				AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
				entries.Children.Add(heading);
				var rows = new StackPanel();
				// The third argument is true only for the first row of each card.
				foreach (var entry in day) rows.Children.Add(owner.HistoryRowFor(entry, query, rows.Children.Count == 0));
				var card = new StrokedBorder { Child = rows, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };
				card.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
				card.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
				PortalControls.ClipRounded(card, 12);
				AutomationProperties.SetName(card, heading.Text);
				entries.Children.Add(card);
			}
			if (found.Length > shown)
			{
				var showMore = PortalControls.Pill($"Show more ({found.Length - shown:N0} more)", PillKind.Soft, ControlSize.Small, null, false, ShowMore);
				showMore.HorizontalAlignment = HorizontalAlignment.Center;
				showMore.Margin = new Thickness(0, 16, 0, 0);
				entries.Children.Add(showMore);
			}
		}

		/// <summary>
		/// "All" keeps every entry and "Translations" keeps translations. Any other value keeps
		/// only entries that are not translations.
		/// </summary>
		internal bool MatchesFilter(HistoryEntry x) =>
			owner.historyFilter == "All" || (owner.historyFilter == "Translations") == IsTranslation(x);

		internal void ShowMore()
		{
			shown += 60;
			Render();
		}

		internal void OnDebounceTick(object? sender, EventArgs e)
		{
			// Stopping the timer makes each pause in typing render once.
			debounce.Stop();
			query = search.Text.Trim();
			shown = 60;
			Render();
		}

		/// <summary>
		/// Clearing the search renders at once. Other text restarts the timer, so the render waits
		/// until typing pauses.
		/// </summary>
		internal void OnSearchChanged(string text)
		{
			owner.historySearch = text;
			debounce.Stop();
			if (text.Trim().Length == 0)
			{
				query = "";
				shown = 60;
				Render();
				return;
			}
			debounce.Start();
		}

		internal void OnUnloaded(object sender, RoutedEventArgs e) => debounce.Stop();

		internal void RevealRecordings()
		{
			if (recordings.IsVisible) recordings.BringIntoView();
		}
	}

	private sealed partial class HistoryToggle
	{
		public MainWindow owner = null!;
		public PortalSwitch toggle = null!;
		public StrokedBorder tile = null!;
		public AdaptiveRow row = null!;
		public StackPanel text = null!;

		internal void OnToggled(bool on)
		{
			// If resetting IsChecked below raises this handler again, the values then match and
			// the call ends here.
			if (owner.controller.Settings.SaveHistory == on) return;
			try
			{
				// A snapshot is edited and handed to UpdateSettings. If that throws, the error
				// shows as a toast and the switch returns to the stored value.
				var settings = owner.controller.Settings.Snapshot();
				settings.SaveHistory = on;
				owner.controller.UpdateSettings(settings);
				owner.refreshHistory?.Invoke();
			}
			catch (Exception error)
			{
				owner.ShowToast(SafeError(error), null, null);
				toggle.IsChecked = owner.controller.Settings.SaveHistory;
			}
		}
	}
}
