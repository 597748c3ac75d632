/*
 * Wraps visible children left to right onto lines no wider than the available width, centring each
 * child vertically within its line's tallest height. Measure and arrange both call Rows with their
 * own width, so the line breaks are recomputed from desired sizes in each pass. Combine is read
 * when the automation peer is created and makes assistive technology see the panel as one text
 * element.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>A left-to-right panel that wraps its children onto new lines at the available
/// width, each line vertically centred.</summary>
internal sealed class HomeFlowPanel : Panel
{
    public double Spacing { get; set; }
    public double LineSpacing { get; set; }
    public bool Combine { get; set; }

    /// <summary>
    /// Returns each line's child indexes with its width and tallest height; collapsed children take
    /// no slot. Example: maxWidth 100, Spacing 10, widths 40, 40, 30 give 40, then 90, then 130,
    /// which exceeds 100.5, so the third child starts a line of width 30.
    /// </summary>
    private List<(List<int> Items, double Width, double Height)> Rows(double maxWidth)
    {
        var rows = new List<(List<int>, double, double)>();
        var row = new List<int>();
        double width = 0, height = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var s = InternalChildren[i].DesiredSize;
            if (InternalChildren[i].Visibility == Visibility.Collapsed) continue;
            var next = row.Count == 0 ? s.Width : width + Spacing + s.Width;
            // The row.Count check keeps a child wider than maxWidth on a line of its own instead
            // of emitting an empty line before it.
            if (row.Count > 0 && next > maxWidth + 0.5)
            {
                rows.Add((row, width, height));
                row = new(); width = 0; height = 0;
                next = s.Width;
            }
            width = next;
            height = Math.Max(height, s.Height);
            row.Add(i);
        }
        if (row.Count > 0) rows.Add((row, width, height));
        return rows;
    }

    protected override Size MeasureOverride(Size available)
    {
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // A segment too long even for its own line is wrapped then, not after.
            if (child.DesiredSize.Width > available.Width)
                child.Measure(new Size(available.Width, double.PositiveInfinity));
        }
        var rows = Rows(available.Width);
        var width = rows.Count == 0 ? 0 : rows.Max(r => r.Width);
        // LineSpacing is added only between lines, so one line adds none and an empty panel
        // measures zero.
        var height = rows.Sum(r => r.Height) + LineSpacing * Math.Max(0, rows.Count - 1);
        return new(double.IsInfinity(available.Width) ? width : Math.Min(width, available.Width), height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var (row, _, height) in Rows(final.Width))
        {
            double x = 0;
            foreach (var i in row)
            {
                var child = InternalChildren[i];
                var s = child.DesiredSize;
                // The width is capped so that an overlong child is given no more than the panel's
                // width.
                child.Arrange(new Rect(x, y + (height - s.Height) / 2, Math.Min(s.Width, final.Width), s.Height));
                x += s.Width + Spacing;
            }
            y += height + LineSpacing;
        }
        return final;
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        Combine ? new CombinedPeer(this) : base.OnCreateAutomationPeer();

    /// <summary>Presents the whole panel as one text element, its children hidden from
    /// assistive technology.</summary>
    private sealed class CombinedPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
    {
        /// <summary>
        /// Null leaves the peer childless, so only the panel's own name is exposed.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => null;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override bool IsControlElementCore() => true;
    }
}
