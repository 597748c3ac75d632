/*
 * Builds the insights activity card: a row of day and streak totals, a paged heatmap, a footer
 * with two pager buttons, a list toggle and the legend, and, when open, a table of recent days.
 * The pager buttons call Move, which clamps the heatmap offset, saves it to the panel and runs
 * SyncPager to enable or disable the buttons. SyncPager also runs whenever the heatmap raises
 * ColumnsChanged, so a change in its maximum offset pulls the offset back into range. ToggleList
 * flips the panel's open flag and rebuilds the table, and the constructor reads both saved values
 * from the panel.
 */
namespace ValriNor.Views;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using ValriNor.Core;

/// Heatmap with its actions outside it: the pager moves back/forward through earlier and later
/// weeks, and a list can show the recent days. The offset and open state live in the
/// panel so switching sections doesn't forget them.
sealed class HomeActivityCard: Border {
    private readonly UsageInsights model;
    private readonly HomeInsightsPanel panel;
    private readonly HomeHeatmap heatmap;
    private readonly PortalButton earlier;
    private readonly PortalButton later;
    private readonly PortalButton listLink;
    private readonly StackPanel stack = new();
    /// <summary>
    /// Null while the table is hidden; ToggleList keeps it in step with panel.ListOpen.
    /// </summary>
    private FrameworkElement? list;

    public HomeActivityCard(UsageInsights model, UsageInsights.Summary summary, HomeInsightsPanel panel,
                            bool animate) {
        this.model = model;
        this.panel = panel;

        var totals = new HomeFlowPanel { Spacing = 36, LineSpacing = 12 };
        foreach (var (name, value) in new[] {
                     ("Active days", summary.ActiveDays),
                     ("Current streak", model.CurrentStreak), ("Longest streak", model.LongestStreak) }) {
            var part = new InsightsFormat.Part(value, InsightsFormat.DayUnit(value));
            // HomeAlly gives each total one spoken name, such as the label followed by ": " and
            // the formatted day count, so assistive tools read the label and value together.
            totals.Children.Add(new HomeA11y(PortalControls.VStack(4,
                panel.Value(new[] { part }, Portal.MiniValue, "ink1"),
                PortalControls.Text(name, PortalControls.Style(12.5), "ink3")),
                name + ": " + InsightsFormat.Text([part])));
        }
        stack.Children.Add(totals);
        heatmap = new HomeHeatmap(model, animate) {
            Margin = new Thickness(0, 17.33, 0, 0), Height = HomeHeatmap.TotalHeight,
            Offset = panel.HeatmapOffset
        };
        // The column count can change MaximumOffset, so the pager state is recomputed on every
        // change.
        heatmap.ColumnsChanged += SyncPager;
        stack.Children.Add(heatmap);

        // Offset counts back from the latest weeks, with 0 as the newest page, so Earlier adds a
        // step and Later subtracts one.
        earlier = Pager("chevron.left", "Earlier weeks", () => Move(HomeHeatmap.PageStep));
        later = Pager("chevron.right", "Later weeks", () => Move(-HomeHeatmap.PageStep));
        listLink = PortalControls.Link(panel.ListOpen ? "Hide list" : "Show as list", ToggleList);
        listLink.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetAutomationId(listLink, "insights-show-list");

        var actions = PortalControls.HStack(2, earlier, later, listLink);
        var footer = new HomeFitRow { Gap = 12, StackedGap = 8, Margin = new Thickness(0, 12, 0, 0) };
        footer.Children.Add(actions);
        footer.Children.Add(HomeHeatmap.Legend());
        stack.Children.Add(footer);

        // The table goes after the footer, which puts it below the pager and legend.
        if (panel.ListOpen) { list = List(); stack.Children.Add(list); }
        Child = PortalControls.Card(stack, new Thickness(16, 16, 16, 14), Portal.Radius.Card,
            false);
        // Once for the test runners; UIA merges names up its one-child chain at read time.
        AutomationProperties.SetAutomationId(this, "insights-activity");
        AutomationProperties.SetName(this, "Activity");
        // This runs last because it needs both pager buttons, and it clamps a saved offset that
        // may exceed this heatmap's maximum.
        SyncPager();
    }

    private void Move(int delta) {
        // For example, with offset 18, a step of 4 and a maximum of 20, the new offset is 20, and
        // SyncPager then disables Earlier.
        heatmap.Offset = Math.Clamp(heatmap.Offset + delta, 0, heatmap.MaximumOffset);
        panel.HeatmapOffset = heatmap.Offset;
        SyncPager();
    }

