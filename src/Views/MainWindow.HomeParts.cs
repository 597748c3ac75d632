/*
 * Nested helper classes for the main window's home screen. They cover a history toggle row,
 * actions on a selected saved recording, a layout that switches between wide and narrow
 * arrangements, recent-history rows, a show-original toggle, and controls bound to controller
 * settings. Most of them keep an owner reference and call back into the window for toasts,
 * rendering, clipboard access, status refreshes and applying settings. The settings bindings check
 * owner.syncingSettings, so values pushed from the controller into a control are not written
 * straight back. Handlers that can outlive their view subscribe to controller events on Loaded and
 * unsubscribe on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow : Window
{
    private sealed partial class HistoryToggle
    {
        /// <summary>
        /// Checked and Unchecked both call OnToggled, passing the new state, so the two events
        /// share one code path.
        /// </summary>
        internal void OnChecked(object sender, RoutedEventArgs e) => OnToggled(true);

        internal void OnUnchecked(object sender, RoutedEventArgs e) => OnToggled(false);

        /// <summary>
        /// A click anywhere on the row flips the toggle, and a null IsChecked counts as false.
        /// Marking the event handled keeps the click from bubbling up to ancestor handlers.
        /// </summary>
        internal void OnRowClicked(object sender, MouseButtonEventArgs e)
        {
            toggle.IsChecked = !toggle.IsChecked.GetValueOrDefault();
            e.Handled = true;
        }

        internal void OnRowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The tile goes to the top when the row is more than one pixel taller than its text,
            // for example a 48 px row around 20 px of text. Otherwise it stays centred, and the 1
            // px slack absorbs rounding when the heights match.
            tile.VerticalAlignment = row.ActualHeight > text.ActualHeight + 1
                ? VerticalAlignment.Top
                : VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// Handlers for the selected saved recording's retry, reveal and discard buttons and its
    /// optional picker; the view that creates it fills the fields in.
    /// </summary>
    private sealed class RecordingActions
    {
        public MainWindow owner;
        public Border host;
        public bool searchEmpty;
        public Action refresh;
        public PortalButton retry;
        public RecordingChoice selected;
        public PortalButton discard;
        public PortalSelect? picker;
        public Action changed;

        internal bool IsSelected(RecordingChoice choice) => choice.Path == owner.selectedRecording;

        internal bool IsCurrent(RecordingChoice choice) => choice.Path == owner.selectedRecording;

        /// <summary>
        /// The picked value is a recording path; storing it as the owner's selection and
        /// re-rendering the host rebuilds the list around that recording.
        /// </summary>
        internal void OnPicked(object value)
        {
            owner.selectedRecording = (string)value;
            owner.RenderRecordings(host, searchEmpty, refresh);
        }

        internal void UpdateButtons()
        {
            // Controls count as busy while the controller works or any local action is still in
            // flight. Retry also needs a readable recording, and the picker is optional, so null
            // means there is none to disable.
            bool busy = owner.controller.IsBusy || owner.busyActions > 0;
            retry.IsEnabled = !busy && selected.Readable;
            discard.IsEnabled = !busy;
            if (picker != null)
                picker.IsEnabled = !busy;
        }

        /// <summary>
        /// busyActions goes up before the await, so the buttons disable for the whole recovery. The
        /// finally block lowers it again even when recovery or the toast throws. The inner catch
        /// turns any recovery exception into a toast instead of letting it escape this async void
        /// handler.
        /// </summary>
        internal async void OnRetry(object sender, RoutedEventArgs e)
        {
            owner.busyActions++;
            UpdateButtons();
            owner.RefreshStatus();
            try
            {
                try
                {
                    await owner.controller.RecoverAsync(selected.Path);
                    // After recovery, controller.State picks the message: "Your text is ready"
                    // means success, "Ready to dictate" means no words came back, and any other
                    // state is reported as stopped.
                    owner.ShowToast(
                        owner.controller.State == "Your text is ready"
                            ? "Recovered text is in the Copy card."
                            : owner.controller.State == "Ready to dictate"
                                ? "No words were returned. The recording is kept for 24 hours so you can retry."
                                : "Recovery stopped. Your recording is still saved.",
                        null, null);
                }
                catch (Exception ex)
                {
                    owner.ShowToast(SafeError(ex), null, null);
                }
            }
            finally
            {
                owner.busyActions--;
                owner.RefreshStatus();
                // The view may have been unloaded during the await, so it re-renders only if the
                // host is still loaded.
                if (host.IsLoaded)
                    owner.RenderRecordings(host, searchEmpty, refresh);
            }
        }

        internal void OnReveal(object sender, RoutedEventArgs e)
        {
            // File Explorer selects the recording's audio.pcm if that file exists, and otherwise
            // the recording folder itself.
            string audio = Path.Combine(selected.Path, "audio.pcm");
            string target = File.Exists(audio) ? audio : selected.Path;
            try
            {
                // The target is quoted after "/select," so paths that contain spaces stay one
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                owner.ShowToast("File Explorer could not be opened.", null, null);
            }
        }

        internal void OnDiscard(object sender, RoutedEventArgs e)
        {
            // The confirmation wording depends on whether the recording is readable.
            string question = selected.Readable
                ? "Permanently delete this saved recording?"
                : "Permanently delete this saved recording and its audio?";
            // If the user declines, the method returns before anything is deleted or re-rendered.
            if (!owner.uiActions.Confirm(question, "Discard this saved recording?"))
                return;
            try
            {
                RecordingArchive.Delete(selected.Path);
                owner.ShowToast("Recording discarded.", null, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An IOException on a readable recording is reported as in use. Access failures,
                // or any failure on an unreadable one, get the general message.
                owner.ShowToast(selected.Readable && ex is IOException
                    ? "This recording is in use. Finish its current operation first."
                    : "The recording could not be discarded. It may be in use or Windows may have denied access.",
                    null, null);
            }
            // The list re-renders whether the delete succeeded or failed, so it shows what is
            // actually on disk.
            owner.RenderRecordings(host, searchEmpty, refresh);
        }

        internal void OnControllerChanged()
        {
            // BeginInvoke queues UpdateButtons on the window's dispatcher instead of running it
            // inside the Changed callback.
            owner.Dispatcher.BeginInvoke(new Action(UpdateButtons));
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The same changed delegate instance is added here and removed on Unloaded, so the
            // controller stops calling into a view that is gone.
            owner.controller.Changed += changed;
        }

        internal void OnUnloaded(object sender, RoutedEventArgs e)
        {
            owner.controller.Changed -= changed;
        }
    }

    /// <summary>
    /// Places the main column and the shortcuts and setup cards in either a wide arrangement (side
    /// column) or a narrow one (cards side by side below main). In wide mode it also pins the side
    /// column while the page scrolls.
    /// </summary>
    private sealed class HomeLayout
    {
        public MainWindow owner;
        /// <summary>
        /// Null until the first Arrange, so the first call always builds the layout.
        /// </summary>
        public bool? wide;
        public Grid columns;
        public StackPanel side;
        public Grid pair;
        public StackPanel main;
        public TranslateTransform shift;
        public FrameworkElement setup;
        public FrameworkElement shortcuts;

        internal void Arrange()
        {
            bool isWide = owner.body.ActualWidth >= WideHome;
            // Returns early when the width stays on the same side of WideHome, so resizing within
            // a mode does not rebuild anything.
            if (wide == isWide)
                return;
            wide = isWide;
            // Every container is emptied before elements move, because a WPF element can have only
            // one logical parent. Pinning state is reset too, since it only applies in wide mode.
            columns.Children.Clear();
            columns.ColumnDefinitions.Clear();
            columns.RowDefinitions.Clear();
            side.Children.Clear();
            pair.Children.Clear();
            pair.ColumnDefinitions.Clear();
            main.MinHeight = 0;
            shift.Y = 0;
            if (isWide)
            {
                // Wide columns: main takes the remaining width, then a 24 px gap and a fixed 208
                // px side column.
                foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(24), new GridLength(208) })
                    columns.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
                setup.Margin = new Thickness(0, 16, 0, 0);
                side.Children.Add(shortcuts);
                side.Children.Add(setup);
                // Grid attached properties stay on an element after it is removed, so main's row
                // and column are set explicitly.
                Grid.SetColumn(main, 0);
                Grid.SetRow(main, 0);
                Grid.SetColumn(side, 2);
                columns.Children.Add(main);
                columns.Children.Add(side);
                return;
            }
            // Narrow layout: main sits in the first auto row and the pair of cards in the second.
            columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The two cards share the width equally, with a 16 px gap between them.
            foreach (GridLength width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(16), new GridLength(1, GridUnitType.Star) })
                pair.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            setup.Margin = new Thickness(0);
            // Both cards are top-aligned so cards of different heights line up along their top
            // edge.
            shortcuts.VerticalAlignment = setup.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(shortcuts, 0);
            Grid.SetColumn(setup, 2);
            pair.Children.Add(shortcuts);
            pair.Children.Add(setup);
            Grid.SetColumn(main, 0);
            Grid.SetRow(main, 0);
            Grid.SetRow(pair, 1);
            columns.Children.Add(main);
            columns.Children.Add(pair);
        }

        internal void Pin()
        {
            // Pinning applies only in wide mode, with a scroller present and the columns visible.
            if (!wide.GetValueOrDefault() || owner.scroller == null || !columns.IsVisible)
                return;
            // Giving main at least the side column's height ensures the grid is never shorter than
            // the side content it shifts.
            main.MinHeight = side.ActualHeight;
            double top;
            try
            {
                // TranslatePoint throws InvalidOperationException when the two elements share no
                // visual ancestor, for example mid-teardown, and pinning is then skipped.
                top = columns.TranslatePoint(new Point(), owner.scroller).Y;
            }
            catch (InvalidOperationException)
            {
                return;
            }
            // The side stays 16 px below the scroller's top until it reaches the grid's bottom.
            // With top = -100, a 900 px grid and a 300 px side, Clamp(116, 0, 600) gives 116. With
            // top = 40 the raw value is -24, which clamps to 0, so there is no shift.
            shift.Y = Math.Clamp(16 - top, 0, Math.Max(0, columns.ActualHeight - side.ActualHeight));
        }

        internal void Update()
        {
            // Arrange runs first because Pin reads the wide flag that Arrange sets.
            Arrange();
            Pin();
        }

        internal void OnMainSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Pin();
        }

        internal void OnSideSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Pin();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            Arrange();
            Pin();
        }
    }

    /// <summary>
    /// One recent-history entry: text that expands and collapses, hover-revealed actions, copy
    /// feedback and a menu.
    /// </summary>
    private sealed class RecentHistoryRow
    {
        public bool expanded;
        public ContentControl textHost;
        public HistoryEntry item;
        public Portal.TextStyle rowText;
        public PortalButton? showLess;
        public StackPanel actions;
        public Border row;
        public bool copied;
        public bool menuOpen;
        public MainWindow owner;
        public PortalIconButton copy;
        public Grid original;
        public PortalIconButton more;
        public bool hasOriginal;

        internal void RenderText()
        {
            // Expanded rows show selectable full text and reveal the optional show-less button.
            if (expanded)
            {
                textHost.Content = PortalControls.SelectableText(item.Text, rowText, "ink1");
                if (showLess != null)
                    showLess.Visibility = Visibility.Visible;
                return;
            }
            TextBlock preview = PortalControls.Text(item.Text, rowText, "ink1", true);
            // Collapsed previews are capped at three lines, so a 20 px line height gives a 60 px
            // limit, trimmed with an ellipsis.
            preview.MaxHeight = 3 * rowText.LineHeight;
            preview.TextTrimming = TextTrimming.CharacterEllipsis;
            preview.Cursor = Cursors.Hand;
            preview.MouseLeftButtonUp += (_, _) =>
            {
                expanded = true;
                RenderText();
            };
            // The preview may be trimmed, so its automation name holds the full text for screen
            // readers.
            AutomationProperties.SetName(preview, item.Text);
            textHost.Content = preview;
            if (showLess != null)
                showLess.Visibility = Visibility.Collapsed;
        }

        internal void Collapse()
        {
            expanded = false;
            RenderText();
        }

        internal void UpdateActions()
        {
            // Opacity only hides the actions visually, so they keep their layout space and stay
            // reachable by keyboard. They are shown while the row is hovered, holds focus, shows
            // copy feedback or has its menu open.
            actions.Opacity = row.IsMouseOver || actions.IsKeyboardFocusWithin || copied || menuOpen ? 1 : 0.001;
        }

        internal PortalIconButton CreateCopyButton()
        {
            PortalIconButton button = PortalControls.IconButton("doc.on.doc", "Copy", Copy, ControlSize.Small, null, false, false);
            // The entry Id in the automation id keeps each row's copy button distinct.
            AutomationProperties.SetAutomationId(button, "home-recent-copy-" + item.Id);
            return button;
        }

        internal void Copy()
        {
            // A failed clipboard write leaves the button unchanged.
            if (!owner.CopyToClipboard(item.Text))
                return;
            bool hadFocus = copy.IsKeyboardFocused;
            copied = true;
            // The checkmark button also calls Copy, so clicking it copies again and starts a new
            // feedback cycle.
            PortalIconButton check = PortalControls.IconButton("checkmark", "Copied", Copy, ControlSize.Small, null, false, false);
            // The glyphs turn green only when the button content is a Grid of TextBlocks; any
            // other content keeps its default colour.
            if (check.Content is Grid glyphs)
            {
                foreach (TextBlock glyph in glyphs.Children.OfType<TextBlock>())
                    glyph.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key("greenText"));
            }
            // The swap happens in place, and focus moves to the new button if the old one had it.
            int index = actions.Children.IndexOf(copy);
            if (index < 0)
                return;
            actions.Children[index] = check;
            copy = check;
            if (hadFocus)
                check.Focus();
            UpdateActions();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Portal.Timing.CopiedFeedback) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // A later Copy replaces copy with a newer checkmark, so this older timer sees that
                // and leaves the button alone. Only the latest copy restores the normal icon.
                if (!ReferenceEquals(copy, check))
                    return;
                copied = false;
                PortalIconButton fresh = CreateCopyButton();
                bool focused = check.IsKeyboardFocused;
                int position = actions.Children.IndexOf(check);
                if (position < 0)
                    return;
                actions.Children[position] = fresh;
                copy = fresh;
                if (focused)
                    fresh.Focus();
                UpdateActions();
            };
            timer.Start();
        }

        internal void CopyOriginal()
        {
            if (owner.CopyToClipboard(item.Raw))
                owner.ShowToast("Copied", null, null);
        }

        internal void Delete()
        {
            try
            {
                // RemoveHistory gives back a pair that RestoreHistory accepts for Undo; a null
                // result shows no toast.
                if (owner.storage.RemoveHistory(item.Id) is { } removed)
                {
                    owner.ShowToast("Deleted from history", "Undo", () =>
                    {
                        try
                        {
                            // Undo restores the removed entry from the two values that were
                            // returned, and a failure there gets its own message.
                            owner.storage.RestoreHistory(removed.Item1, removed.Item2);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            owner.ShowToast("History could not be updated.", null, null);
                        }
                    });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // This message covers failures during the removal itself.
                owner.ShowToast("History could not be updated. Nothing was deleted.", null, null);
            }
        }

        internal void ShowMenu()
        {
            // A fresh menu is built on each open, placed under the more button and shifted 12 px
            // left.
            var menu = new ContextMenu
            {
                PlacementTarget = more,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = -12,
            };
            if (hasOriginal)
            {
                menu.Items.Add(PortalControls.MenuEntry("Copy what you said", CopyOriginal, null, false, false, true, null));
                menu.Items.Add(new Separator());
            }
            menu.Items.Add(PortalControls.MenuEntry("Delete from history", Delete, null, true, false, true, null));
            // The Opened and Closed handlers track menuOpen, which keeps the actions visible while
            // the menu is showing.
            menu.Opened += OnMenuOpened;
            menu.Closed += OnMenuClosed;
            menu.IsOpen = true;
        }

        internal void OnMenuOpened(object sender, RoutedEventArgs e)
        {
            menuOpen = true;
            UpdateActions();
        }

        internal void OnMenuClosed(object sender, RoutedEventArgs e)
        {
            menuOpen = false;
            UpdateActions();
        }

        internal void OnKeyboardFocusChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateActions();
        }

        internal void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // A resource reference, not a copied brush, so the hover colour follows theme changes.
            row.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            UpdateActions();
        }

        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            row.Background = Brushes.Transparent;
            UpdateActions();
        }

        internal IEnumerable<object> ContextItems()
        {
            // Unlike the more-button menu, this list starts with a Copy entry that shows a toast
            // and has no separator.
            var items = new List<object>
            {
                PortalControls.MenuEntry("Copy", CopyWithToast, null, false, false, true, null),
            };
            if (hasOriginal)
                items.Add(PortalControls.MenuEntry("Copy what you said", CopyOriginal, null, false, false, true, null));
            items.Add(PortalControls.MenuEntry("Delete from history", Delete, null, true, false, true, null));
            return items;
        }

        internal void CopyWithToast()
        {
            if (owner.CopyToClipboard(item.Text))
                owner.ShowToast("Copied", null, null);
        }
    }

    /// <summary>
    /// Shows or hides the row's original text and keeps the eye button's state, name and tooltip in
    /// step.
    /// </summary>
    private sealed class OriginalToggle
    {
        public PortalIconButton eye;
        public RecentHistoryRow historyRow;

        internal void Toggle()
        {
            // Anything other than Visible, including Hidden, counts as hidden, so the toggle shows
            // the text.
            bool show = historyRow.original.Visibility != Visibility.Visible;
            historyRow.original.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            eye.IsOn = show;
            string label = show ? "Hide what you said" : "Show what you said";
            AutomationProperties.SetName(eye, label);
            eye.ToolTip = label;
        }
    }

    /// <summary>
    /// Ties a switch to one boolean setting through get and set delegates.
    /// </summary>
    private sealed class SettingSwitchBinding
    {
        public MainWindow owner;
        public PortalSwitch toggle;
        public Action<Settings, bool> set;
        public Func<Settings, bool> get;

        internal void Apply()
        {
            // Sync sets IsChecked, which raises Checked or Unchecked. This check stops that change
            // from being re-applied while the owner is syncing.
            if (owner.syncingSettings)
                return;
            bool on = toggle.IsChecked.GetValueOrDefault();
            owner.ApplySetting(c => set(c, on), null);
        }

        internal void OnChecked(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        internal void OnUnchecked(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        internal void Sync()
        {
            toggle.IsChecked = get(owner.controller.Settings);
        }
    }

    /// <summary>
    /// Builds the rewrite-mode segmented picker, listing Local only when Local is the current mode.
    /// </summary>
    private sealed class ModePickerBinding
    {
        public MainWindow owner;
        public bool? builtLocal;
        public string automationId;
        public Border host;

        internal void Build()
        {
            bool local = owner.controller.Settings.Mode == RewriteMode.Local;
            // The picker is rebuilt only when whether Local is current changes; other mode changes
            // just move the selection in Sync.
            if (builtLocal == local)
                return;
            builtLocal = local;
            var modes = new List<RewriteMode> { RewriteMode.Full, RewriteMode.Light, RewriteMode.None };
            if (local)
                modes.Add(RewriteMode.Local);
            var picker = new PortalSegmented(
                modes.Select(m => new Segment(m, ModeTitle(m), null, null, null, null)),
                owner.controller.Settings.Mode,
                ControlSize.Small,
                "Rewrite amount");
            AutomationProperties.SetAutomationId(picker, automationId);
            picker.SelectionChanged += OnSelected;
            host.Child = picker;
        }

        internal void OnSelected(object value)
        {
            // Setting SelectedValue during Sync can raise SelectionChanged, and the
            // syncingSettings check stops it from re-applying the mode.
            if (!owner.syncingSettings)
                owner.ApplySetting(c => c.Mode = (RewriteMode)value, null);
        }

        internal void Sync()
        {
            // When Local appears or disappears, the option list itself is stale, so a rebuild is
            // queued on the dispatcher and the selection is left alone.
            if (builtLocal != (owner.controller.Settings.Mode == RewriteMode.Local))
            {
                owner.Dispatcher.BeginInvoke(new Action(Rebuild));
                return;
            }
            if (host.Child is PortalSegmented picker)
                picker.SelectedValue = owner.controller.Settings.Mode;
        }

        internal void Rebuild()
        {
            // The new picker replaces the old one, so focus that was inside it moves to the new
            // picker's first element.
            bool focused = host.IsKeyboardFocusWithin;
            Build();
            if (focused)
                host.Child?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }

    /// <summary>
    /// A text setting with a draft: it tracks unsaved edits against draft.Saved, saves through the
    /// owner and shows errors.
    /// </summary>
    private sealed class SettingField
    {
        public PortalField field;
        public Draft draft;
        public TextBlock unsaved;
        public PortalButton save;
        public bool trim;
        public MainWindow owner;
        public Action<Settings, string> set;
        public SettingsStatusText error;
        public Func<Settings, string> get;

        internal string CurrentText() => field.Text;

        internal string CurrentValue() => field.Text;

        internal void UpdateDirty()
        {
            bool dirty = field.Text != draft.Saved;
            // Hidden rather than Collapsed keeps the marker's space reserved, so the layout does
            // not jump as the text changes.
            unsaved.Visibility = dirty ? Visibility.Visible : Visibility.Hidden;
            save.IsEnabled = dirty;
        }

        internal void Save()
        {
            string value = trim ? field.Text.Trim() : field.Text;
            // ApplySetting reports success as a bool and sends failure messages through the
            // callback into error.
            if (owner.ApplySetting(c => set(c, value), message => error.Text = message))
            {
                // The field takes the stored value, which may be trimmed, so the field and the
                // draft agree afterwards.
                field.Text = value;
                draft.Saved = value;
                error.Text = "";
                UpdateDirty();
                owner.RefreshStatus();
            }
        }

        internal void ShowError(string message)
        {
            error.Text = message;
        }

        internal void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateDirty();
            // Editing clears any earlier save error.
            error.Text = "";
            owner.RefreshStatus();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter is handled here, so the key does not go on to other handlers after
                // triggering a save.
                e.Handled = true;
                Save();
            }
        }

        internal void OnSaveClick(object sender, RoutedEventArgs e)
        {
            Save();
        }

        internal void Sync()
        {
            string current = get(owner.controller.Settings);
            // The controller's value replaces the field only when the user has no unsaved edit.
            // With saved "a", field "a" and setting "b", both become "b". With field "ax" the edit
            // is kept.
            if (field.Text == draft.Saved && current != draft.Saved)
            {
                draft.Saved = current;
                field.Text = current;
            }
        }
    }

    private sealed partial class SecretField
    {
        public PasswordBox entry;
        public SettingsStatusText status;
        public Draft draft;
        public TextBlock unsaved;
        public TextBlock requiredLabel;
        public bool @required;
        public PortalButton save;
        public PortalButton verify;
        public bool verifying;
        public bool syncing;
        public PortalField shown;
        public MainWindow owner;
        public string provider;
        public string title;
        public bool revealed;
        public PortalField hidden;
        public PortalButton show;
        public TextBox shownBox;

        internal string ReadPassword() => entry.Password;

        /// <summary>
        /// ok colours the status with the greenText key; otherwise it uses the flag key.
        /// </summary>
        internal void SetStatus(string text, bool ok)
        {
            status.Text = text;
            status.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(ok ? "greenText" : "flag"));
        }
    }
}
