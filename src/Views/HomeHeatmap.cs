using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ValriNor.Core;
using Path = System.Windows.Shapes.Path;

namespace ValriNor.Views;

/// <summary>The Home heatmap: one square per day, columns of weeks. Thin by design
/// (the stats already carry the exact numbers), and under Reduce motion it appears
/// at once instead of growing column by column.</summary>
internal sealed class HomeHeatmap : Grid
{
    public const double Cell = 14, CellGap = 6, CellRadius = 4, LabelColumn = 28, LabelGap = 4, MonthRow = 18;

    /// <summary>The columns one Previous / Next step moves by.</summary>
    public const int PageStep = 4;

    /// <summary>The fewest week columns the grid ever shows, so really narrow windows stay
    /// readable without horizontal clipping; below this width the heatmap simply grows
    /// beyond its slot rather than crushing the cells.</summary>
    public const int MinimumColumns = 8;

    /// <summary>
    /// Seven rows of 14 with six gaps of 6 plus the 18 month row: 98 + 36 + 18 = 152.
    /// </summary>
    public static double TotalHeight => Cell * 7 + CellGap * 6 + MonthRow;

    private readonly UsageInsights model;
    private bool reveal;
    private int columns;

    /// <summary>Raised when the responsive layout fits a different number of columns, so the
    /// page can re-state what one Previous/Next press moves by (it changes with the width).
    /// Fires only lazily, on a frame that really measured new columns; anything that asked
    /// about <see cref="MaximumOffset"/> beforehand can have read a stale page size, so
    /// additional consumers should be wired from within this event.</summary>
    public event Action? ColumnsChanged;

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new NamedGroupPeer(this, AutomationControlType.Group);

    public HomeHeatmap(UsageInsights model, bool animate)
    {
        this.model = model;
        // Fixed at construction, so switching Reduce motion later does not affect this instance.
        reveal = animate && !Chrome.ReduceMotion;
        ClipToBounds = false; // the today ring draws outside each cell's own box
        AutomationProperties.SetName(this, "Activity over the past weeks. Use Show as list for the numbers.");
        AutomationProperties.SetAutomationId(this, "insights-heatmap");
        SizeChanged += (_, e) =>
        {
            // Sub-pixel width jitter would otherwise tear down and re-create every cell on each
            // layout pass.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5) Rebuild();
        };
    }

    /// <summary>How many whole weeks the window is scrolled back from the one ending today.</summary>
    int offset = -1;

    /// <summary>The key (columns + offset) the grid currently shows: a rebuild tears down
    /// and re-creates every cell, so skipping a no-op one (a parent setting Offset back
    /// to the same value) keeps the grid still.</summary>
    int builtColumns = -1, builtOffset = -1;

    public int Offset
    {
        // The field starts at -1 so the first assignment of 0 is not swallowed by the equality
        // check; readers still see 0.
        get => Math.Max(0, offset);
        // Before load the width is unknown, so the rebuild waits for the first SizeChanged.
        set { if (value == offset) return; offset = value; if (IsLoaded) Rebuild(); }
    }

    /// <summary>The furthest back the window can reach; how far the Previous arrow goes.</summary>
    public int MaximumOffset => Math.Max(0, model.TotalWeeks - Math.Max(MinimumColumns, columns));

    /// <summary>How many week columns fit in the given body width.</summary>
    private static int Fit(double bodyWidth, int totalWeeks) =>
        Math.Max(MinimumColumns, Math.Min(Math.Max(MinimumColumns, totalWeeks), (int)Math.Floor((Math.Max(0, bodyWidth) + CellGap) / (Cell + CellGap))));

    /// <summary>Rebuilds the grid only when the layout actually fits a different number of
    /// columns, or the window was scrolled; a resize that keeps the same count leaves the
    /// grid untouched.</summary>
    private void Rebuild()
    {
        if (ActualWidth <= 0) return;
        // The label rail and its gap sit outside the body, so only the remaining width is fitted.
        var fitted = Fit(ActualWidth - LabelColumn - LabelGap, model.TotalWeeks);
        var columnsChanged = fitted != columns;
        columns = fitted;
        // Raised before the offset is clamped, so a handler reading MaximumOffset sees the new
        // column count.
        if (columnsChanged) ColumnsChanged?.Invoke();
        // The -1 sentinel counts as 0, and an offset past the new maximum is pulled back rather
        // than showing empty weeks.
        var clamped = Math.Clamp(Math.Max(0, offset), 0, MaximumOffset);
        // Checked after the event fires, so a listener that sets Offset re-enters Rebuild and
        // lands here on a matching key.
        if (columns == builtColumns && clamped == builtOffset) return;
        builtColumns = columns;
        builtOffset = clamped;
        Children.Clear(); ColumnDefinitions.Clear();
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumn + LabelGap) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var today = DateTime.Today;
        var weeks = model.Weeks(columns, clamped);