    private void SyncPager() {
        // The maximum may have shrunk since the last move, so the offset is clamped again before
        // the buttons are set.
        heatmap.Offset = Math.Clamp(heatmap.Offset, 0, heatmap.MaximumOffset);
        // With a maximum of 0, both buttons end up disabled.
        earlier.IsEnabled = heatmap.Offset < heatmap.MaximumOffset;
        later.IsEnabled = heatmap.Offset > 0;
    }

    private void ToggleList() {
        panel.ListOpen = !panel.ListOpen;
        // If the link's content is not a TextBlock, only the automation name below changes.
        if (listLink.Content is TextBlock label) label.Text = panel.ListOpen ? "Hide list" : "Show as list";
        AutomationProperties.SetName(listLink, panel.ListOpen ? "Hide list" : "Show as list");
        // The old table is always removed first, so an open list is built from the model's current
        // data.
        if (list is not null) { stack.Children.Remove(list); list = null; }
        if (panel.ListOpen) { list = List(); stack.Children.Add(list); }
    }

    private static PortalButton Pager(string glyph, string label, Action click) {
        // The hover fill starts fully transparent, and the state callback fades it in.
        var fill = new Border { CornerRadius = new CornerRadius(6), Opacity = 0 };
        fill.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        var icon = PortalControls.Glyph(glyph, 11);
        icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
        var root = new Grid { Width = 24, Height = 24 };
        root.Children.Add(fill); root.Children.Add(icon);
        var button = new PortalButton { Content = root, Width = 24, Height = 24, ToolTip = label };
        AutomationProperties.SetName(button, label);
        // The tooltip still shows on a disabled button, so its label stays visible at either end
        // of the range.
        ToolTipService.SetShowOnDisabled(button, true);
        Chrome.Setup(button, 6, state => {
            // Only an enabled, hovered button is highlighted, so a disabled one keeps ink2 and no
            // fill.
            var hot = state.Hover && state.Enabled;
            root.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(hot ? "ink1" : "ink2"));
            Chrome.Fade(fill, hot ? 1 : 0, state.Animate);
        }, 0.30);
        button.Click += (_, _) => click();
        return button;
    }

    private FrameworkElement List() {
        var days = model.RecentDays(14);
        var grid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        // Adds an auto-height row holding a one-pixel line across all four columns.
        void Rule() {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var line = new Rectangle { Height = 1 };
            line.SetResourceReference(Shape.FillProperty, Portal.Key("line"));
            Grid.SetRow(line, grid.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(line, 4);
            grid.Children.Add(line);
        }
        // Reads exactly the first four cells. In data rows, the first three columns use tabular
        // numerals so the figures line up.
        void Row(string[] cells, bool header) {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var row = grid.RowDefinitions.Count - 1;
            for (var i = 0; i < 4; i++) {
                var cell = PortalControls.Text(cells[i],
                    PortalControls.Style(12.5, header ? FontWeights.Medium : FontWeights.Normal),
                    header ? "ink3" : "ink1", !header && i == 3);
                cell.Margin = new Thickness(6, 4, i < 3 ? 24 : 6, 4);
                if (!header && i < 3) cell.SetValue(Typography.NumeralAlignmentProperty, FontNumeralAlignment.Tabular);
                Grid.SetRow(cell, row); Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
        }

        AutomationProperties.SetAutomationId(grid, "insights-activity-list");
        AutomationProperties.SetName(grid, "Recent days");
        // The first three columns size to their content, and the fourth takes the remaining width.
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = i < 3 ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        Rule();
        // An 8-pixel spacer row separates the top rule from the header.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        Row(HomeInsightsCopy.ListHeaders, true);
        foreach (var day in days) {
            Rule();
            Row(new[] {
                day.Date.ToString("ddd, MMM d", CultureInfo.CurrentCulture),
                InsightsFormat.Count(day.Dictations), InsightsFormat.Count(day.Words),
                HomeInsightsCopy.LevelName(day.Kind == UsageInsights.CellKind.Activity ? day.Level : 0)
            }, false);
        }
        return grid;
    }

    /// <summary>
    /// Exposes the card to UI Automation as a Group named by the name set in the constructor.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new NamedGroupPeer(this, AutomationControlType.Group);
}
