/*
 * Builds the home page of the main window: a card with the dictation-history privacy switch, a
 * card for saved recordings with retry, show-file and discard actions, a layout that switches
 * between one and two columns by width, and a title-and-banner area at the top. Home creates the
 * page. It resets homeTopKey and homeWasIdle before calling UpdateHome, so the first update always
 * rebuilds the header and recounts saved recordings. Later UpdateHome calls rebuild the header
 * only when a key built from its text changes. RenderRecordings keeps the chosen archive path in
 * selectedRecording across rebuilds and re-renders through the refresh callback its caller passes
 * in. Subscriptions to controller.RecordingsChanged last only while the card is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Globalization;
using System.IO;
using System.Net.Http;

using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media;

using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
/// <summary>
/// The card is a two-column grid. The lock tile sits in the auto-width column, and an AdaptiveRow
/// holding the explanation text and the switch row fills the star column.
/// </summary>
private FrameworkElement PrivacyCard()
{
	StrokedBorder tile = new()
	{
		Width = 30,
		Height = 30,
		CornerRadius = new(9),
		BorderThickness = new(1),
		VerticalAlignment = VerticalAlignment.Center,
		Child = PortalControls.Glyph("lock", 14, "ink2", 30, 0),
		RenderTransform = new TranslateTransform(0, 1)
	};
	tile.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
	tile.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
	StackPanel text = PortalControls.VStack(0,
		PortalControls.Text("Saved only on this computer", Portal.SettingTitle, "ink1", true),
		PortalControls.Text("Keeps your last 500 dictations on this computer. Turning this off keeps existing entries until you clear them.", Portal.Secondary, "ink3", true));
	// The switch starts from the stored SaveHistory setting. Its Checked and Unchecked events go
	// to a HistoryToggle instance that holds this window, the switch, the tile and the text.
	PortalSwitch toggle = new("Save dictation history", controller.Settings.SaveHistory);
	AutomationProperties.SetAutomationId(toggle, "HistorySaveSwitch");
	HistoryToggle history = new() { owner = this, toggle = toggle, tile = tile, text = text };
	toggle.Checked += history.OnChecked;
	toggle.Unchecked += history.OnUnchecked;
	System.Windows.Controls.TextBlock switchLabel = PortalControls.Text(
		"Save dictation history", PortalControls.Style(13, FontWeights.Normal), "ink2", false);
	StackPanel switchRow = PortalControls.HStack(10, switchLabel, toggle);
	switchRow.MinHeight = 32;
	switchRow.Background = Brushes.Transparent;
	switchRow.Cursor = Cursors.Hand;
	switchLabel.MouseLeftButtonUp += (_, _) =>
	{
		// Clicking the label flips the switch. Comparing with true turns both false and null into
		// checked.
		toggle.IsChecked = toggle.IsChecked != true;
	};
	// The leading text column needs at least 220, or more if the measured width for that sentence
	// at 13 pt is larger. Below that width, AdaptiveRow works with StackedGap instead of Gap.
	double copyWidth = Math.Max(220, PortalControls.WidestWord(
		"Keeps your last 500 dictations on this computer.", 13, FontWeights.Normal));
	AdaptiveRow row = new()
	{
		Gap = 12,
		StackedGap = 10,
		MinimumLeadingWidth = copyWidth,
		Margin = new(12, 0, 0, 0)
	};
	row.Children.Add(text);
	row.Children.Add(switchRow);
	Grid grid = new()
	{
		ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new(1, GridUnitType.Star) } }
	};
	grid.Children.Add(tile);
	Grid.SetColumn(row, 1);
	grid.Children.Add(row);
	row.SizeChanged += (_, _) =>
	{
		// Runs on every resize of the row: it waits for a layout pass, then brings the row into
		// view.
		WaitForLayoutPass();
		BringIntoView(row);
	};
	Border card = new()
	{
		Child = grid,
		Padding = new(14, 12, 14, 12),
		CornerRadius = new(12)
	};
	card.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin"));
	AutomationProperties.SetAutomationId(card, "HistoryPrivacy");
	return card;
}

private static RecordingChoice LoadRecording(string path)
{
	// A successful open gives a readable choice titled "date · duration". Any exception type not
	// listed in the filter propagates to the caller.
	try
	{
		using RecordingArchive archive = new(path);
		RecordingManifest manifest = archive.Manifest;
		return new RecordingChoice(
			path,
			$"{RecordingTimestamp(manifest.Created.ToLocalTime())} · {RecordingDuration(archive.Seconds)}",
			true,
			manifest);
	}
	catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
	{
		string fallbackDate;
		// The path is read as a directory here. If even its creation time fails, the title says
		// the date is unavailable, and the choice is unreadable with a null manifest.
		try { fallbackDate = RecordingTimestamp(Directory.GetCreationTime(path)); }
		catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException) { fallbackDate = "Date unavailable"; }
		return new(path, $"Unreadable recording · {fallbackDate}", false, null);
	}
}
private static string RecordingTimestamp(DateTimeOffset date) => RecordingTimestamp(date.DateTime);
/// <summary>
/// Gives the abbreviated month and day followed by the culture's long time pattern, for example
/// "Mar 5, 3:04:09 PM" in en-US.
/// </summary>
private static string RecordingTimestamp(DateTime date) => date.ToString("MMM d, ", CultureInfo.CurrentCulture) + date.ToString("T", CultureInfo.CurrentCulture);
private static string RecordingDuration(double seconds)
{
	// NaN, infinities and negative values all show as "0.0 s".
	if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
	if (seconds < 60) return seconds.ToString("0.0", CultureInfo.CurrentCulture) + " s";
	int total = (int)seconds;
	// Above one minute, seconds are truncated, not rounded. For example, 75.9 becomes total 75 and
	// shows "1:15", and 3725 shows "1:02:05".
	return total < 3600 ? $"{total / 60}:{total % 60:00}" : $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}";
}

private void RenderRecordings(Border host, bool searchEmpty, Action refresh)
{
	List<RecordingChoice> choices = RecordingArchive.List(storage).Select(LoadRecording).ToList();
	// The card is still built when a search is active, but the host stays collapsed. With no
	// recordings, the host is cleared and the selection dropped.
	host.Visibility = searchEmpty && choices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
	if (choices.Count == 0)
	{
		host.Child = null;
		selectedRecording = null;
		return;
	}
	// A remembered path that no longer exists falls back to the first readable recording, or to
	// the first one if none is readable. This keeps the First call below from throwing.
	if (!choices.Any(c => c.Path == selectedRecording)) selectedRecording = (choices.FirstOrDefault(c => c.Readable) ?? choices[0]).Path;
	RecordingChoice selected = choices.First(c => c.Path == selectedRecording);
	System.Windows.Controls.TextBlock title = HubControls.Text(choices.Count == 1 ? "Your recording is saved" : "Your recordings are saved", 15, FontWeights.SemiBold, null, false);
	StackPanel header = PortalControls.HStack(6, PortalControls.Glyph("arrow.clockwise.circle", 15, null, 17, 0), title);
	header.SetResourceReference(TextElement.ForegroundProperty, "InkBrush");
	AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
	List<UIElement> rows = [header];
	PortalSelect? picker = null;
	// A picker appears only for two or more recordings. Picking one stores its path and calls
	// refresh, which rebuilds this card around the new selection.
	if (choices.Count > 1)
	{
		IEnumerable<SelectOption> options = choices.Select(c => new SelectOption(c.Path, c.Title));
		picker = new PortalSelect("Saved recording", options, selected.Path, false, false);
		picker.SelectionChanged += _ =>
		{
			selectedRecording = (string)picker.SelectedValue!;
			refresh();
		};
		rows.Add(picker);
	}
	else
	{
		rows.Add(HubControls.Text(selected.Title, 13, FontWeights.Normal, "HelperTextBrush", true));
	}
	System.Windows.Controls.TextBlock Line(string text, bool warning) => HubControls.Text(text, 12, FontWeights.Normal, warning ? "WarningBrush" : "HelperTextBrush", true);
	if (!selected.Readable) rows.Add(Line("This recording can’t be read. You can still inspect its files.", true));
	else
	{
		// Readable choices always carry a manifest, because LoadRecording passes null only in its
		// failure branch.
		RecordingManifest m = selected.Manifest!;
		if (m.CaptureWarning is string warning) rows.Add(Line(warning, true));
		// The recover deadline is the cancel time plus 24 hours, shown in local time.
		if (m.CancelledAt is DateTimeOffset cancelled) rows.Add(Line($"Cancelled recording. Recover before {cancelled.AddHours(24).ToLocalTime():MMM d, h:mm tt}. It is removed on a later app start.", false));
		if (m.KeptAfterEmptyResultAt is not null)
			rows.Add(Line("No words were returned. This recording is kept for 24 hours so you can retry.", false));
		// Delivered takes precedence, so the transcript-saved line appears only for undelivered
		// recordings.
		if (m.Delivered) rows.Add(Line("Its text was already delivered. Retry to get it again.", false));
		else if (m.TranscriptionComplete) rows.Add(Line("Its transcript is saved. Retry to deliver it.", false));
		rows.Add(Line("Retry when your connection is ready. Cancelling a retry keeps the recording.", false));
	}
	// Primary (Retry) leftmost; hierarchy is styling, not position.
	PortalButton retry = HubControls.Button("Retry recording", HubKind.Primary, false, null);
	AutomationProperties.SetName(retry, "Retry recording, " + selected.Title);
	AutomationProperties.SetAutomationId(retry, "RetryRecording");
	PortalButton reveal = HubControls.Button("Show file", HubKind.Secondary, false, null);
	AutomationProperties.SetName(reveal, "Show file, " + selected.Title);
	PortalButton discard = HubControls.Button("Discard…", HubKind.Ghost, true, null);
	AutomationProperties.SetName(discard, "Discard recording, " + selected.Title);
	AutomationProperties.SetAutomationId(discard, "DiscardRecording");
	// Disables the button and calls RetryAsync with the selected path, and with whether keyboard
	// focus is inside the button. A false result takes the controller's state text as the failure.
	// The listed exceptions give a fixed message, and others propagate.
	retry.Click += async (_, _) =>
	{
		retry.IsEnabled = false;
		retry.Content = "Retrying…";
		string? failure = null;
		try { if (!await controller.RetryAsync(retry.IsKeyboardFocusWithin, selected.Path)) failure = controller.State; }
		catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException or TimeoutException or ObjectDisposedException or InvalidOperationException)
		{
			failure = "Couldn’t deliver the text. Your recording is saved; retry when your connection is ready.";
		}
		if (failure is null) { ResetRetryButton(); return; }
		// For a failure the controller calls stable, with a connection configured, the whole
		// current page is re-navigated instead of just re-enabling the button.
		if (controller.HasStableTranscriptionRetryState(failure) && ConnectionConfigured()) Navigate(current);
		else ResetRetryButton();
	};
	void ResetRetryButton()
	{
		retry.IsEnabled = true;
		retry.Content = "Retry recording";
	}
	reveal.Click += (_, _) => ShowRecordingFile(selected);
	// Holding either Shift key skips the confirmation. The stronger warning appears only when the
	// manifest says the text was not delivered. Unreadable recordings have no manifest and get the
	// milder text.
	discard.Click += (_, _) =>
	{
		if (!System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)
			&& !Confirm("Discard this recording?", selected.Manifest?.Delivered == false
				? "Its text is not saved. The recording is removed now and cannot be recovered."
				: "This removes the saved recording. Text already written is unchanged.", "Discard recording"))
			return;
		controller.DiscardDiagnosticsRecording(selected.Path);
		// Retain keyboard focus: the discarded row is gone, so the Discard
		// button would otherwise vanish with it.
		selectedRecording = null;
		refresh();
		if (host.Child is not null) PortalWindow.FocusSoon(discard);
	};
	// Sets the button's starting text and enabled state through the same helper the click handler
	// uses.
	ResetRetryButton();
	// Discard stands alone on the right; the paired actions lead on the left.
	DockPanel actionDock = new() { LastChildFill = false };
	DockPanel.SetDock(discard, Dock.Right);
	actionDock.Children.Add(discard);
	StackPanel pairedActions = PortalControls.HStack(8, retry, reveal);
	DockPanel.SetDock(pairedActions, Dock.Left);
	actionDock.Children.Add(pairedActions);
	rows.Add(actionDock);
	StrokedBorder recordingCard = new()
	{
		Child = PortalControls.VStack(12, rows.ToArray()),
		Padding = new(ProductDesign.Metric("cardPadding")),
		CornerRadius = new(ProductDesign.Metric("cardRadius")),
		BorderThickness = new(1)
	};
	recordingCard.SetResourceReference(Border.BackgroundProperty, "CardBrush");
	recordingCard.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
	AutomationProperties.SetName(recordingCard, "Saved recordings");
	// The handler queues a re-show of the current page on the dispatcher. It is kept in one
	// delegate variable so the Unloaded removal matches the exact instance added on Loaded, and
	// the controller stops holding the card once it leaves the tree.
	void RecordingsChanged() => Dispatcher.BeginInvoke(new Action(() => ShowPage(current, true)));
	Action changed = RecordingsChanged;
	recordingCard.Loaded += (_, _) => controller.RecordingsChanged += changed;
	recordingCard.Unloaded += (_, _) => controller.RecordingsChanged -= changed;
	host.Child = recordingCard;
}

// The ordered modifier words of the live shortcut, for the key presentation.
private static IEnumerable<string> ShortcutParts(string label) =>
	label.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

// Presentation labels reuse the same enum-to-label conversion the pickers use.
private static string ModeName(RewriteMode mode) =>
	new OptionLabel().Convert(mode, typeof(string), null!, CultureInfo.CurrentCulture)!.ToString()!;

/// <summary>
/// Codes with no catalog name show as the raw code. An empty list reads as automatic detection.
/// </summary>
private static string LanguageNames(IEnumerable<string> codes)
{
	string[] names = codes.Select(code =>
		LanguageCatalog.All.FirstOrDefault(x => x.Code == code).Name ?? code).ToArray();
	return names.Length == 0 ? "Detect automatically" : string.Join(", ", names);
}

private static System.Windows.Controls.TextBlock CardTitle(string text)
{
	System.Windows.Controls.TextBlock title = Label(text, 17, true);
	title.Margin = new(0, 0, 0, 10);
	AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
	return title;
}

private void Home(bool animate)
{
	// Persistent banner area; UpdateHome refreshes it in place.
	homeTop = new();
	page.Children.Add(homeTop);
	// The empty key and false idle flag make the UpdateHome call below rebuild the header and
	// recount saved recordings.
	homeTopKey = "";
	homeWasIdle = false;
	UpdateHome();
	Settings settings = controller.Settings;
	UsageInsights insights = new(
		storage.Usage,
		storage.UsageCoverage,
		DateTime.Today,
		CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
	HomeInsightsPanel insightsPanel = new(
		insights,
		settings.KeepUsageStatistics,
		storage.UsageWarning,
		animate);
	StackPanel main = new();
	main.Children.Add(insightsPanel);
	main.Children.Add(Recent());
	UIElement shortcuts = ShortcutsCard();
	UIElement setup = SetupCard();
	Grid columns = new();
	// The side column stays top-aligned so a tall column does not stretch.
	StackPanel side = new() { VerticalAlignment = VerticalAlignment.Top };
	Grid pair = new() { Margin = new(0, 24, 0, 0) };
	TranslateTransform shift = new();
	side.RenderTransform = shift;
	page.Children.Add(columns);
	// Null means no layout has been built yet, so the first Layout call always builds one.
	bool? wide = null;
	void Layout()
	{
		bool nextWide = columns.ActualWidth >= ProductDesign.Metric("homeTwoColumnWidth");
		// Layout rebuilds only when the mode flips. Resizes that keep the same mode are left to
		// the grids.
		if (nextWide == wide) return;
		wide = nextWide;
		// Every panel that may still hold the shared elements is emptied first. A WPF element can
		// have only one logical parent, so adding it to a new panel would otherwise throw.
		columns.Children.Clear();
		columns.ColumnDefinitions.Clear();
		columns.RowDefinitions.Clear();
		pair.Children.Clear();
		pair.ColumnDefinitions.Clear();
		side.Children.Clear();
		double spacing = ProductDesign.Metric("homeColumnSpacing");
		if (wide == true)
		{
			columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			columns.ColumnDefinitions.Add(new() { Width = new(spacing) });
			columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			side.Children.Add(shortcuts);
			side.Children.Add(setup);
			Grid.SetRow(main, 0);
			Grid.SetColumn(main, 0);
			columns.Children.Add(main);
			Grid.SetColumn(side, 2);
			columns.Children.Add(side);
		}
		else
		{
			columns.RowDefinitions.Add(new() { Height = GridLength.Auto });
			columns.RowDefinitions.Add(new() { Height = GridLength.Auto });
			pair.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			pair.ColumnDefinitions.Add(new() { Width = new(spacing) });
			pair.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			Grid.SetColumn(shortcuts, 0);
			pair.Children.Add(shortcuts);
			Grid.SetColumn(setup, 2);
			pair.Children.Add(setup);
			Grid.SetRow(main, 0);
			Grid.SetColumn(main, 0);
			columns.Children.Add(main);
			Grid.SetRow(pair, 1);
			columns.Children.Add(pair);
		}
	}
	// In the wide layout the side column follows the scroll while the main
	// column still has room beside it.
	void PageScrolled()
	{
		// In the narrow layout the side cards sit below the main column and never shift.
		if (wide != true) { shift.Y = 0; return; }
		ScrollViewer? host = scroller;
		if (host is null)
			return;
		double room = Math.Max(0, main.ActualHeight - side.ActualHeight);
		// The shift follows the scroll offset but never goes past the height the main column
		// extends beyond the side column. With main 1200 and side 500, an offset of 300 shifts by
		// 300, and an offset of 900 stops at 700.
		shift.Y = Math.Min(room, Math.Max(0, host.VerticalOffset));
	}
	Layout();
	// The function is stored in pageScrolled; its other caller is not in this file, while
	// side-column resizes here also call it.
	pageScrolled = PageScrolled;
	columns.SizeChanged += (_, _) => Layout();
	side.SizeChanged += (_, _) => PageScrolled();
	// ActualWidth is zero before the first layout pass, so the call above picks the narrow layout.
	// Loaded and SizeChanged correct it once real widths exist.
	columns.Loaded += (_, _) => Layout();
}

// Rebuilds the home title and banners only when their content changes.
private void UpdateHome()
{
	// Nothing is done unless Home has built the header area and Home is still the current page.
	if (homeTop is null || current != "Home")
		return;
	Settings s = controller.Settings;
	bool connected = ConnectionConfigured();
	bool idle = !controller.IsBusy;
	string? verb = null, title = null;
	string[] caps = [];
	// Saved recordings are recounted only on the change from busy to idle, not on every update. A
	// listing failure counts as none.
	if (idle && !homeWasIdle) try { homeRecordings = RecordingArchive.List(storage).Count(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { homeRecordings = 0; }
	homeWasIdle = idle;
	string sub;
	// The checks run in priority order: recording, then dictation work, then account change, then
	// onboarding, then connection. The shortcut prompt is the fallback.
	if (controller.IsRecording)
	{
		title = controller.State.Contains("translate", StringComparison.OrdinalIgnoreCase)
			? "Speak to translate."
			: "Go ahead, I’m listening.";
		sub = s.HoldToTalkOnly
			? $"Release {s.ShortcutLabel} to finish. Esc to cancel."
			: $"Press {s.ShortcutLabel} to finish. Esc to cancel.";
	}
	else if (controller.HasDictationWork)
	{
		// The match is case-sensitive on "ecover", so state text containing either "Recover" or
		// "recover" selects this branch.
		if (controller.State.Contains("ecover", StringComparison.Ordinal))
		{
			title = "Picking up where you left off.";
			sub = "Resuming your saved audio. Esc stops the retry and keeps the recording.";
		}
		else if (Transcribing)
		{
			title = "Turning speech into text.";
			sub = "Your recording is saved while it’s transcribed. Esc to cancel.";
		}
		else
		{
			title = "Getting your words ready.";
			sub = "Finishing punctuation and cleanup. Esc to cancel.";
		}
	}
	else if (controller.AccountChanging)
	{
		title = "Connecting to Expertise.";
		sub = "Finish signing in in your browser, or cancel from Settings → Account.";
	}
	else if (!s.OnboardingComplete)
	{
		title = "Finish your setup.";
		sub = "Continue your microphone, shortcut and practice checks.";
	}
	else if (!connected)
	{
		title = "Let’s restore your connection.";
		sub = "Your setup is saved. Retry the connection below; setup does not need to be repeated.";
	}
	else
	{
		// Only this branch sets a verb and leaves the title null, which makes TitleBlock draw the
		// keycap prompt.
		verb = s.HoldToTalkOnly ? "Hold" : "Press";
		caps = ShortcutParts(s.ShortcutLabel).ToArray();
		sub = s.HoldToTalkOnly ? "Release to finish · Esc cancels" : "Press again to finish · Esc cancels";
	}
	// Banners show only while idle.
	List<HomeBanner> banners = [];
	if (idle && !s.OnboardingComplete)
		banners.Add(new("setup", "exclamationmark.triangle", "Setup incomplete", [], "Finish setup", true, RequestSetup));
	if (idle && !connected)
		banners.Add(new("connection", "exclamationmark.triangle", "Connection unavailable",
			[s.UsePersonalKeys
				? "Your personal connection needs attention. Your microphone and shortcut checks are kept while you repair it."
				: "Sign in to Expertise to dictate. Your microphone and shortcut checks are kept."],
			"Open connection settings", false, OpenConnection));
	if (idle && homeRecordings > 0)
		banners.Add(new("recordings", "arrow.clockwise.circle",
			homeRecordings == 1 ? "1 saved recording is waiting to be transcribed." : $"{homeRecordings:N0} saved recordings are waiting to be transcribed.",
			[], "View in History", false, () => Navigate("Saved recordings")));
	// The key covers every visible string of the header and banners. An unchanged key returns
	// early, which keeps focus and automation elements stable across repeated updates.
	string key = $"{verb}|{title}|{string.Join("+", caps)}|{sub}|{string.Join(",", banners.Select(b => b.Id + ":" + b.Title + ":" + string.Join(" ", b.Lines)))}";
	if (key == homeTopKey)
		return;
	homeTopKey = key;
	homeTop.Children.Clear();
	homeTop.Children.Add(TitleBlock(verb, caps, title, sub, s.ShortcutLabel));
	if (banners.Count > 0)
	{
		StackPanel stack = new() { Margin = new(0, 0, 0, 16) };
		foreach (HomeBanner item in banners)
		{
			PortalButton link = PortalControls.Pill(item.Action,
				item.Primary ? PillKind.Green : PillKind.Soft, ControlSize.Regular, null, false, item.Run);
			AutomationProperties.SetAutomationId(link, "home-banner-" + item.Id + "-action");
			HomeA11y banner = new(
				PortalControls.AttentionBanner(item.Glyph, item.Title, item.Lines, false, link),
				item.Title, "home-banner-" + item.Id, AutomationControlType.Group, false);
			// Every banner after the first gets an 8-unit top gap.
			if (stack.Children.Count > 0) banner.Margin = new(0, 8, 0, 0);
			stack.Children.Add(banner);
		}
		homeTop.Children.Add(stack);
	}
}

// The page headline: either the shortcut prompt with its keycaps or a plain
// title, with the subtitle beneath.
private static FrameworkElement TitleBlock(string? verb, string[] caps, string? title, string sub, string shortcut)
{
	// With a verb, the line is a composed flow of verb, keycaps and "and speak." Otherwise it is
	// plain title text, with null shown as empty.
	FrameworkElement line;
	if (verb is not null)
	{
		// Read as one automation name; the keycaps sit in their own row.
		HomeFlowPanel composed = new()
		{
			Spacing = 12,
			Combine = true,
			Children = { Portal.Text(verb, Portal.HomeTitle, "ink1", false) },
		};
		composed.Children.Add(PortalControls.HStack(8, [.. caps.Select(PortalControls.BigKeyCap)]));
		composed.Children.Add(Portal.Text("and speak.", Portal.HomeTitle, "ink1", false));
		// Screen readers get one name built from the full shortcut label instead of reading each
		// keycap separately.
		AutomationProperties.SetName(composed, verb + " " + shortcut + " and speak.");
		AutomationProperties.SetHeadingLevel(composed, AutomationHeadingLevel.Level1);
		line = composed;
	}
	else
	{
		line = new HomeTitleText(title ?? "", Portal.HomeTitle, "ink1", AutomationHeadingLevel.Level1);
	}
	AutomationProperties.SetAutomationId(line, "home-title");
	line.RenderTransform = new TranslateTransform(0, 0.67);
	System.Windows.Controls.TextBlock subLine = PortalControls.Text(
		sub, Portal.Lead, "ink3", true);
	subLine.Margin = new(0, 8, 0, 0);
	AutomationProperties.SetAutomationId(subLine, "home-subtitle");
	// Heading and subtitle stack with a 26-unit gap before the banners or content below.
	StackPanel block = new() { Margin = new(0, 4, 0, 26) };
	block.Children.Add(line);
	block.Children.Add(subLine);
	return block;
}
}