        // Weekday rail (alternate labels), kept out of the accessible name.
        var rail = new StackPanel { Margin = new(0, MonthRow - 1, 0, 0), Width = LabelColumn, HorizontalAlignment = HorizontalAlignment.Left };
        var names = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        for (var i = 0; i < 7; i++)
        {
            // Only odd rows are labelled; the day name is taken from the model's first weekday,
            // wrapping at 7.
            var label = PortalControls.Text(i % 2 == 1 ? names[((int)model.FirstWeekday + i) % 7] : "",
                                    PortalControls.Style(10, FontWeights.Normal), "ink3", false);
            label.Height = Cell; label.Margin = new(0, i > 0 ? CellGap : 0, 0, 0);
            // Center each small label on its (taller) cell.
            label.VerticalAlignment = VerticalAlignment.Center;
            // A fixed line height of one cell keeps a 10 pt label the same height as its square,
            // so the rail stays aligned with the rows.
            label.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            label.LineHeight = Cell;
            rail.Children.Add(label);
        }
        // An empty name keeps the weekday letters out of what screen readers announce for the
        // grid.
        AutomationProperties.SetName(rail, "");
        Children.Add(rail);

        // Month labels over the body, then the grid itself, both in a clipping container.
        var region = new Grid { ClipToBounds = true };
        Grid.SetColumn(region, 1);

        var months = new Canvas { Height = MonthRow, VerticalAlignment = VerticalAlignment.Top };
        foreach (var (index, name) in MonthLabels(weeks))
        {
            var label = PortalControls.Text(name, PortalControls.Style(10, FontWeights.Normal), "ink3", false);
            // Each label starts at the left edge of its week column, one cell plus one gap per
            // column.
            Canvas.SetLeft(label, index * (Cell + CellGap));
            months.Children.Add(label);
        }
        region.Children.Add(months);

        var body = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, MonthRow, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        for (var c = 0; c < weeks.Count; c++)
        {
            var column = new StackPanel();
            var weekWords = weeks[c].Where(x => x.Kind == UsageInsights.CellKind.Activity).Sum(x => x.Words);
            for (var r = 0; r < 7; r++)
            {
                var cell = CellView(weeks[c][r], c);
                if (r > 0) cell.Margin = new(0, CellGap, 0, 0);
                column.Children.Add(cell);
            }
            // The first cell of each column gives the week's date; only activity days add to the
            // word total.
            var label = $"Week of {HomeInsightsCopy.ShortDate(weeks[c][0].Date, today)}: {InsightsFormat.Count(weekWords)} words";
            var weekColumn = new HomeA11y(column, label, null, AutomationControlType.Text, true)
            {
                Margin = new(c > 0 ? CellGap : 0, 0, 0, 0)
            };
            body.Children.Add(weekColumn);
        }
        region.Children.Add(body);
        Children.Add(region);

