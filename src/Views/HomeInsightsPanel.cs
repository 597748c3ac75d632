/*
 * Builds the Insights region of the home usage view: a header with a period selector, a two-by-two
 * grid of stat cards, an activity card and optional notices, stacked inside one portal panel. The
 * chosen period lives in a static field, so it carries across panel instances; changing it
 * rebuilds the whole panel on the dispatcher and moves focus to the new selector. Each numeric
 * value registers a callback through Counter, and StartCount and Run drive all of them from one
 * eased progress clock. The time-saved card adds an info button that opens a methodology popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>The focused Insights region in the Portal usage composition.</summary>
internal sealed class HomeInsightsPanel : Border {
    /// <summary>The current period selection, shared by every panel instance so it survives rebuilds of the
    /// home surface.</summary>
    public static UsageInsights.Period SessionPeriod;

    private readonly UsageInsights model;
    private readonly bool keepStatistics;
    private readonly string warning;
    /// <summary>
    /// Callbacks that take a progress value from 0 to 1 and render their numbers at that point.
    /// Build clears the list, and the children it creates fill it again.
    /// </summary>
    private readonly List<Action<double>> counters = [];
    /// <summary>
    /// The clock that is running, if any. It is stopped on every rebuild and on Unloaded, so no
    /// ticks reach callbacks after the panel is replaced or removed.
    /// </summary>
    private DispatcherTimer countTimer;
    /// <summary>
    /// Build never resets this field or listOpen, so their values outlive a period change within
    /// this instance.
    /// </summary>
    private int heatmapOffset;
    private bool listOpen;
    private PortalSelect periodPill;
    /// <summary>
    /// Becomes true after the first Build, so later rebuilds stop passing the entrance animation to
    /// the activity card.
    /// </summary>
    private bool revealed;

    /// <summary>Exposes the panel as a named group to automation clients.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new NamedGroupPeer(this, AutomationControlType.Group);

    public HomeInsightsPanel(UsageInsights model, bool keepStatistics, string warning, bool animate) {
        this.model = model;
        this.keepStatistics = keepStatistics;
        this.warning = warning;
        AutomationProperties.SetName(this, "Insights");
        AutomationProperties.SetAutomationId(this, "home-insights");
        // Build registers the counters, so it has to run after the fields above are set.
        Build(animate);
        Unloaded += (_, _) => countTimer?.Stop();
    }

    /// <summary>
    /// An empty Parts array means there is no value, and the card shows a dash. Methodology adds
    /// the info button beside the title.
    /// </summary>
    private sealed record Stat(string Id, string Title, InsightsFormat.Part[] Parts, string Tone, string Explanation, bool Methodology = false);

    /// <summary>
    /// Replaces the panel's whole content. Counters from the previous content are dropped first,
    /// each new child registers its own while it is built, and StartCount comes last so it animates
    /// every registered counter.
    /// </summary>
    private void Build(bool animate) {
        counters.Clear();
        countTimer?.Stop();
        var summary = this.model.Totals(SessionPeriod);
        var stack = new StackPanel();
        Add(Header());
        Add(StatGrid(summary));
        // Only the very first build animates the activity card. Period changes rebuild it without
        // the entrance.
        Add(new HomeActivityCard(this.model, summary, this, animate && !revealed));
        revealed = true;
        var notices = new List<(string Text, bool Destructive)>();
        // The warning counts as destructive and is drawn in amber. The statistics-off notice uses
        // ink3.
        if (warning != null)
            notices.Add((warning, true));
        if (!keepStatistics)
            notices.Add(("Usage statistics are off. New dictations aren't counted.", false));
        if (notices.Count > 0) {
            var block = new StackPanel();
            block.Margin = new Thickness(4, 0, 4, 0);
            AutomationProperties.SetAutomationId(block, "insights-notices");
            foreach (var (text, destructive) in notices) {
                var message = PortalControls.Text(text, new(12, 17, FontWeights.Normal), destructive ? "amber" : "ink3", true);
                if (block.Children.Count > 0)
                    message.Margin = new(0, 4, 0, 0);
                block.Children.Add(message);
            }
            Add(block);
        }
        Child = PortalControls.PortalPanel(stack, new(14), Portal.Radius.Insights, true);
        StartCount(animate);

        void Add(UIElement element) {
            // Every element except the first gets Portal.Gap.Insights added to its top margin. For
            // example, with a gap of 12 and a child top margin of 0, the top margin becomes 12.
            if (stack.Children.Count > 0 && element is FrameworkElement fe)
                // Section spacing comes from this stack rather than each child's width-sensitive margin.
                fe.Margin = new(fe.Margin.Left, fe.Margin.Top + Portal.Gap.Insights, fe.Margin.Right, fe.Margin.Bottom);
            stack.Children.Add(element);
        }
    }

    internal int HeatmapOffset {
        get => heatmapOffset;
        set => heatmapOffset = value;
    }

    internal bool ListOpen {
        get => listOpen;
        set => listOpen = value;
    }

    /// <summary>The multi-part value's digits roll up with the cards, sharing one progress clock. Nothing
    /// is touched when there is nothing numeric, and the final progress step renders exactly.</summary>
    internal void Counter(Action<double> apply) {
        // Calling apply(1) at once renders the exact final value. The value stays correct when no
        // animation follows, and StartCount resets it to 0 only when it animates.
        counters.Add(apply);
        apply(1);
    }

    private void StartCount(bool animate) {
        // Reduced motion, animation turned off, or no numbers at all leave the final values that
        // Counter already rendered.
        if (!animate || Chrome.ReduceMotion || counters.Count == 0)
            return;
        foreach (var apply in counters)
            apply(0);
        // Counters are zeroed first so the final numbers never show before the count starts. If
        // the panel is not loaded yet, the one-shot Loaded handler removes itself and then starts
        // the clock, so Run happens once.
        if (!IsLoaded) {
            RoutedEventHandler start = null;
            start = (_, _) => {
                Loaded -= start;
                Run();
            };
            Loaded += start;
            return;
        }
        Run();
    }

    private void Run() {
        // Progress comes from wall-clock time rather than from a count of ticks, so slow ticks do
        // not stretch the duration.
        var started = DateTime.UtcNow;
        var timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        countTimer = timer;
        timer.Tick += (_, _) => {
            var linear = Math.Min(1, (DateTime.UtcNow - started).TotalSeconds / Portal.Timing.Counter);
            // Cubic ease-out. For example, linear 0.5 gives 1 - 0.5³ = 0.875. When linear reaches
            // 1, eased is exactly 1, so the last tick renders the final values before the timer
            // stops.
            var eased = 1 - Math.Pow(1 - linear, 3);
            foreach (var apply in counters) apply(eased);
            if (linear >= 1)
                timer.Stop();
        };
        timer.Start();
    }

    /// <summary>The title names its target; the control sits at the right edge, a small control at the row's
    /// top so a wrapped title beside it cannot disturb the control's height.</summary>
    private FrameworkElement Header() {
        var title = Portal.Text("Insights", Portal.InsightsHeading, "ink3");
        title.VerticalAlignment = VerticalAlignment.Center;
        // The section's heading is level 2.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        // The options come from HomeInsightsCopy.Periods, and the current SessionPeriod starts
        // selected.
        periodPill = new(
            "Usage period",
            [.. HomeInsightsCopy.Periods.Select(p => new SelectOption(p.Period, p.Label))],
            SessionPeriod);
        AutomationProperties.SetAutomationId(periodPill, "usage-period");
        periodPill.SelectionChanged += value => {
            // A value that is not a Period, or a reselection of the current period, does nothing
            // and avoids a needless rebuild.
            if (value is not UsageInsights.Period chosen || chosen == SessionPeriod)
                return;
            SessionPeriod = chosen;
            // The rebuild is deferred so the selector raising this event is not replaced while its
            // handler is still running. Build assigns a new periodPill, and the focus call is
            // queued at Input priority, which runs after pending work at higher priorities such as
            // Loaded and Render.
            Dispatcher.BeginInvoke(() => {
                Build(true);
                // Focus parks on the re-built control.
                var next = periodPill;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => next?.Focus());
            });
        };
        // The pill is added first and docked right, so with LastChildFill the title takes the
        // remaining width.
        var row = new DockPanel { MinHeight = 32, Margin = new(4, 0, 4, 0), LastChildFill = true };
        DockPanel.SetDock(periodPill, Dock.Right);
        row.Children.Add(periodPill);
        row.Children.Add(title);
        return row;
    }

    private FrameworkElement StatGrid(UsageInsights.Summary summary) {
        // Two equal columns.
        var grid = new Grid();
        // The middle column and the middle row are fixed gaps, so cards occupy only indices 0 and
        // 2.
        GridLength[] columns = [new(1, GridUnitType.Star), new(Portal.Gap.StatGrid), new(1, GridUnitType.Star)];
        GridLength[] rows = [GridLength.Auto, new(Portal.Gap.StatGrid), GridLength.Auto];
        foreach (var width in columns)
            grid.ColumnDefinitions.Add(new() { Width = width });
        foreach (var height in rows)
            grid.RowDefinitions.Add(new() { Height = height });
        var stats = Stats(summary);
        for (var i = 0; i < stats.Length; i++) {
            var card = StatCard(stats[i], summary);
            // The index maps onto the gapped grid: row is i / 2 * 2 and column is i % 2 * 2. For
            // example, i = 3 gives row 2, column 2, and the four stats fill the four cells in
            // reading order.
            Grid.SetRow(card, i / 2 * 2);
            Grid.SetColumn(card, i % 2 * 2);
            grid.Children.Add(card);
        }
        return grid;
    }

    /// <summary>
    /// Cards without a usable value get empty Parts and the ink4 tone, which Value renders as a
    /// dash. A time-saved estimate counts only if it is present and finite.
    /// </summary>
    private static Stat[] Stats(UsageInsights.Summary s) => [
        new("usage-words", "Words dictated", InsightsFormat.Words(s.Words), "ink1",
            "Words in the final text of your dictations, including text offered for copying. Language-aware counts are approximate."),
        s.EstimatedSavedSeconds is { } v && double.IsFinite(v)
            ? new("usage-time-saved", v < 0 ? "Est. extra time" : "Est. time saved",
                InsightsFormat.Time(v), v > 0 ? "greenText" : "ink1",
                v < 0 ? "Estimated additional time compared with typing at 45 words per minute, including recording and processing." : "Estimated time saved compared with typing at 45 words per minute, after recording and processing. Choose ⓘ for the assumptions.", true)
            : new("usage-time-saved", "Est. time saved", [], "ink4",
                "No dictations with usable timing in this period.", true),
        s.SpeakingWordsPerMinute is { } pace && double.IsFinite(pace)
            ? new("usage-speaking-rate", "Average speaking speed",
                [new(Math.Round(pace), "wpm", false)], "ink1",
                "Original spoken words per minute of recording, including pauses. Rewrites do not inflate this number.")
            : new("usage-speaking-rate", "Average speaking speed", [], "ink4",
                "Original spoken words per minute of recording, including pauses. Rewrites do not inflate this number."),
        s.TimedDictations > 0
            ? new("usage-recording-time", "Total dictation time",
                InsightsFormat.Time(s.RecordingSeconds), "ink1",
                "Recorded time of dictations with usable timing. It includes pauses during a recording.")
            : new("usage-recording-time", "Total dictation time", [], "ink4",
                "Recorded time of dictations with usable timing. It includes pauses during a recording."),
    ];

    /// <summary>
    /// Returns a baseline-aligned row of number and unit pairs, starting at final values. With no
    /// parts, it shows a single ink4 dash and registers no counter.
    /// </summary>
    internal FrameworkElement Value(InsightsFormat.Part[] parts, Portal.TextStyle style, string token) {
        var row = new HomeBaselineRow();
        if (parts.Length == 0) {
            row.Children.Add(Portal.Text("—", style, "ink4"));
            return row;
        }
        // The numbers progressively count up from zero alongside the cards and the chart; units and the
        // rest of the card stay at their final values.
        var numbers = new List<(TrackedText Tracked, TextBlock Block, InsightsFormat.Part Part)>();
        for (var index = 0; index < parts.Length; index++) {
            var number = Portal.Text(InsightsFormat.Number(parts[index], 1), style, token);
            // Each pair after the first is set 10 apart from the previous unit. Each unit sits 3
            // after its own number.
            if (index > 0)
                number.Margin = new(10, 0, 0, 0);
            var unit = PortalControls.Text(parts[index].Unit, PortalControls.Style(13, FontWeights.Medium), "ink2");
            unit.Margin = new(3, 0, 0, 0);
            row.Children.Add(number);
            row.Children.Add(unit);
            // Both casts are kept, and the callback writes through whichever one is non-null.
            numbers.Add((number as TrackedText, number as TextBlock, parts[index]));
        }
        // All numbers in this value share one callback, so they advance together on the panel's
        // single clock.
        Counter(progress => {
            foreach (var (tracked, block, part) in numbers) {
                var text = InsightsFormat.Number(part, progress);
                if (tracked != null)
                    tracked.Text = text;
                if (block != null)
                    block.Text = text;
            }
        });
        return row;
    }

    private FrameworkElement StatCard(Stat stat, UsageInsights.Summary summary) {
        var value = Value(stat.Parts, Portal.StatValue, stat.Tone);
        // HideChildren makes the value read out as a single text element. Its name combines the
        // title with the spoken value, or with "Not available yet" when there are no parts.
        var number = new HomeA11y { MinHeight = 30, Type = AutomationControlType.Text, HideChildren = true };
        value.VerticalAlignment = VerticalAlignment.Bottom;
        value.HorizontalAlignment = HorizontalAlignment.Left;
        number.Children.Add(value);
        var spokenValue = stat.Parts.Length > 0 ? InsightsFormat.Text(stat.Parts) : "Not available yet";
        AutomationProperties.SetName(number, $"{stat.Title}: {spokenValue}");
        AutomationProperties.SetHelpText(number, stat.Explanation);
        AutomationProperties.SetAutomationId(number, stat.Id);
        var label = PortalControls.Text(stat.Title, PortalControls.Style(13, FontWeights.Normal), "ink3", true);
        label.VerticalAlignment = VerticalAlignment.Center;
        FrameworkElement labelRow = label;
        // With the info button, the label wraps and both children dock left, so the button follows
        // the title instead of sitting at the far edge.
        if (stat.Methodology) {
            var button = InfoButton(summary);
            button.Margin = new(5.67, 0, 0, 0);
            label.TextWrapping = TextWrapping.Wrap;
            labelRow = new DockPanel {
                LastChildFill = false,
                Children = { label, button },
            };
        }
        var cardStack = PortalControls.VStack(6, number, labelRow);
        var card = PortalControls.Card(cardStack);
        card.ToolTip = stat.Explanation;
        return card;
    }

    /// <summary>A small circular button beside the title that opens an explanation of how the time-saved
    /// estimate is made.</summary>
    private FrameworkElement InfoButton(UsageInsights.Summary summary) {
        var fill = new Border { CornerRadius = new(6) };
        var glyph = PortalControls.Glyph("info.circle", 12.5);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var root = new Grid { Width = 20, Height = 20 };
        root.Children.Add(fill);
        root.Children.Add(glyph);
        var button = new PortalButton {
            Content = root,
            Width = 20,
            Height = 20,
            ToolTip = "How the estimate works",
        };
        AutomationProperties.SetName(button, "How the estimate works");
        AutomationProperties.SetAutomationId(button, "usage-methodology");
        // Hover and pressed states swap themed resource references, so the colours follow theme
        // changes.
        Chrome.Setup(button, 6, state => {
            root.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(state.Hover ? "ink1" : "ink3"));
            if (state.Pressed)
                fill.SetResourceReference(Border.BackgroundProperty, Portal.Key("selected"));
            else if (state.Hover)
                fill.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            else
                fill.Background = null;   // The idle circle carries no fill.
        }, Portal.Metrics.DisabledOpacity);
        Popup popup = null;
        var closedAt = DateTime.MinValue;
        // The popup is rebuilt on every open, so its text reflects the summary this card was built
        // with.
        button.Click += (_, _) => {
            // Clicking the button to dismiss it closes the popup first; ignore that same click so the
            // button reopens only on deliberate activation.
            if ((DateTime.UtcNow - closedAt).TotalMilliseconds < 300)
                return;
            if (popup?.IsOpen == true)
                popup.IsOpen = false;
            else {
                popup = Methodology(summary, button);
                popup.Closed += (_, _) => closedAt = DateTime.UtcNow;
                popup.IsOpen = true;
            }
        };
        return button;
    }

    /// <summary>
    /// Builds the methodology popover below the owner button. returnFocus is set only by the close
    /// button and by Escape, so focus goes back to the owner after those explicit dismissals but
    /// not after a click elsewhere.
    /// </summary>
    private static Popup Methodology(UsageInsights.Summary summary, PortalButton owner) {
        var body = new Portal.TextStyle(13, 19);
        var popup = new Popup {
            PlacementTarget = owner,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            // The surface's own inset aligns its edge with the button's left edge.
            HorizontalOffset = -12,
        };
        var returnFocus = false;
        var close = PortalControls.IconButton("xmark", "Close estimate explanation", () => {
            returnFocus = true;
            popup.IsOpen = false;
        }, ControlSize.Small);
        var title = PortalControls.Text("An estimate, made clear", PortalControls.Style(16, FontWeights.SemiBold), "ink1", true);
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        var header = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(title);
        // The formula takes the accent colours.
        var formulaLines = new StackPanel();
        foreach (var segment in HomeInsightsCopy.Formula) {
            var line = PortalControls.Text(segment, PortalControls.Style(13, FontWeights.Medium), "greenText", true);
            if (formulaLines.Children.Count > 0)
                line.Margin = new(0, 5, 0, 0);
            formulaLines.Children.Add(line);
        }
        var formula = new Border {
            Child = formulaLines,
            Padding = new(12),
            CornerRadius = new(10),
        };
        formula.SetResourceReference(Border.BackgroundProperty, Portal.Key("greenSoft"));
        List<UIElement> section = [
            header,
            PortalControls.Text("We compare your output with typing at an assumed 45 words per minute, then subtract the time spent recording and waiting for the result.", body, "ink2", true),
            formula,
            PortalControls.Text("45 wpm is a comparison, not a measurement of your typing speed. Slower dictations reduce the total. If the total is negative, we show estimated extra time instead of a saving.", body, "ink2", true),
            PortalControls.Text("Words use language-aware boundaries, including Chinese. Multilingual counts and the typing comparison are approximate. Speaking pace uses the original speech before rewriting and includes pauses.", body, "ink2", true),
        ];
        // The amber exclusion notice appears only when HomeInsightsCopy.Excluded returns text for
        // the excluded timing count.
        var excluded = HomeInsightsCopy.Excluded(summary.ExcludedTimingCount);
        if (excluded != null)
            section.Add(PortalControls.Text(excluded, body, "amber", true));
        section.Add(PortalControls.Text("Counts come from daily usage statistics kept on this computer: numbers only, no text. The earliest days were copied once from the history saved on this computer when statistics started. Deleting or clearing history later doesn't change these counts. Days with no statistics show as No data.", body, "ink2", true));
        var content = PortalControls.VStack(13, [.. section]);
        content.Width = 370;
        content.Margin = new(20);
        // Tab cycles inside the popover, so keyboard focus cannot wander out while it is open.
        KeyboardNavigation.SetTabNavigation(content, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetAutomationId(content, "usage-methodology-popover");
        AutomationProperties.SetName(content, "An estimate, made clear");
        var surface = PortalControls.PopSurface(content, 12);
        surface.Margin = new(12, 4, 12, 20);
        popup.Child = surface;
        // Escape is marked handled here, so it closes only the popover and does not reach handlers
        // further up.
        surface.PreviewKeyDown += (_, e) => {
            if (e.Key == Key.Escape) {
                e.Handled = true;
                returnFocus = true;
                popup.IsOpen = false;
            }
        };
        // Focus moves to the close button at Input priority, after the opened popup has been laid
        // out.
        popup.Opened += (_, _) => surface.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => close.Focus());
        popup.Closed += (_, _) => {
            // The IsVisible check skips restoring focus when the owner has been hidden, for
            // example by a rebuild while the popover was open.
            if (returnFocus && owner.IsVisible)
                owner.Focus();
        };
        return popup;
    }
}
