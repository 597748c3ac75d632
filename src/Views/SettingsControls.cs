/*
 * Custom WPF panels and a text block for settings layouts that switch between one-line and stacked
 * arrangements depending on the width they are given. SettingsKeyRow treats its first child as a
 * field and the remaining children as a button strip. SettingsAccountRow expects exactly two
 * children: an identity part and an actions part. SettingsFlowPanel wraps children into lines.
 * Each panel makes its layout decision in MeasureOverride and repeats the same width test in
 * ArrangeOverride using sizes cached by the measure pass, so arrange relies on a preceding
 * measure; SettingsStatusText hides itself whenever its text is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ValriNor.Views;

internal sealed class SettingsStatusText : TextBlock
{
    static SettingsStatusText()
    {
        // Overriding the Text metadata attaches a change callback so visibility follows content:
        // null or empty Text collapses the block, and any other value shows it.
        TextProperty.OverrideMetadata(typeof(SettingsStatusText), new FrameworkPropertyMetadata(
            string.Empty, (d, _) =>
            {
                var block = (SettingsStatusText)d;
                block.Visibility = string.IsNullOrEmpty(block.Text) ? Visibility.Collapsed : Visibility.Visible;
            }));
    }

    /// <summary>
    /// Starts collapsed because the default Text is empty and the callback only fires when the
    /// value changes.
    /// </summary>
    public SettingsStatusText() => Visibility = Visibility.Collapsed;
}

/// <summary>
/// Puts child 0 as a field and later children as buttons on one line when the field keeps at least
/// MinimumFieldWidth; otherwise the buttons drop to a second line below the field.
/// </summary>
internal sealed class SettingsKeyRow : Panel
{
    public double Spacing { get; set; } = 6;
    public double LineSpacing { get; set; } = 8;
    public double MinimumFieldWidth { get; set; } = 170;

    /// <summary>
    /// Totals for the visible buttons from the last MeasureButtons call; ArrangeOverride reuses
    /// them without remeasuring.
    /// </summary>
    private double buttonsWidth;
    private double buttonsHeight;

    private void MeasureButtons()
    {
        buttonsWidth = 0;
        buttonsHeight = 0;
        int count = 0;
        foreach (var child in InternalChildren.Cast<UIElement>().Skip(1))
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            child.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            buttonsWidth += child.DesiredSize.Width;
            buttonsHeight = Math.Max(buttonsHeight, child.DesiredSize.Height);
            count++;
        }
        // Spacing goes only between visible buttons: three buttons of widths 40, 50 and 60 give
        // 150 + 2 * 6 = 162.
        buttonsWidth += Spacing * Math.Max(0, count - 1);
    }

    /// <summary>
    /// One line fits when the field's share, after the buttons and one gap, is at least
    /// MinimumFieldWidth; with default values and buttonsWidth 162, the width must be at least 338.
    /// </summary>
    private bool OneLine(double width) => width - buttonsWidth - Spacing >= MinimumFieldWidth;

    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count == 0) return default;
        MeasureButtons();
        var field = InternalChildren[0];
        // Under an unbounded width the panel picks a width that gives the field 1.6 times its
        // minimum, 272 + 6 + buttonsWidth, so the one-line test passes.
        double width = double.IsInfinity(available.Width)
            ? MinimumFieldWidth * 1.6 + Spacing + buttonsWidth
            : available.Width;

        if (OneLine(width))
        {
            field.Measure(new(width - buttonsWidth - Spacing, double.PositiveInfinity));
            return new(width, Math.Max(field.DesiredSize.Height, buttonsHeight));
        }
        field.Measure(new(width, double.PositiveInfinity));
        // Stacked: the field gets the full width, and the buttons sit on their own line
        // LineSpacing below it.
        return new(width, field.DesiredSize.Height + LineSpacing + buttonsHeight);
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (InternalChildren.Count == 0) return final;
        var field = InternalChildren[0];
        bool oneLine = OneLine(final.Width);
        double fieldWidth = oneLine ? final.Width - buttonsWidth - Spacing : final.Width;
        double fieldHeight = field.DesiredSize.Height;
        double lineHeight = oneLine ? Math.Max(fieldHeight, buttonsHeight) : fieldHeight;
        // Centres the field vertically in the line, which offsets it only in one-line mode when
        // the buttons are taller than the field.
        field.Arrange(new(0, (lineHeight - fieldHeight) / 2, Math.Max(0, fieldWidth), fieldHeight));

        double x = oneLine ? fieldWidth + Spacing : 0;
        double y = oneLine ? 0 : fieldHeight + LineSpacing;
        double h = oneLine ? lineHeight : buttonsHeight;
        foreach (var child in InternalChildren.Cast<UIElement>().Skip(1))
        {
            // Collapsed buttons get an empty rect so they keep no stale position, and they add no
            // Spacing.
            if (child.Visibility == Visibility.Collapsed) { child.Arrange(default); continue; }
            var size = child.DesiredSize;
            // Buttons keep their desired size and are centred on height h; in stacked mode they
            // start at x 0 and are not wrapped or clipped.
            child.Arrange(new(x, y + (h - size.Height) / 2, size.Width, size.Height));
            x += size.Width + Spacing;
        }
        return final;
    }
}

/// <summary>
/// Puts the identity beside the actions when the identity keeps at least MinimumIdentity, otherwise
/// stacks the actions under it, shifted right by Indent; with any child count other than two it
/// measures to zero and arranges nothing.
/// </summary>
internal sealed class SettingsAccountRow : Panel
{
    public double Gap { get; set; } = 12;
    public double StackedGap { get; set; } = 10;
    public double Indent { get; set; } = 52;
    public double MinimumIdentity { get; set; } = 192;

    /// <summary>
    /// Unbounded desired size of the actions from the last measure, read by the side-by-side test
    /// in both passes.
    /// </summary>
    private Size actions;

    private bool SideBySide(double width) => width - Gap - actions.Width >= MinimumIdentity;

    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count != 2) return default;
        var identity = InternalChildren[0];
        var buttons = InternalChildren[1];
        buttons.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        actions = buttons.DesiredSize;

        double width = available.Width;
        if (double.IsInfinity(width))
        {
            identity.Measure(available);
            // With infinite width the row takes the identity's natural width plus the gap and
            // actions, for example 200 + 12 + 80 = 292, which passes SideBySide because 292 - 12 -
            // 80 = 200 is at least 192.
            width = identity.DesiredSize.Width + Gap + actions.Width;
        }
        if (SideBySide(width))
        {
            identity.Measure(new(width - Gap - actions.Width, double.PositiveInfinity));
            return new(width, Math.Max(identity.DesiredSize.Height, actions.Height));
        }
        identity.Measure(new(width, double.PositiveInfinity));
        // Remeasures the actions at the indented width; the actions field still holds the
        // unbounded size, so SideBySide in arrange uses that wider value.
        buttons.Measure(new(Math.Max(0, width - Indent), double.PositiveInfinity));
        return new(width, identity.DesiredSize.Height + StackedGap + buttons.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (InternalChildren.Count != 2) return final;
        var identity = InternalChildren[0];
        var buttons = InternalChildren[1];
        double width = final.Width;
        if (SideBySide(width))
        {
            identity.Arrange(new(0, (final.Height - identity.DesiredSize.Height) / 2,
                width - Gap - actions.Width, identity.DesiredSize.Height));
            buttons.Arrange(new(width - actions.Width, (final.Height - actions.Height) / 2,
                actions.Width, actions.Height));
            return final;
        }
        identity.Arrange(new(0, 0, width, identity.DesiredSize.Height));
        // Actions start at Indent below the identity, and their width is capped at the space right
        // of the indent.
        buttons.Arrange(new(Indent, identity.DesiredSize.Height + StackedGap,
            Math.Min(buttons.DesiredSize.Width, Math.Max(0, width - Indent)), buttons.DesiredSize.Height));
        return final;
    }
}

/// <summary>Wraps visible children into lines that fit the available width; a child wider than a line is
/// clipped to that width.</summary>
internal sealed class SettingsFlowPanel : Panel
{
    public double Spacing { get; set; } = 6;
    public double LineSpacing { get; set; } = 6;

    private IEnumerable<UIElement> Visible =>
        InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed);

    protected override Size MeasureOverride(Size available)
    {
        double width = available.Width, x = 0, y = 0, rowHeight = 0, widest = 0;
        // Every child, collapsed ones included, is measured unbounded so DesiredSize is current;
        // the width limit applies only in the line breaking below.
        foreach (UIElement child in InternalChildren)
            child.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        foreach (var child in Visible)
        {
            var desired = child.DesiredSize;
            var partWidth = Math.Min(desired.Width, width);
            // A new line starts only when something is already on this one, so a single child
            // never leaves an empty line; the 0.01 tolerance keeps rounding error from breaking an
            // exact fit, as width 100 with children 50 and 44 gives 50 + 6 + 44 = 100 on one line.
            if (x > 0 && x + Spacing + partWidth > width + 0.01)
            {
                y += rowHeight + LineSpacing;
                x = 0;
                rowHeight = 0;
            }
            x += (x > 0 ? Spacing : 0) + partWidth;
            rowHeight = Math.Max(rowHeight, desired.Height);
            widest = Math.Max(widest, x);
        }
        // Reports the widest line actually used rather than the available width, which may be
        // infinite.
        return new(widest, y + rowHeight);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double width = final.Width, x = 0, y = 0, rowHeight = 0;
        foreach (UIElement child in InternalChildren)
            if (child.Visibility == Visibility.Collapsed) child.Arrange(default);
        foreach (var child in Visible)
        {
            var size = child.DesiredSize;
            var partWidth = Math.Min(size.Width, width);
            // Repeats the measure pass's break rule with the final width, so lines match the
            // measured ones when the final width equals the measured width.
            if (x > 0 && x + Spacing + partWidth > width + 0.01)
            {
                y += rowHeight + LineSpacing;
                x = 0;
                rowHeight = 0;
            }
            if (x > 0) x += Spacing;
            child.Arrange(new(x, y, partWidth, size.Height));
            x += partWidth;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return final;
    }
}