        // The grow-in plays only on the first build; later pages and resizes appear at once.
        reveal = false;
    }

    private static List<(int Column, string Name)> MonthLabels(List<List<UsageInsights.Cell>> weeks)
    {
        // The week a month begins in (its first day in the window), 0-based from the
        // left; the partial month at the left edge gets one when no label sits near it.
        var starts = new List<(int Column, int Month)>();
        for (var c = 0; c < weeks.Count; c++)
            foreach (var cell in weeks[c])
                if (cell.Date.Day == 1) starts.Add((c, cell.Date.Month));
        // A left-edge label is added when no month starts in the window or the first start is
        // three or more columns in, taken from the last day of the first week.
        if (starts.Count == 0 || starts[0].Column >= 3)
            if (weeks.Count > 0) starts.Insert(0, (0, weeks[0][^1].Date.Month));
        var names = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames;
        var labels = new List<(int, string)>();
        // Starting far to the left lets the first start always pass the spacing test.
        var lastColumn = -9;
        foreach (var (column, month) in starts)
            if (column - lastColumn >= 3)
            {
                labels.Add((column, names[month - 1]));
                lastColumn = column;
            }
        return labels;
    }

    private FrameworkElement CellView(UsageInsights.Cell cell, int column)
    {
        // Today gets a ring (its level stays its colour).
        var ring = new Border { Margin = new(-3), CornerRadius = new(Cell / 2), Visibility = cell.IsToday ? Visibility.Visible : Visibility.Hidden };
        ring.SetResourceReference(Border.BackgroundProperty, Portal.Key("ink3"));
        // The card-coloured inner ring, drawn over the outer one, leaves a visible gap between the
        // outline and the square.
        var gapRing = new Border { Margin = new(-1.5), CornerRadius = new(Cell / 2 - 1.5), Visibility = ring.Visibility };
        gapRing.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        // The rings know nothing of the square's resting look, so hovering strengthens
        // them explicitly and leaving restores today's (or nothing's) emphasis.
        var swatch = Swatch(cell.Kind, cell.Level, Cell, CellRadius);
        var holder = new Grid { Width = Cell, Height = Cell, Background = Brushes.Transparent, ToolTip = HomeInsightsCopy.DateLine(cell) + "\n" + HomeInsightsCopy.Detail(cell, model.FirstCoverageDay, DateTime.Today) };
        holder.Children.Add(ring);
        holder.Children.Add(gapRing);
        holder.Children.Add(swatch);
        holder.MouseEnter += (_, _) => { ring.SetResourceReference(Border.BackgroundProperty, Portal.Key("ink2")); ring.Visibility = gapRing.Visibility = Visibility.Visible; };
        holder.MouseLeave += (_, _) => { ring.SetResourceReference(Border.BackgroundProperty, Portal.Key("ink3")); ring.Visibility = gapRing.Visibility = cell.IsToday ? Visibility.Visible : Visibility.Hidden; };
        if (reveal)
        {
            // Cells grow in briefly, column by column.
            var scale = new ScaleTransform(0.55, 0.55);
            holder.RenderTransformOrigin = new(0.5, 0.5);
            holder.RenderTransform = scale;
            holder.Opacity = 0;
            // 12 ms per column: column 20 starts 0.24 s after the first.
            var delay = TimeSpan.FromSeconds(column * Portal.Timing.HeatmapColumn);
            var grow = new DoubleAnimation(0.55, 1, TimeSpan.FromSeconds(0.3)) { BeginTime = delay, EasingFunction = new BackEase { Amplitude = 0.35, EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            holder.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3)) { BeginTime = delay });
        }
        return holder;
    }

    /// <summary>A heatmap square: an outline for days still to come, the level's colour for
    /// activity, and a hatched square for every other kind of day.</summary>
    public static FrameworkElement Swatch(UsageInsights.CellKind kind, int level, double size, double radius)
    {
        switch (kind)
        {
            case UsageInsights.CellKind.Future:
            {
                var ring = new Border { Width = size, Height = size, CornerRadius = new(radius), BorderThickness = new(1) };
                ring.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
                return ring;
            }
            case UsageInsights.CellKind.Activity:
            {
                var square = new Border { Width = size, Height = size, CornerRadius = new(radius) };
                square.SetResourceReference(Border.BackgroundProperty, Portal.Key("hm" + Math.Clamp(level, 0, 4)));
                return square;
            }
            default:
            {
                // Diagonal hatching, clipped to the rounded square.
                var geometry = new StreamGeometry();
                // A spacing of 4√2 along each axis puts the diagonal lines 4 px apart.
                var step = 4 * Math.Sqrt(2);
                using (var context = geometry.Open())
                {
                    // Running to twice the size plus one step lets the lines cover the whole
                    // square before the clip trims them.
                    for (double x = 0; x <= 2 * size + step; x += step)
                    {
                        context.BeginFigure(new(x, 0), false, false);
                        context.LineTo(new(0, x), true, false);
                    }
                }
                geometry.Freeze();
                var hatch = new Path { Data = geometry, StrokeThickness = 1.2, IsHitTestVisible = false };
                hatch.SetResourceReference(Shape.StrokeProperty, Portal.Key("hatch"));
                var border = new Border { CornerRadius = new(radius), BorderThickness = new(1) };
                border.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
                var holder = new Grid
                {
                    Width = size, Height = size,
                    Clip = new RectangleGeometry(new(0, 0, size, size), radius, radius)
                };
                holder.Children.Add(hatch);
                holder.Children.Add(border);
                return holder;
            }
        }
    }

    /// <summary>The inline "Less ... More" ramp sample, plus the hatched no-data swatch
    /// with its own label.</summary>
    public static FrameworkElement Legend()
    {
        TextBlock Label(string text) => PortalControls.Text(text, PortalControls.Style(12, FontWeights.Normal), "ink3", false);
        var items = new List<UIElement> { Label("Less") };
        // Level 0 is left out, so the ramp shows only the four activity colours.
        for (var level = 1; level <= 4; level++) items.Add(Swatch(UsageInsights.CellKind.Activity, level, 12, 3));
        items.Add(Label("More"));
        items.Add(new Border { Width = 10, Height = 1 });
        items.Add(Swatch(UsageInsights.CellKind.NoData, 0, 12, 3));
        items.Add(Label("No data"));
        var row = PortalControls.HStack(5, items.ToArray());
        AutomationProperties.SetName(row, ""); // never a second announcement of the data it decodes
        return row;
    }
}
