/*
 * Builds the hub window in code and wires its events. The constructor stores its services first,
 * then assembles a left rail (brand, page list, status footer, settings button), a compact bar for
 * narrow widths, a page host with a save bar, and a settings form with section navigation and a
 * sheet overlay. It stacks them with toasts into one content column. A size handler swaps the rail
 * layout for the compact one below CompactWidth, and controller changes resync the open settings
 * form on the UI thread. Closing only hides the window until AllowClose is called.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ValriNor.Core;
using ValriNor.Platform;
using ValriNor.Providers;

namespace ValriNor.Views;

public sealed partial class MainWindow
{
    /// <summary>The captured locals of AddShortcut's list: the panel its rows go into.</summary>
    private struct ShortcutList
    {
        public StackPanel stack;
    }

    /// <summary>What the account card is doing, shown under it while the account is busy.</summary>
    private enum AccountActivity { Idle, SwitchingAccount, SigningOut }

    /// <summary>
    /// Holds an AccountActivity value and starts as Idle, the enum's default.
    /// </summary>
    private AccountActivity State { get; set; }

    /// <summary>The running account action; a new one cancels the one before.</summary>
    private CancellationTokenSource? Cancellation { get; set; }

    /// <summary>
    /// The hub: a rail of pages with the status footer, the page host, the settings form over it,
    /// and the toasts. Closing only hides it until App allows a real close.
    /// </summary>
    public MainWindow(DictationController controller, Storage storage, KeyStore keys, AppUpdater updater, UiLeafActions? actions = null)
    {
        // The services are stored before any control is built, because later lambdas and
        // BuildSettingsSections read these fields.
        this.controller = controller;
        this.storage = storage;
        this.keys = keys;
        this.updater = updater;
        uiActions = actions ?? new UiLeafActions();
        // The browser delegate reads uiActions when it is called, so it follows whichever actions
        // object was passed in or created just above.
        openBrowser = url => uiActions.OpenUrl(url);
        // Each call makes a new ExpertiseAccount over the same key store, rather than sharing one
        // account object.
        accountFactory = () => new ExpertiseAccount(keys);
        Title = "ValriNor";
        Width = ShellWindowSize.Width;
        Height = ShellWindowSize.Height;
        MinWidth = ShellWindowSize.MinimumWidth;
        MinHeight = ShellWindowSize.MinimumHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A resource reference, not a fixed brush, so the background follows any later change to
        // that resource.
        SetResourceReference(BackgroundProperty, Portal.Key("bg"));
        FontFamily = Portal.TextFont;

        // Rail: brand, pages, then the status footer and the settings button.
        var brand = PortalControls.TextLabel("ValriNor", Portal.Brand);
        brand.Margin = new Thickness(14, 18, 14, 18);
        navigation = new Dictionary<string, FrameworkElement>
        {
            ["Home"] = new PortalNavItem("house", "Home", "Ctrl+1"),
            ["History"] = new PortalNavItem("clock", "History", "Ctrl+2"),
            ["Dictionary"] = new PortalNavItem("character.book.closed", "Dictionary", "Ctrl+3"),
        };
        railNav = PortalControls.NavList(navigation.Values.OfType<PortalNavItem>(), 0, "Pages");
        railNav.Margin = new Thickness(8, 0, 8, 0);
        railNav.SelectionChanged += (_, _) =>
        {
            // selectingPage filters out selections the code makes itself, so only the reader's
            // choice navigates. The page key is found by comparing item references against the
            // navigation map, and the item always comes from that map's values.
            if (selectingPage || railNav.SelectedItem is not PortalNavItem item) return;
            Navigate(navigation.First(pair => pair.Value == item).Key);
            // A refused navigation leaves the rail on the page still shown.
            SyncNavigation();
        };
        stateDot = new ShellStatusDot { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 8, 0) };
        state = PortalControls.Text("", Portal.SettingTitle, "ink1", false);
        statusDetail = PortalControls.Text("", PortalControls.Style(12, FontWeights.Normal), "ink3", true);
        var statusTexts = PortalControls.VStack(2, state, statusDetail);
        var statusFace = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(stateDot, Dock.Left);
        statusFace.Children.Add(stateDot);
        statusFace.Children.Add(statusTexts);
        var statusFrame = new Border { Child = statusFace, Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(8) };
        statusButton = new PortalButton { Content = statusFrame };
        // The status reads as one control; it lights under the pointer like the rail's items.
        Chrome.Setup(statusButton, 8, look =>
        {
            if (look.Hover) statusFrame.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            else statusFrame.Background = System.Windows.Media.Brushes.Transparent;
        });
        AutomationProperties.SetAutomationId(statusButton, "ShellStatus");
        // Both footer pills start collapsed just below, and are hidden until something else shows
        // them.
        statusFix = PortalControls.Pill("Fix", PillKind.Soft, ControlSize.Small, null, false, FixStatus);
        AutomationProperties.SetAutomationId(statusFix, "ShellStatusFix");
        footerUpdate = PortalControls.Pill("Restart to update", PillKind.Green, ControlSize.Small, "arrow.clockwise", false,
            () => updater.RestartAsync());
        AutomationProperties.SetAutomationId(footerUpdate, "ShellRestartToUpdate");
        statusFix.Visibility = footerUpdate.Visibility = Visibility.Collapsed;
        settingsButton = PortalControls.IconButton("gearshape", "Settings", () => OpenSettings(), tooltip: "Settings (Ctrl+,)");
        AutomationProperties.SetAutomationId(settingsButton, "ShellSettings");
        var footerActions = PortalControls.HStack(6, statusFix, footerUpdate);
        footerActions.Margin = new Thickness(6, 6, 0, 0);
        var footer = PortalControls.VStack(4, statusButton, footerActions, settingsButton);
        settingsButton.HorizontalAlignment = HorizontalAlignment.Left;
        footer.Margin = new Thickness(8, 8, 8, 14);
        // The chain runs from the innermost status texts out to the footer.
        statusChain = [statusTexts, statusFace, statusFrame, statusButton, footer];
        var rail = new DockPanel { LastChildFill = false };
        rail.SetResourceReference(Panel.BackgroundProperty, "RailBrush");
        DockPanel.SetDock(brand, Dock.Top);
        DockPanel.SetDock(railNav, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        rail.Children.Add(brand);
        rail.Children.Add(railNav);
        rail.Children.Add(footer);

        // Narrow windows trade the rail for a page picker and a one-line status above the page.
        compactDot = new ShellStatusDot { Margin = new Thickness(0, 0, 8, 0) };
        compactState = PortalControls.Text("", Portal.Secondary, "ink2", false);
        compactState.VerticalAlignment = VerticalAlignment.Center;
        // Unlike the rail, this picker also offers Settings; on the rail, the gear button reaches
        // it instead.
        compactNavigation = new PortalSelect("Page", new[]
        {
            new SelectOption("Home", "Home"), new SelectOption("History", "History"),
            new SelectOption("Dictionary", "Dictionary"), new SelectOption("Settings", "Settings"),
        }, "Home", true);
        compactNavigation.SelectionChanged += value =>
        {
            // The same selectingPage guard as the rail's handler keeps programmatic picker updates
            // from navigating.
            if (selectingPage || value is not string name) return;
            Navigate(name);
            // Resyncs the picker after Navigate, as the rail's handler does with SyncNavigation,
            // so a refused navigation leaves the picker on the page shown.
            SyncPageChoice();
        };
        var compactBar = new DockPanel { LastChildFill = false, Margin = new Thickness(24, 12, 24, 0), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(compactNavigation, Dock.Right);
        compactBar.Children.Add(compactNavigation);
        compactBar.Children.Add(PortalControls.HStack(0, compactDot, compactState));

        // Page host: the page scrolls above its save bar.
        page = new StackPanel { Margin = new Thickness(40, PageTopOffset, 40, 32), MaxWidth = Portal.Metrics.PageMaxWidth };
        scroller = new ScrollViewer
        {
            Content = page,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        OverlayScroll.SetIsEnabled(scroller, true);
        // Fires pageScrolled only when the vertical offset or the content height actually changed.
        // Horizontal scrolling is disabled, so other changes carry nothing.
        scroller.ScrollChanged += (_, e) => { if (e.VerticalChange != 0 || e.ExtentHeightChange != 0) pageScrolled?.Invoke(); };
        saveState = PortalControls.Text("", Portal.Secondary, "ink3", true);
        saveBar = new StackPanel { Margin = new Thickness(40, 10, 40, 14), Visibility = Visibility.Collapsed };
        // The save bar is added and docked to the bottom before the scroller, so with
        // LastChildFill the scroller takes the remaining height. Swapping the order would let the
        // scroller claim the space.
        pageHost = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(saveBar, Dock.Bottom);
        pageHost.Children.Add(saveBar);
        pageHost.Children.Add(scroller);

        // Settings form: sections on the left, the chosen section on the right, sheets over both.
        settingsSections = [];
        quickSettings = [];
        settingsContent = new StackPanel { Margin = new Thickness(36, 8, 36, 32), MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Left };
        settingsHeading = PortalControls.Text("Settings", Portal.PageTitle, "ink1", false);
        AutomationProperties.SetHeadingLevel(settingsHeading, AutomationHeadingLevel.Level1);
        // Hidden until the window turns compact, when it stands in for the section list on the
        // left.
        settingsSectionPicker = new PortalSelect("Settings section",
            SettingsSectionNames.Select(name => new SelectOption(name, name)), SettingsSectionNames[0], true);
        settingsSectionPicker.Visibility = Visibility.Collapsed;
        // ShowSettingsSection sets this picker and the section list itself under selectingSection.
        // Without the guard, each update would re-enter ShowSettingsSection.
        settingsSectionPicker.SelectionChanged += value => { if (!selectingSection && value is string name) ShowSettingsSection(name); };
        var done = PortalControls.Pill("Done", PillKind.Soft, ControlSize.Small, null, false, () => CloseSettings());
        AutomationProperties.SetAutomationId(done, "settings-done");
        var topRow = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(done, Dock.Right);
        topRow.Children.Add(done);
        topRow.Children.Add(settingsHeading);
        settingsTop = PortalControls.VStack(10, topRow, settingsSectionPicker);
        settingsTop.Margin = new Thickness(36, PageTopOffset, 36, 4);
        settingsSaveState = PortalControls.Text("", Portal.Secondary, "ink3", true);
        settingsSaveBar = new StackPanel { Margin = new Thickness(36, 8, 36, 12), Visibility = Visibility.Collapsed };
        settingsSaveBar.Children.Add(settingsSaveState);
        settingsScroller = new ScrollViewer
        {
            Content = settingsContent,
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        OverlayScroll.SetIsEnabled(settingsScroller, true);
        // Names, glyphs and keys are read at the same index, so the three arrays must stay the
        // same length and order.
        var settingsItems = SettingsSectionNames.Select((name, index) =>
        {
            var item = new PortalNavItem(SettingsSectionGlyphs[index], name);
            AutomationProperties.SetAutomationId(item, "settings-section-" + SettingsSectionKeys[index]);
            return item;
        }).ToList();
        settingsNav = PortalControls.NavList(settingsItems, 0, "Settings sections");
        settingsNav.Margin = new Thickness(12, PageTopOffset + 52, 0, 0);
        settingsNav.SelectionChanged += (_, _) =>
        {
            // The index maps straight back into SettingsSectionNames. A cleared selection (-1) is
            // ignored.
            if (!selectingSection && settingsNav.SelectedIndex >= 0) ShowSettingsSection(SettingsSectionNames[settingsNav.SelectedIndex]);
        };
        var settingsMain = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(settingsTop, Dock.Top);
        DockPanel.SetDock(settingsSaveBar, Dock.Bottom);
        settingsMain.Children.Add(settingsTop);
        settingsMain.Children.Add(settingsSaveBar);
        settingsMain.Children.Add(settingsScroller);
        // Two columns: a 200-wide column for the section list and the rest for the form. The
        // compact layout sets the first column to zero.
        settingsHost = new Grid { Visibility = Visibility.Collapsed };
        settingsHost.SetResourceReference(Panel.BackgroundProperty, Portal.Key("bg"));
        settingsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        settingsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(settingsMain, 1);
        settingsHost.Children.Add(settingsNav);
        settingsHost.Children.Add(settingsMain);
        // The overlay spans both columns at z-index 5, so an open sheet covers the section list as
        // well as the form it names as covered.
        settingsOverlay = new PortalOverlayHost { Covered = settingsMain };
        Grid.SetColumnSpan(settingsOverlay, 2);
        Panel.SetZIndex(settingsOverlay, 5);
        settingsHost.Children.Add(settingsOverlay);

        notice = PortalControls.Text("", Portal.Banner, "ink2", true);
        noticeFrame = new Border { Child = notice, Padding = new Thickness(12, 8, 12, 8), Visibility = Visibility.Collapsed };
        toastHost = new PortalToastHost { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 24) };
        // The toast host sits at z-index 10, above the settings overlay's 5, so toasts stay
        // visible over an open sheet.
        Panel.SetZIndex(toastHost, 10);

        // The content column: compact bar, notice and page or settings, with toasts on top.
        body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(compactBar);
        Grid.SetRow(noticeFrame, 1);
        body.Children.Add(noticeFrame);
        Grid.SetRow(pageHost, 2);
        body.Children.Add(pageHost);
        Grid.SetRow(settingsHost, 2);
        body.Children.Add(settingsHost);
        Grid.SetRow(toastHost, 2);
        body.Children.Add(toastHost);

        var shell = new Grid();
        var railColumn = new ColumnDefinition { Width = new GridLength(RailColumn) };
        shell.ColumnDefinitions.Add(railColumn);
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        shell.Children.Add(rail);
        Grid.SetColumn(body, 1);
        shell.Children.Add(body);
        // Measures the shell grid's own width. When it is below CompactWidth, the rail column and
        // the settings list column both drop to zero width, and the two pickers and the compact
        // bar appear. At or above it, the same lines restore the rail layout, so each resize sets
        // every piece from scratch.
        shell.SizeChanged += (_, _) =>
        {
            var compact = shell.ActualWidth < CompactWidth;
            railColumn.Width = new GridLength(compact ? 0 : RailColumn);
            rail.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            compactBar.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            settingsNav.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            settingsHost.ColumnDefinitions[0].Width = new GridLength(compact ? 0 : 200);
            settingsSectionPicker.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            FitStatusSub();
        };
        Content = shell;

        KeyDown += WindowKeyDown;
        storage.History.CollectionChanged += StorageHistoryChanged;
        storage.UsageChanged += StorageUsageChanged;
        // Busy and idle changes enable and disable settings controls.
        controller.Changed += () => Dispatcher.BeginInvoke(new Action(() => { if (settingsOpen) SyncSettings(); }));
        SourceInitialized += (_, _) =>
        {
            // The caption styling is applied on every SourceInitialized. The guard below limits
            // the work-area sizing to the first time.
            ShellCaption.Apply(this);
            if (sizedForScreen) return;
            sizedForScreen = true;
            var area = ShellWindowSize.WorkArea(this);
            var size = ShellWindowSize.Default(area.Size);
            Width = size.Width;
            Height = size.Height;
            // Centres the default size in the work area. For example, an area 1920 wide starting
            // at 0 with a 1200-wide window gives Left = 0 + (1920 − 1200) / 2 = 360.
            Left = area.Left + (area.Width - size.Width) / 2;
            Top = area.Top + (area.Height - size.Height) / 2;
        };
        WindowsUsability.Attach(this);
        Closing += HideInsteadOfClosing;

        // This runs after settingsSections and quickSettings were created above, since building
        // the sections fills them. Home is shown last, once every host exists.
        BuildSettingsSections();
        ShowPage("Home");
    }

    /// <summary>App calls this before quitting; until then closing the window only hides it.</summary>
    public void AllowClose() => allowClose = true;

    /// <summary>
    /// Setting Cancel keeps the window object alive, so Hide lets it be shown again with its state
    /// intact. Once AllowClose has set the flag, the handler returns and the close goes ahead.
    /// </summary>
    private void HideInsteadOfClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        Hide();
    }
}
