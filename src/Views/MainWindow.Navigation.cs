using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

public sealed partial class MainWindow
{
    ComboBox Choice<T>(string name, IEnumerable<T> values, T selected)
    {
        var choice = new ComboBox
        {
            ItemsSource = values.ToArray(),
            SelectedItem = selected,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The template ellipsizes and never wraps, so a long label keeps the closed box one line
        // high.
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // Enum values go through OptionLabel for their display text; any other type binds to the
        // item itself and shows its ToString.
        label.SetBinding(TextBlock.TextProperty,
            typeof(T).IsEnum ? new Binding { Converter = new OptionLabel() } : new Binding());
        choice.ItemTemplate = new DataTemplate { VisualTree = label };
        AutomationProperties.SetName(choice, name);
        if (trackDrafts)
        {
            // SelectedValue is tried first, then SelectedItem, then an empty string, so a choice
            // with nothing selected still reads as a comparable value.
            draftTarget.Add(new(() => choice.SelectedValue?.ToString() ?? choice.SelectedItem?.ToString() ?? "", false));
            choice.SelectionChanged += (_, _) => RefreshStatus();
        }
        return choice;
    }

    public void OpenConnection() => OpenConnection(false);

    public void OpenConnection(bool startSignIn)
    {
        // When the settings form does not open, for example because the reader kept unsaved
        // changes, nothing below runs.
        if (!OpenSettings("Account", null)) return;
        // Reveals the panels under the connection toggle without hiding anything already open.
        if (controller.Settings.UsePersonalKeys
                && settingsSections.TryGetValue("Account", out var account))
            foreach (var panel in account.Children.OfType<Expander>())
                panel.IsExpanded = true;
        // The layout pass must finish first so the anchor's position and visibility read below are
        // current.
        settingsScroller?.UpdateLayout();
        if (connectionAnchor != null && settingsScroller != null
                && connectionAnchor.IsVisible)
            // Top margin breathes; don't scroll past the section's start.
            settingsScroller.ScrollToVerticalOffset(Math.Max(0, connectionAnchor
                .TranslatePoint(new Point(), settingsContent).Y
                + settingsContent.Margin.Top - 12));
        // A second pass lets the scroll take effect before the sign-in click, so the button acts
        // at its settled position.
        settingsScroller?.UpdateLayout();
        // Sign-in is started only for the shared connection, and only when its button would accept
        // a real click.
        if (startSignIn && !controller.Settings.UsePersonalKeys)
            if (signInButton?.IsEnabled == true)
                signInButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>Opens the help page of the settings and reveals the typing help on it.</summary>
    public void OpenTypingHelp()
    {
        if (OpenSettings("About & help", null))
            RevealTypingHelp();
    }

    CheckBox Check(string title, bool value)
    {
        var check = new CheckBox { Content = title, IsChecked = value };
        AutomationProperties.SetName(check, title);
        if (trackDrafts)
        {
            // A nullable bool prints as "True", "False" or an empty string, so the indeterminate
            // state counts as its own value.
            draftTarget.Add(new(() => check.IsChecked.ToString() ?? "", false));
            check.Checked += (_, _) => RefreshStatus();
            check.Unchecked += (_, _) => RefreshStatus();
        }
        return check;
    }

    /// <summary>
    /// Credential drafts are skipped, so a saved page leaves the key marked as unsaved until
    /// Account saves it.
    /// </summary>
    void SavedDrafts(List<Draft> list) { foreach (var draft in list.Where(d => !d.Credential)) draft.Saved = draft.Read(); RefreshStatus(); }

    /// <summary>A card: padded, outlined, over the surface — the unit that groups settings.
    /// A positive gap spaces the rows of a stacked card apart.</summary>
    static Border Surface(UIElement content, double gap = 0)
    {
        // Skip(1) leaves the first child where it is; only the gaps between rows grow.
        if (content is StackPanel panel && gap > 0)
            foreach (var child in panel.Children.OfType<FrameworkElement>().Skip(1))
            {
                var margin = child.Margin;
                child.Margin = new Thickness(margin.Left, margin.Top + gap, margin.Right, margin.Bottom);
            }
        var card = new Border
        {
            Child = content,
            Padding = new Thickness(ProductDesign.Metric("cardPadding")),
            CornerRadius = new CornerRadius(ProductDesign.Metric("cardRadius")),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, ProductDesign.Metric("pageGap"))
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
        return card;
    }

    /// <summary>A settings row: label over its reason, the control at the trailing edge —
    /// stacked below the two once the row is too narrow, where a centered control would sit mid-window
    /// with nothing connecting it to the labels above.</summary>
    static Grid SettingRow(string title, string? help, FrameworkElement control)
    {
        var row = new Grid { Margin = new(0, ProductDesign.Metric("settingVertical"), 0, ProductDesign.Metric("settingVertical")) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, ProductDesign.Metric("settingControlGap"), 0), VerticalAlignment = VerticalAlignment.Center };
        if (title.Length > 0)
        {
            var heading = Label(title, 14, false);
            heading.FontWeight = FontWeights.Medium;
            heading.Margin = new(0);
            text.Children.Add(heading);
        }
        if (help is not null)   // a null reason means the caller wants the label alone (checkbox rows, whose content is the label)
        {
            var reason = Hint(help);
            reason.Margin = new Thickness(0, title.Length > 0 ? 2 : 0, 0, 0);
            text.Children.Add(reason);
        }
        row.Children.Add(text);
        control.VerticalAlignment = VerticalAlignment.Center;
        control.Margin = new(0);
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The caller's MaxWidth is kept here so that each resize narrows the control from it and
        // not from the previous narrowing.
        var originalMaxWidth = control.MaxWidth;
        row.SizeChanged += (_, _) =>
        {
            // Below 460 pixels the control moves to the second row, under the labels, and aligns
            // left.
            var stacked = row.ActualWidth < 460;
            Grid.SetColumn(control, stacked ? 0 : 1);
            Grid.SetRow(control, stacked ? 1 : 0);
            Grid.SetColumnSpan(text, stacked ? 2 : 1);
            Grid.SetColumnSpan(control, stacked ? 2 : 1);
            control.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // The control is never wider than its row, but never narrower than 120 pixels.
            control.MaxWidth = Math.Min(originalMaxWidth, Math.Max(120, row.ActualWidth));
        };
        return row;
    }

    /// <summary>A toggle's row, using the switch style in place of a check box.</summary>
    Grid ToggleRow(string title, string help, CheckBox check)
    {
        check.Style = (Style)FindResource("HubSwitch");
        return SettingRow(title, help, check);
    }

    void SyncPageChoice()
    {
        // The flag lets the selection handlers tell a programmatic sync from a reader's pick;
        // finally clears it even when the setter throws.
        selectingPage = true;
        try
        {
            compactNavigation.SelectedValue = settingsOpen ? "Settings" : current;
        }
        finally
        {
            selectingPage = false;
        }
    }

    void SyncNavigation()
    {
        selectingPage = true;
        try
        {
            railNav.SelectedItem = navigation.GetValueOrDefault(current) as PortalNavItem;
        }
        finally
        {
            selectingPage = false;
        }
        foreach (var (key, item) in navigation)
            if (item is PortalNavItem)
                AutomationProperties.SetItemStatus(item, key == current ? "Current" : "");
    }

    void FixStatus()
    {
        if (statusFixAction == ShellFix.Onboarding) RequestSetup();
        else if (statusFixAction == ShellFix.Connection) OpenConnection();
    }

    void WindowKeyDown(object sender, KeyEventArgs e)
    {
        // Another handler already consumed the key, so this one does not act on it again.
        if (e.Handled) return;
        if (e.Key == Key.Escape && settingsOpen)
        {
            e.Handled = true;
            CloseSettings();
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            var target = e.Key switch
            {
                Key.D1 or Key.NumPad1 => "Home",
                Key.D2 or Key.NumPad2 => "History",
                Key.D3 or Key.NumPad3 => "Dictionary",
                _ => null
            };
            if (target is not null) { e.Handled = true; Navigate(target); }
            else if (e.Key == Key.OemComma) { e.Handled = true; OpenSettings(); }   // Ctrl+, opens the settings
        }
    }

    public void Navigate(string name)
    {
        if (name is "Preferences" or "Settings") { OpenSettings(); return; }
        if (name == "Account") { OpenConnection(); return; }
        if (name == "Help") { OpenSettings("About & help"); return; }
        // Old shortcuts and learned habits name the vault "Saved recordings"; the page is History.
        var vault = name == "Saved recordings";
        if (vault) name = "History";
        // Any unknown name falls back to Home.
        if (name is not ("Home" or "History" or "Dictionary")) name = "Home";
        // Leaving the settings form asks first.
        if (settingsOpen && !CloseSettings()) return;   // the form stays up with its pass intact; the reader was asked
        if (PageHasChanges)
        {
            // With pending changes, asking for the current page again is a no-op instead of a
            // discard prompt.
            if (name == current) return;
            if (!uiActions.Confirm("Discard the unsaved changes on this page?", "Unsaved changes")) return;
        }
        // Set on every navigation, so a later plain History visit hides the recordings again.
        HistoryRevealsRecordings = vault;
        if (vault) Recovery(); else ShowPage(name);
    }

    void ShowPage(string name, bool refresh = false)
    {
        if (name is not ("Home" or "History" or "Dictionary")) name = "Home";
        // Only an in-place refresh keeps the reader's place; navigation starts at the top.
        var offset = refresh ? scroller?.VerticalOffset ?? 0 : 0;
        // Read before current is overwritten; a rebuild of the same page does not count as a first
        // render.
        var firstRender = name != current || !pageShown;
        // The new page starts a fresh draft list.
        drafts.Clear();
        draftTarget = drafts;
        // Only Dictionary controls are tracked as drafts, and only while the page is being built;
        // tracking is switched off again below.
        trackDrafts = name == "Dictionary";
        refreshHistory = null;   // only a History build sets this hook
        pageScrolled = null;     // a build only puts a listener here when the page it fetches can outgrow its window
        homeTop = null;
        homeTopKey = "";
        saveBar.Children.Clear();
        savePage = null;
        current = name;
        SyncPageChoice();
        SyncNavigation();
        page.Children.Clear();
        switch (name)
        {
            case "Dictionary": Dictionary(); break;
            case "History": History(); break;
            default: Home(!refresh); break;   // an in-place refresh keeps the loaded usage and drafts; only navigation fetches the figures
        }
        trackDrafts = false;
        saveBar.Visibility = saveBar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshStatus();
        // Restoring at Loaded priority waits for the rebuilt content to be measured; an immediate
        // scroll would be clamped against the empty page.
        if (refresh) Dispatcher.BeginInvoke(new Action(() => scroller?.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);
        else
        {
            scroller?.ScrollToTop();
            // There is no fade on the very first page or before the window loads.
            if (firstRender && pageShown && IsLoaded) PortalControls.PageIn(page);   // the page fades in over the one it replaces; the shell around both does not flash
        }
        pageShown = true;
    }

    /// <summary>The save button and the line beside it saying what will happen;
    /// the line is live, so it is announced without a focus move.</summary>
    static DockPanel SaveRow(TextBlock state, Button save)
    {
        // A WPF element can have only one logical parent, so the state line is detached from any
        // panel it is already in before it is re-added.
        if (state.Parent is Panel from) from.Children.Remove(state);
        var row = new DockPanel { LastChildFill = true };
        save.Margin = new Thickness(12, 0, 0, 0);
        save.MinWidth = 150;
        save.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(save, Dock.Right);
        row.Children.Add(save);
        state.Margin = new Thickness(0);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.TextWrapping = TextWrapping.Wrap;   // the line is allowed its full width of text before it takes the next line
        state.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetLiveSetting(state, AutomationLiveSetting.Polite);
        row.Children.Add(state);
        return row;
    }

    /// <summary>
    /// Storage may raise the event off the UI thread; posting to the Dispatcher marshals the work
    /// onto it.
    /// </summary>
    void StorageHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(HistoryChanged));

    void StorageUsageChanged() =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // A refresh is skipped while Home has unsaved edits, so a rebuild never throws away
            // the reader's drafts.
            if (current == "Home" && !PageHasChanges) ShowPage("Home", refresh: true);
        }));

    void HistoryChanged()
    {
        // A capture anywhere (shortcut, tray, a page's own repair) ticks the usage line.
        if (current == "Home" && !PageHasChanges) { ShowPage("Home", refresh: true); return; }
        // A null hook means the page on screen is not History, so the change is ignored.
        refreshHistory?.Invoke();
    }

    Grid PageTitle(string title, string? lead = null, FrameworkElement? trailing = null)
    {
        // The header row is two columns at wide widths and two rows once the window narrows.
        var header = new Grid { Margin = new(0, 0, 0, Portal.Metrics.TitleRowBottom), MinHeight = Portal.Metrics.TitleRowMinHeight };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new HomeTitleText(title, Portal.PageTitle, "ink1", AutomationHeadingLevel.Level1)
            { RenderTransform = new TranslateTransform(0, 1.5) });
        if (lead is not null)
        {
            var leadText = PortalControls.Text(lead, Portal.Lead, "ink3", true);
            leadText.Margin = new Thickness(0, 6, 0, 0);
            leadText.MaxWidth = 620;
            leadText.HorizontalAlignment = HorizontalAlignment.Left;
            texts.Children.Add(leadText);
        }
        header.Children.Add(texts);
        if (trailing is not null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 1);
            header.Children.Add(trailing);
            header.SizeChanged += (_, _) =>
            {
                // Below 640 pixels the trailing control drops under the title with a top margin.
                var stacked = header.ActualWidth < 640;
                Grid.SetColumn(trailing, stacked ? 0 : 1);
                Grid.SetRow(trailing, stacked ? 1 : 0);
                trailing.Margin = stacked ? new Thickness(0, 12, 0, 0) : new Thickness(Portal.Metrics.TitleRowGap, 0, 0, 0);
                trailing.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            };
        }
        page.Children.Add(header);
        return header;
    }

    /// <summary>Shows one notice, with an optional action.</summary>
    internal void ShowToast(string message, string? actionLabel = null, Action? action = null)
    {
        // An empty message dismisses the current notice.
        if (string.IsNullOrWhiteSpace(message)) { toastHost.Dismiss(); return; }
        toastHost.Show(message, actionLabel, action, false);
        // The newest notice is the last child; its live text gets the id.
        if (toastHost.Children.Count > 0 && LiveText(toastHost.Children[toastHost.Children.Count - 1]) is { } live)
            AutomationProperties.SetAutomationId(live, "PageNotice");   // a stable id for the live notice
    }

    /// <summary>The first TextBlock in a node that announces itself live.</summary>
    static TextBlock? LiveText(object? node)
    {
        // Only a TextBlock whose live setting is anything but Off counts.
        if (node is TextBlock text && AutomationProperties.GetLiveSetting(text) != AutomationLiveSetting.Off)
            return text;
        // The logical tree is searched depth-first, so the first live TextBlock in document order
        // wins.
        if (node is not DependencyObject parent) return null;
        foreach (var child in LogicalTreeHelper.GetChildren(parent))
            if (LiveText(child) is { } found) return found;
        return null;
    }

    /// <summary>Colleagues and the host raise notices without owning the toast host, so there is one place for that.</summary>
    public void ShowNotice(string message) => ShowToast(message);

    public void RefreshStatus()
    {
        var changed = PageHasChanges;
        var settingsChanged = SettingsHaveChanges;
        if (savePage is not null)
        {
            savePage.IsEnabled = changed && !controller.IsBusy;
            saveState.Text = changed ? "You have changes to save." : "All changes saved.";
        }
        if (savePreferences is not null)
        {
            // Credential drafts are counted apart from the rest because the key is saved from
            // Account and not by this button; only non-credential changes enable it.
            var normal = settingsDrafts.Any(d => !d.Credential && d.Read() != d.Saved);
            var keyChanged = settingsDrafts.Any(d => d.Credential && d.Read() != d.Saved);
            savePreferences.IsEnabled = normal && !controller.IsBusy;
            settingsSaveState.Text = keyChanged
                ? (normal ? "Save these changes. Save your key separately in Account."
                    : "Your key is waiting in Account. Save it there.")
                : settingsChanged ? "You have changes to save." : "All changes saved.";
        }
        // Runs on every call, even when the visible status is unchanged.
        refreshAccount?.Invoke();
        var ready = controller.Settings.OnboardingComplete;
        var connected = ConnectionConfigured();
        var (text, sub, clampDetail, dotColor, dotPulse, fix) = RailStatus(ready, connected);
        var staged = updater?.State.HasStagedInstall == true;
        var status = (text, sub, clampDetail, dotColor, dotPulse, fix, staged);
        // The tuple compares by value, so the footer rebuild and the layout passes below run only
        // when some part of the shown status, or the staged install, actually differs.
        if (shownStatus != status)
        {
            shownStatus = status;
            state.Text = text;
            statusSub = sub ?? "";
            FitStatusSub();
            statusDetail.Visibility = sub == null ? Visibility.Collapsed : Visibility.Visible;
            // Two lines at a 12-point size: for a line spacing of 1.33, that is ceiling(15.96) =
            // 16, giving a cap of 32; a detail that is not clamped has no cap.
            statusDetail.MaxHeight = clampDetail ? 2 * Math.Ceiling(Portal.TextFont.LineSpacing * 12) : double.PositiveInfinity;
            statusDetail.TextTrimming = clampDetail ? TextTrimming.CharacterEllipsis : TextTrimming.None;
            stateDot.Set(dotColor, dotPulse);
            compactDot.Set(dotColor, dotPulse);   // the two consumers read one decision
            AutomationProperties.SetName(statusButton, $"Status: {text}");
            AutomationProperties.SetHelpText(statusButton, sub ?? "");
            compactState.Text = text;
            AutomationProperties.SetName(compactState, $"Status: {text}");
            statusFixAction = fix;
            statusFix.Visibility = fix == ShellFix.None ? Visibility.Collapsed : Visibility.Visible;
            // A finished download awaits the restart from anywhere, not a trip to Account.
            footerUpdate.Visibility = staged ? Visibility.Visible : Visibility.Collapsed;
            // A status change resizes the footer's rows; re-run measure and arrange on the
            // status chain and on every level above the status text so the new height lands.
            foreach (var item in statusChain)
            {
                item.InvalidateMeasure();
                item.InvalidateArrange();
            }
            // Walking up the visual tree from statusDetail reaches every ancestor, so the new line
            // height propagates even through containers the status chain does not list.
            for (DependencyObject? up = statusDetail; up != null; up = VisualTreeHelper.GetParent(up))
                if (up is UIElement el)
                {
                    el.InvalidateMeasure();
                    el.InvalidateArrange();
                }
        }
        // The onboarding fix stays clickable unless a capture or another UI operation is running;
        // any other fix is always enabled.
        statusFix.IsEnabled = fix != ShellFix.Onboarding || (!controller.IsBusy && !HasActiveUiOperation);
        footerUpdate.IsEnabled = updater?.CanRestart == true;
        footerUpdate.ToolTip = updater?.Status;
        settingsButton.Badge = staged || !connected;
        UpdateHome();
        updater?.RefreshContext();
        // With no updater, a fixed message takes the place of the status.
        if (updateStatus is not null) updateStatus.Text = updater?.Status ?? "Automatic updates are not configured for this build.";
        if (checkUpdate is not null) checkUpdate.IsEnabled = updater?.CanCheck == true;
        if (downloadUpdate is not null)
        {
            downloadUpdate.IsEnabled = updater?.CanDownload == true;
            downloadUpdate.Visibility = updater?.State.Current == UpdateState.Phase.Available
                ? Visibility.Visible : Visibility.Collapsed;
        }
        if (restartUpdate is not null)
        {
            restartUpdate.IsEnabled = updater?.CanRestart == true;
            restartUpdate.Visibility = updater?.State.HasStagedInstall == true
                ? Visibility.Visible : Visibility.Collapsed;
        }
        if (cancelUpdate is not null)
            cancelUpdate.Visibility = updater?.Busy == true
                && updater.State.Current is UpdateState.Phase.Checking or UpdateState.Phase.Downloading or UpdateState.Phase.Downloaded
                    ? Visibility.Visible : Visibility.Collapsed;
        // A running capture stops any microphone test, so the two never hold the microphone
        // together.
        if (controller.IsBusy && micTest is not null) StopMicrophoneTestAsync();
        // While a test runs, the button stays enabled so it can stop the test, even when the
        // controller is busy.
        if (micTestButton is not null) micTestButton.IsEnabled = micTest is not null || !controller.IsBusy;
    }

    /// <summary>
    /// Ordinal prefix and substring tests on the controller's state text; a state wording that no
    /// longer matches these fragments drops out of this check.
    /// </summary>
    bool Transcribing => controller.State.StartsWith("Transcribing", StringComparison.Ordinal)
        || controller.State.StartsWith("Restoring", StringComparison.Ordinal)
        || controller.State.Contains("ecover", StringComparison.Ordinal);
}
