/*
 * Builds the General, Dictation, Translation and Privacy settings pages of the main window from
 * rows, switches, selects and pills. Each switch or select gets a getter and a setter lambda over
 * the settings object. Refresh actions are added to settingsSync so labels, chips and notes can be
 * rewritten from the current settings. ShowWhen, EnableWhen and SyncHelp tie a row's visibility,
 * enabled state or help line to a condition in the same way. References that later handlers need
 * are kept in shared fields and in the ShortcutSettings and CaptureSettings objects: the
 * quickSettings map, the microphone-test meter, button and status, and the startup switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using ValriNor.Core;
using ValriNor.Platform;
using Drawing = System.Drawing;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
	void BuildGeneralSection()
	{
		var page = SettingsPage("General");
		var shortcut = SettingsGroup(page, "Shortcut", "keyboard");
		var keys = PortalControls.Text(controller.Settings.ShortcutLabel, Portal.SettingTitle, "ink1");
		var change = PortalControls.Pill(ProductDesign.Copy("shortcutChange"), PillKind.Soft, ControlSize.Small,
			click: OpenCustomKeysSheet);
		AutomationProperties.SetAutomationId(change, "shortcut-change");
		// The Change pill is disabled while hold-to-talk-only is on, and this is re-checked on
		// every sync rather than set once.
		settingsSync.Add(() => change.IsEnabled = !controller.Settings.HoldToTalkOnly);
		// The keys shown follow a shortcut saved from the sheet below.
		settingsSync.Add(() => keys.Text = controller.Settings.ShortcutLabel);
		var row = SettingsRowOf("Shortcut", ProductDesign.Copy("shortcutHelp"),
			PortalControls.HStack(12, keys, change));
		shortcut.Children.Add(row);
		// The help line under the shortcut row switches wording between hold-only and hold-or-tap,
		// following HoldToTalkOnly.
		SyncHelp(row, settings => settings.HoldToTalkOnly
			? "Hold the keys while speaking. Let go to finish."
			: "Hold to speak, or press once to start and again to finish.");

		// One hint states the whole story, once: switch languages, and double-press
		// to translate.
		var translateHint = SettingsUi.Note("", "ink3");
		// The hint appears only when double-press translation is on and tapping is allowed,
		// because a hold-only shortcut leaves no double-press to make.
		ShowWhen(translateHint, settings => settings.DoubleTapTranslates && !settings.HoldToTalkOnly);
		settingsSync.Add(() => translateHint.Text = LanguageHint());
		var note = PortalControls.VStack(4, translateHint,
			SettingsUi.Note(ProductDesign.Copy("silenceHelp"), "ink3"));
		// The negative top margin pulls the notes up under the shortcut row above them.
		note.Margin = new Thickness(0, -4, 0, 8);

		shortcut.Children.Add(note);
		var holdToTalk = SettingSwitch("Hold to speak",
			settings => settings.HoldToTalkOnly,
			(settings, on) => settings.HoldToTalkOnly = on);
		// The hold-to-speak switch can be changed only while no shortcut has been configured.
		EnableWhen(holdToTalk, () => !controller.HasConfiguredShortcut);
		shortcut.Children.Add(SettingsRowOf("Hold to speak",
			"When off, you can also tap to start and tap again to finish.", holdToTalk));
		var pasteLastToggle = SettingSwitch("Ctrl + Alt + V pastes your last dictation",
			settings => settings.PasteLastEnabled,
			(settings, on) => settings.PasteLastEnabled = on);
		var pasteKeys = PortalControls.KeyCaps(new[] { "Ctrl", "Alt", "V" });
		AutomationProperties.SetName(pasteKeys, "");
		shortcut.Children.Add(SettingsRowOf("Ctrl + Alt + V pastes your last dictation",
			"Types your most recent dictation into the selected text box again. When there is nothing to paste, and in Word, Excel and PowerPoint (Paste Special), the keys work as usual.",
			PortalControls.HStack(12, pasteKeys, pasteLastToggle)));

		var app = SettingsGroup(page, "App", "slider.horizontal.3");
		// The switch starts disabled until RefreshStartupAsync has read the real state.
		var startup = new PortalSwitch("Launch at login") { IsEnabled = false };
		var startupError = SettingsUi.Status("flag");
		startupError.Margin = new Thickness(0, 0, 0, 8);
		// These flags are captured by StartupChanged and RefreshStartupAsync, so reading the current
		// startup state can be told apart from a change by the user.
		var startupState = new ShortcutSettings { window = this, keys = keys, change = change, translateHint = translateHint,
			startup = startup, startupError = startupError, startupBusy = true, startupSaved = false };
		startup.Checked += startupState.StartupChanged;
		startup.Unchecked += startupState.StartupChanged;
		app.Children.Add(SettingsRowOf("Launch at login",
			"Keep ValriNor ready after you sign in to Windows.", startup));
		app.Children.Add(startupError);
		// The refresh is started and not awaited, so building the page does not wait for the
		// startup state to be read.
		_ = startupState.RefreshStartupAsync();
		var theme = SettingSelect("Appearance",
			new[] { ("System", "System"), ("Light", "Light"), ("Dark", "Dark") },
			settings => settings.Theme,
			(settings, value) => settings.Theme = value);
		// A theme change is also forwarded to the shared state object; the null-forgiving operator
		// assumes the select always reports a value.
		theme.SelectionChanged += value => startupState.ThemeChanged(value!);
		app.Children.Add(SettingsRowOf("Appearance", "System follows your Windows color mode.", theme));
		app.Children.Add(SettingsRowOf("Show a recording button",
			"Keep a small button on screen to start dictating with the mouse.",
			SettingSwitch("Show a recording button",
				settings => settings.ShowIdleHandle,
				(settings, on) => settings.ShowIdleHandle = on)));
		var soundPreview = PortalControls.IconButton("play.circle", "Preview start and stop sounds", PreviewSound);
		// The select maps a bool onto labels: true is shown as Minimal and false as Silent.
		var cue = SettingSelect("Sound",
			new[] { (true, "Minimal"), (false, "Silent") },
			settings => settings.SoundCues,
			(settings, value) => settings.SoundCues = value,
			labels: true);
		app.Children.Add(SettingsRowOf("Sound",
			ProductDesign.Copy("soundHelp"),
			PortalControls.HStack(6, soundPreview, cue)));
	}

	/// <summary>
	/// Ordinal prefix matching on "zh" accepts both "zh" and regional codes such as "zh-TW", while
	/// "yue" must match exactly.
	/// </summary>
	static bool SpeaksChinese(IEnumerable<string> codes)
		=> codes.Any(code => code.StartsWith("zh", StringComparison.Ordinal) || code == "yue");

	static string LanguageName(string code)
		=> LanguageCatalog.All.FirstOrDefault(x => x.Code == code).Name ?? code;

	static string SettingsLanguageSummary(IReadOnlyList<string> codes)
	{
		var names = codes.Select(LanguageName).ToArray();
		var shown = string.Join(", ", names.Take(2));
		// Up to two names are joined and any extra names are counted. For example, four codes give
		// "A, B +2", two give "A, B", and an empty list gives an empty string.
		return names.Length <= 2 ? shown : $"{shown} +{names.Length - 2}";
	}

	void BuildDictationSection()
	{
		var page = SettingsPage("Dictation");

		var languages = SettingsGroup(page, "Languages", "globe");
		var flow = SettingsUi.Flow();
		var edit = PortalControls.Pill("Edit", PillKind.Soft, ControlSize.Small,
			click: OpenLanguagesSheet);
		AutomationProperties.SetName(edit, "Languages you speak");
		AutomationProperties.SetAutomationId(edit, "settings-languages-edit");
		// The Edit pill is recorded under "Languages" in quickSettings so other parts of the
		// window can reach this control.
		quickSettings["Languages"] = edit;
		// One tooltip naming every chosen language, where the chips themselves may be clipped.
		var built = "";
		void SyncLanguages()
		{
			// The whole list of codes is the change key, so a change anywhere in it rebuilds the chips.
			if (built == string.Join(",", controller.Settings.Languages)) { return; }
			built = string.Join(",", controller.Settings.Languages);
			// The tooltip is reset only when the list changes, together with the chips it
			// describes.
			AppTips.Set(flow, $"{LanguageHint()}. Edit languages");
			// The old chips are removed before the list is rebuilt, so a language is never shown
			// twice.
			flow.Children.Clear();
			foreach (var code in controller.Settings.Languages)
			{
				var chip = PortalControls.Pill(LanguageName(code), PillKind.Soft, ControlSize.Small, click: OpenLanguagesSheet);
				AutomationProperties.SetAutomationId(chip, "language-" + code);
				AutomationProperties.SetName(chip, LanguageName(code));
				flow.Children.Add(chip);
			}
		}
		// The chips are built once right away and then again on each sync that sees a different
		// list.
		SyncLanguages();
		settingsSync.Add(SyncLanguages);
		languages.Children.Add(SettingsRowOf("Languages you speak",
			"Choose one or more. Dictation keeps the language you speak.", flow));
		// Chinese comes in two writings. Only offered when the person speaks Chinese.
		var writing = SettingSelect("Chinese writing",
			new[] { ("Simplified", "Simplified (简体)"), ("Traditional", "Traditional (繁體)") },
			settings => settings.ChineseVariant,
			(settings, value) => settings.ChineseVariant = value, labels: true);
		var writingRow = SettingsRowOf("Chinese writing", null, writing);
		// The row stays hidden until the language list contains a Chinese code, as SpeaksChinese
		// decides.
		ShowWhen(writingRow, settings => SpeaksChinese(settings.Languages));
		languages.Children.Add(writingRow);

		var rewrite = SettingsGroup(page, "Rewrite", "pencil.line");
		var modes = ModePicker("settings-rewrite");
		quickSettings["Rewrite"] = modes;
		// The help text starts from the current mode, and SyncHelp keeps it in step when the mode
		// changes.
		var rewriteRow = SettingsRowOf("Rewrite", ModeHelp(controller.Settings.Mode), modes, true);
		SyncHelp(rewriteRow, settings => ModeHelp(settings.Mode));
		// Index 1 is the second text block of the row, the one that gets the RewriteHelp
		// automation id.
		AutomationProperties.SetAutomationId(SettingsUi.Texts(rewriteRow)[1], "RewriteHelp");
		rewrite.Children.Add(rewriteRow);
		var example = SettingsUi.RewriteExample(out var exampleOutput, out var exampleNote);
		AutomationProperties.SetAutomationId(exampleOutput, "RewriteExample");
		AutomationProperties.SetAutomationId(exampleNote, "RewriteExampleHelp");
		// The before/after pair names the selected mode, and wording-only rewriting says so.
		settingsSync.Add(() => SettingsUi.SetRewriteExample(exampleOutput, exampleNote, controller.Settings.Mode));
		// The capture object holds the language flow, the Edit pill and the rewrite example text
		// so that its TestMicrophone handler can reach them.
		var capture = new CaptureSettings { window = this, flow = flow, edit = edit, output = exampleOutput, exampleNote = exampleNote };
		rewrite.Children.Add(example);
		var promptLink = PortalControls.Link("View and edit prompt…", OpenPromptSheet);
		AutomationProperties.SetAutomationId(promptLink, "edit-rewrite-prompt");
		AutomationProperties.SetHelpText(promptLink, "Edit and save the instructions used by Full rewrite");
		var promptRow = SettingsRowOf("Your rewrite prompt", "Using the default prompt.", promptLink);
		// An empty RewriteInstructions string counts as using the default prompt; any other text
		// counts as a custom prompt.
		SyncHelp(promptRow, settings => settings.RewriteInstructions.Length == 0
			? "Using the default prompt."
			: "Using your custom Full rewrite prompt.");
		rewrite.Children.Add(promptRow);

		var mic = SettingsGroup(page, "Microphone", "mic");
		// The first entry, with an empty id, stands for the system default device.
		var devices = new List<(string, string)> { ("", "System default") };
		// Only these three exception types are swallowed; in that case the list keeps just the
		// default entry.
		try { devices.AddRange(AudioCapture.Devices().Select(d => (d.Id, d.Name))); }
		catch (Exception ex) when (ex is InvalidOperationException or COMException or UnauthorizedAccessException)
		{
			// Saved preferences may still know this device; the picker then says it is not connected.
		}

		var savedMic = controller.Settings.MicrophoneId;
		// A saved id that matches no listed device still gets an entry, so the picker can show it
		// instead of losing the selection.
		if (!devices.Any(device => device.Item1 == savedMic)) { devices.Add((savedMic, "Saved microphone (not connected)")); }

		var picker = SettingSelect("Microphone", devices,
			settings => settings.MicrophoneId,
			(settings, value) => settings.MicrophoneId = value);
		quickSettings["Microphone"] = picker;
		// Changing the input device stops a microphone test that is running.
		picker.SelectionChanged += _ => StopMicTest();
		// The picker is locked while the app is busy or a microphone test is running, so the
		// device can't change during use.
		EnableWhen(picker, () => !controller.IsBusy && !testingMic);
		mic.Children.Add(SettingsRowOf("Input", null, picker));
		var meter = SettingsUi.Meter(out var meterBars);
		// The meter, its bars, the test button and the status label are stored in window fields so
		// the microphone test code can update them.
		settingsMicMeter = meter;
		micTestBars = meterBars;
		var test = PortalControls.Pill("Test microphone", PillKind.Soft, ControlSize.Small,
			click: capture.TestMicrophone);
		AutomationProperties.SetAutomationId(test, "MicrophoneTest");
		micTestButton = test;
		mic.Children.Add(SettingsRowOf("Test microphone", "Check that ValriNor can hear you.",
			PortalControls.HStack(12, meter, test)));
		var status = SettingsUi.Status("ink3");
		status.Margin = new Thickness(0, -4, 0, 8);
		micTestStatus = status;
		mic.Children.Add(status);
	}

	void BuildTranslationSection()
	{
		var page = SettingsPage("Translation");
		var group = SettingsGroup(page, "Translate while you dictate", "character.bubble");
		var doubleTap = SettingSwitch("Double-press to translate",
			settings => settings.DoubleTapTranslates,
			(settings, on) => settings.DoubleTapTranslates = on);
		// The double-press switch is usable only when no separate translation shortcut exists.
		EnableWhen(doubleTap, () => !controller.HasSeparateTranslationShortcut);
		group.Children.Add(SettingsRowOf("Double-press to translate",
			"Press your speaking keys twice quickly to start translation.", doubleTap));
		var target = SettingSelect("Translation language",
			TranslationLanguage.All.Select(l => (l.Code, l.Name)),
			settings => TranslationLanguage.Find(settings.TranslationLanguage).Code,
			(settings, value) => settings.TranslationLanguage = value, labels: true);
		SettingsUi.Nudge(target, 0, 0.6);
		group.Children.Add(SettingsRowOf("Translate into",
			"Used by double-press and Start translation in the tray menu.", target));

		var favorites = SettingsUi.Flow();
		AutomationProperties.SetAutomationId(favorites, "translation-favorites");
		AutomationProperties.SetName(favorites, "Quick-switch languages");
		var add = PortalControls.Pill("Add language", PillKind.Soft,
			ControlSize.Small, "plus");
		AutomationProperties.SetAutomationId(add, "translation-favorites-add");
		// The click opens the menu directly and marks the event handled, so a left click shows the
		// same menu as a right click.
		// Opening through IsOpen raises no ContextMenuOpening, so the click fills the menu itself.
		add.Click += (_, e) => { if (FillFavoriteAdd(add.ContextMenu!)) add.ContextMenu.IsOpen = true; e.Handled = true; };
		// A right-click opening is cancelled when FillFavoriteAdd reports that there is nothing to
		// put in the menu.
		add.ContextMenuOpening += (_, e) => e.Handled = !FillFavoriteAdd(add.ContextMenu!);
		add.ContextMenu = new ContextMenu();
		// The seed is a value no joined list of real codes equals, so the first SyncFavorites
		// always builds the chips, even when the favorites list is empty and the key is "".
		var built = "\u0001";
		void SyncFavorites()
		{
			// Like the languages row, the whole list of codes is the change key.
			if (built == string.Join(",", controller.Settings.TranslationFavorites)) { return; }
			built = string.Join(",", controller.Settings.TranslationFavorites);
			AppTips.Set(favorites, SettingsLanguageSummary(controller.Settings.TranslationFavorites));
			// Clear also removes the Add language pill, which is why it is added back after the
			// chips.
			favorites.Children.Clear();
			foreach (var code in controller.Settings.TranslationFavorites)
			{
				var language = TranslationLanguage.Find(code);
				var chip = FavoriteChip(favorites, code, language.Name);
				AutomationProperties.SetAutomationId(chip, "translation-favorite-" + code);
				AutomationProperties.SetName(chip, language.Name);
				favorites.Children.Add(chip);
			}

			// The Add pill goes last, so it always comes after the favorite chips.
			favorites.Children.Add(add);
		}
		SyncFavorites();
		settingsSync.Add(SyncFavorites);
		group.Children.Add(SettingsRowOf("Quick-switch languages",
			ProductDesign.Copy("translationFavoritesHelp"), favorites, last: true));

		var notes = SettingsUi.Note("", "ink3");
		notes.Margin = new Thickness(0, 4, 0, 0);
		group.Children.Add(notes);
		// Every line follows the settings so that turning double-press on or off
		// updates the screen in front of her.
		settingsSync.Add(() => notes.Text = TranslationSummary());
	}
	void BuildPrivacySection()
	{
		var page = SettingsPage("Privacy", "");
		// Updating the lead in place avoids rebuilding the page.
		if (SectionLead(page) is { } lead)
		{
			// The lead's wording follows UsePersonalKeys, which decides where audio and text are
			// sent.
			settingsSync.Add(() => lead.Text = controller.Settings.UsePersonalKeys
				? "Audio is sent to your transcription provider. Text is sent for cleanup. Saved history and recovery recordings stay on this computer."
				: "Transcription audio goes to OpenAI using access issued by Brightwell. Rewriting goes through the Brightwell service. History and recovery recordings stay on this computer.");
		}

		var data = SettingsGroup(page, "History", "lock");
		data.Children.Add(SettingsRowOf("Save dictation history",
			"Keeps your last 500 dictations on this computer. Turning this off keeps existing entries until you clear them.",
			SettingSwitch("Save dictation history",
				settings => settings.SaveHistory,
				(settings, on) => settings.SaveHistory = on)));
		data.Children.Add(SettingsRowOf("Keep usage statistics",
			"Daily counts only, kept on this computer: dictations, words and time. No text and no app names. Turning this off keeps existing counts until you clear them. Powers Insights on Home.",
			SettingSwitch("Keep usage statistics",
				settings => settings.KeepUsageStatistics,
				(settings, on) => settings.KeepUsageStatistics = on)));
		var clearUsage = PortalControls.Pill("Clear usage statistics…",
			PillKind.Danger, ControlSize.Small,
			click: () =>
			{
				// Declining the confirmation leaves both the storage and the screen untouched.
				if (!uiActions.Confirm("This removes the daily counts behind Insights. Saved history is not affected.", "Clear usage statistics?"))
				{
					return;
				}

				try
				{
					storage.ClearUsage();
					// Pages that show usage counts are marked stale so they reload after the
					// clear.
					pageStale = true;
					ShowToast("Usage statistics cleared.");
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					// The old file is still in place; clearing it is therefore safe to
					// retry once the file is reachable again.
					ShowToast("Usage statistics could not be cleared. Nothing was removed.");
				}

				// The sync runs after a failure as well as after a success, so the enabled state
				// of the clear buttons follows the current counts.
				SyncSettings();
			});
		AutomationProperties.SetAutomationId(clearUsage, "settings-clear-usage-statistics");
		// The button is enabled only while there are usage entries to remove, so it turns off once
		// they are cleared.
		EnableWhen(clearUsage, () => storage.Usage.Count > 0);
		data.Children.Add(SettingsRowOf("Usage statistics", null, clearUsage));
		var clearHistory = PortalControls.Pill("Clear saved history…", PillKind.Danger,
			ControlSize.Small, click: () =>
			{
				if (!uiActions.Confirm("This removes all saved dictation text from this computer. Daily usage statistics are kept; you can clear them in Settings › Privacy.", "Clear saved history?"))
				{
					return;
				}

				try
				{
					storage.ClearHistory();
					ShowToast("Saved history cleared.");
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					// Nothing has been removed.
					ShowToast("History could not be cleared. Nothing was removed.");
				}

				SyncSettings();
			});
		AutomationProperties.SetAutomationId(clearHistory, "settings-clear-history");
		// As with usage statistics, clearing is offered only while saved history has entries.
		EnableWhen(clearHistory, () => storage.History.Count > 0);
		data.Children.Add(SettingsRowOf("Saved history",
			"This removes all saved dictation text from this computer.", clearHistory));
		var reset = PortalControls.Pill(ProductDesign.Copy("resetAction"), PillKind.Danger, ControlSize.Small,
			click: async () => await ((App)Application.Current).ResetAppAsync(storage));
		AutomationProperties.SetAutomationId(reset, "reset-app");
		// Reset is allowed only when nothing is running: no dictation, no background or UI
		// operation, and no update.
		EnableWhen(reset, () => !controller.IsBusy && !controller.HasBackgroundOperations && !HasActiveUiOperation && !controller.Updating);
		data.Children.Add(SettingsRowOf(ProductDesign.Copy("resetTitle"), ProductDesign.Copy("resetHelp"), reset));
	}
}
