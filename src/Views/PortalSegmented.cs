/*
 * Builds a wrapping track of radio buttons, one per Segment, in which the checked button shows a
 * raised card. The selection lives in one field. The SelectedValue setter updates it, runs Sync to
 * set each button's IsChecked and tab stop, and then raises SelectionChanged. Each button's
 * Checked handler and the arrow-key handler both go through that setter, and its equality check
 * ends the loop when Sync re-checks the same button. Make builds each button's layers and paint
 * callback, and SnapTextBoxes fixes label widths and the gap after an icon.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ValriNor.Views;

/// <summary>One choice within a segmented track.</summary>
public sealed record Segment(object Value, string Title, int? Count = null,
                             string? Glyph = null, string? GlyphToken = null,
                             string? AutomationLabel = null);

/// <summary>Joined track of radio segments whose active member is a lifted card.
/// SelectedValue is authoritative; set it from the model, not from Checked events.</summary>
public sealed class PortalSegmented : Border
{
    /// <summary>
    /// This can hold a value that matches no segment; in that case Sync leaves every button
    /// unchecked and none is a tab stop.
    /// </summary>
    private object? selected;
    private readonly List<(Segment Segment, PortalRadio Button)> items = new();

    public event Action<object?>? SelectionChanged;

    public PortalSegmented(IEnumerable<Segment> segments, object? selected,
                           ControlSize size = ControlSize.Regular,
                           string? automationName = null)
    {
        this.selected = selected;
        var small = size == ControlSize.Small;
        var height = small ? Portal.Metrics.SegmentSmallHeight : Portal.Metrics.SegmentHeight;
        const double padding = Portal.Metrics.SegmentTrackPadding, gap = Portal.Metrics.SegmentGap;

        // The outer radius is the capsule radius plus the padding, so the track's curve is
        // concentric with the buttons. For example, a 28-high segment with padding 2 gives a
        // radius of 16.
        CornerRadius = new CornerRadius(height / 2 + padding);
        // Only left and top padding are set, because each button's right and bottom margin of gap
        // supplies the spacing at the far edges and between wrapped rows.
        Padding = new Thickness(padding, padding, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        SetResourceReference(BackgroundProperty, Portal.Key("fillTough"));

        var wrap = new WrapPanel();
        Child = wrap;

        // A group name unique to each instance stops buttons in separate tracks from unchecking
        // each other.
        var group = "segments-" + Guid.NewGuid().ToString("N");
        foreach (var segment in segments)
        {
            var button = Make(segment, group, small, height);
            button.Margin = new Thickness(0, 0, gap, gap);
            wrap.Children.Add(button);
            items.Add((segment, button));
        }
        if (automationName != null)
            AutomationProperties.SetName(this, automationName);
        // The constructor syncs the buttons without raising SelectionChanged.
        Sync();
    }

    public object? SelectedValue
    {
        get => selected;
        set
        {
            // An unchanged value returns before Sync and the event. This also ends the re-entry
            // from Checked handlers fired by Sync.
            if (Equals(selected, value)) return;
            selected = value;
            Sync();
            SelectionChanged?.Invoke(value);
        }
    }

    public IReadOnlyList<PortalRadio> Buttons => items.Select(x => x.Button).ToList();

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new NamedGroupPeer(this, AutomationControlType.Group);

    private void Sync()
    {
        foreach (var (segment, button) in items)
        {
            var isSelected = Equals(segment.Value, selected);
            button.IsChecked = isSelected;
            // Only the selected button is a tab stop, so Tab enters the track once and the arrow
            // keys move within it.
            button.IsTabStop = isSelected;
        }
    }

    private PortalRadio Make(Segment segment, string group, bool small, double height)
    {
        var card = new ShadowLayer
        {
            Token = "raisedShadow", Blur = 2, Depth = 1,
            CornerRadius = new CornerRadius(height / 2),
            BorderThickness = new Thickness(0.5)
        };
        card.SetResourceReference(BackgroundProperty, Portal.Key("card"));
        card.SetResourceReference(BorderBrushProperty, Portal.Key("line"));

        var hover = new Border { CornerRadius = new CornerRadius(height / 2), Opacity = 0,
                                 IsHitTestVisible = false };
        hover.SetResourceReference(BackgroundProperty, Portal.Key("hover"));

        var title = PortalControls.TextLabel(segment.Title, PortalControls.Style(small ? Portal.Metrics.SegmentSmallFont : Portal.Metrics.SegmentFont, FontWeights.Normal));
        TextBlock? count = null;
        if (segment.Count is { } n)
        {
            count = PortalControls.Text(n.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture),
                PortalControls.Style(Portal.Metrics.SegmentCountFont, FontWeights.Normal), "ink3");
            // Tabular numerals keep the count's width steady as its digits change.
            Typography.SetNumeralAlignment(count, FontNumeralAlignment.Tabular);
        }
        var glyph = segment.Glyph == null ? null : PortalControls.Glyph(segment.Glyph, 12, segment.GlyphToken, Portal.Metrics.SegmentIcon);
        SnapTextBoxes(title, count, glyph);
        var content = PortalControls.HStack(6, glyph, title, count);
        content.Margin = new Thickness(small ? Portal.Metrics.SegmentSmallPadding : Portal.Metrics.SegmentPadding, 0, small ? Portal.Metrics.SegmentSmallPadding : Portal.Metrics.SegmentPadding, 0);
        content.VerticalAlignment = VerticalAlignment.Center;

        var root = new Grid();
        root.Children.Add(card);
        root.Children.Add(hover);
        root.Children.Add(content);

        var button = new PortalRadio { GroupName = group, Content = root, Height = height };
        AutomationProperties.SetName(button, segment.AutomationLabel ?? segment.Title);
        // The count becomes the item status only when no custom automation label was given.
        if (segment.AutomationLabel == null && segment.Count is { } itemCount)
            AutomationProperties.SetItemStatus(button, itemCount.ToString("N0", System.Globalization.CultureInfo.CurrentUICulture));
        button.Checked += (_, _) => SelectedValue = segment.Value;
        button.KeyDown += (_, e) => Arrow(button, e);
        Chrome.Setup(button, Chrome.Capsule, state =>
        {
            var isChecked = button.IsChecked == true;
            // The card fades in with animation when checked, but when unchecked it is passed no
            // animation.
            Chrome.Fade(card, isChecked ? 1 : 0, state.Animate && isChecked, 0.2);
            // Hover shading appears only on unchecked buttons in the Active state.
            Chrome.Fade(hover, isChecked || !state.Active ? 0 : 1, state.Animate);
            root.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
                Portal.Key(isChecked || state.Hover ? "ink1" : "ink2"));
        });
        return button;
    }

    private static void SnapTextBoxes(TextBlock title, TextBlock? count, FrameworkElement? glyph)
    {
        // Rounds up to the next half unit, with 0.001 of slack so exact halves stay put. For
        // example, 12.3 gives 12.5, and 12.5 stays 12.5.
        static double CeilHalf(double value) => Math.Ceiling(value * 2 - 0.001) / 2;
        var typeface = new Typeface(title.FontFamily, title.FontStyle, title.FontWeight, title.FontStretch);
        var natural = new FormattedText(title.Text, System.Globalization.CultureInfo.CurrentUICulture,
                                        FlowDirection.LeftToRight, typeface, title.FontSize,
                                        System.Windows.Media.Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        // Trimming is turned off because the widths are fixed to the measured size and must not
        // produce an ellipsis.
        title.TextTrimming = TextTrimming.None;
        if (count != null)
            count.TextTrimming = TextTrimming.None;
        // The width is snapped once now and again on Loaded, when the element sits in a visual
        // tree whose DPI scale applies.
        title.Width = PortalSegmented.Snap(title, natural);
        title.Loaded += (_, _) => title.Width = PortalSegmented.Snap(title, natural);

        if (count != null)
        {
            count.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            count.Width = CeilHalf(count.DesiredSize.Width);
        }

        // The rest of the method places the first letter's ink 9 units after the glyph's ink,
        // whatever the side bearings are.
        if (glyph == null || title.Text.Length == 0) return;
        var glyphInkRight = GlyphInkRight(glyph);
        if (glyphInkRight == null) return;
        var capFormatted = new FormattedText(title.Text[..1], System.Globalization.CultureInfo.CurrentUICulture,
                                             FlowDirection.LeftToRight, typeface, title.FontSize,
                                             System.Windows.Media.Brushes.Black, 1);
        var capInk = capFormatted.BuildGeometry(new Point(0, 0)).Bounds;
        var capInkLeft = capInk.IsEmpty ? 0 : capInk.Left;
        // For example, a glyph whose ink ends at 12 and a letter whose ink starts at 1 give 20.
        // With a 14-wide glyph box and the 6 spacing passed to HStack, the margin is 0; the margin
        // can also go negative.
        var measureLeft = glyphInkRight.Value + 9 - capInkLeft;
        title.Margin = new Thickness(measureLeft - glyph.Width - 6, 0, 0, 0);
    }

    private static double? GlyphInkRight(FrameworkElement box)
    {
        // Returns null unless the box is a Panel whose first child is a TextBlock and both have
        // explicit widths, because the slot arithmetic needs those widths.
        if (box is not Panel { Children.Count: > 0 } holder || holder.Children[0] is not TextBlock glyph ||
            double.IsNaN(box.Width) || double.IsNaN(glyph.Width))
            return null;
        var formatted = new FormattedText(glyph.Text, System.Globalization.CultureInfo.InvariantCulture,
                                          FlowDirection.LeftToRight,
                                          new Typeface(glyph.FontFamily, glyph.FontStyle, glyph.FontWeight, glyph.FontStretch),
                                          glyph.FontSize, System.Windows.Media.Brushes.Black, 1);
        var ink = formatted.BuildGeometry(new Point(0, 0)).Bounds;
        if (ink.IsEmpty) return null;
        var slotWidth = glyph.Width + glyph.Margin.Left + glyph.Margin.Right;
        // The glyph slot is taken as centred in the box. For example, box 16 and glyph width 12
        // with no margins give slotLeft 2; centred text 10 wide adds 1; ink ending at 9 returns
        // 12.
        var slotLeft = (box.Width - slotWidth) / 2 + glyph.Margin.Left;
        var align = glyph.TextAlignment == TextAlignment.Center
            ? (glyph.Width - formatted.WidthIncludingTrailingWhitespace) / 2
            : 0;
        return slotLeft + align + ink.Right;
    }

    private void Arrow(PortalRadio button, KeyEventArgs e)
    {
        var direction = e.Key switch
        {
            Key.Left or Key.Up => -1,
            Key.Right or Key.Down => 1,
            _ => 0
        };
        if (direction == 0) return;
        var index = items.FindIndex(x => x.Button == button);
        if (index < 0) return;
        // Left and Up step back and Right and Down step forward, clamped to the ends. At an end
        // the key is still handled, so focus stays in the track. With three items, Right on the
        // last clamps to index 2 and nothing changes.
        var next = Math.Clamp(index + direction, 0, items.Count - 1);
        if (next == index) { e.Handled = true; return; }
        // Selection follows the arrow: the next segment is selected first and then focused.
        SelectedValue = items[next].Segment.Value;
        items[next].Button.Focus();
        e.Handled = true;
    }

    /// <summary>Rounds a width up to the element's device pixel grid.</summary>
    internal static double Snap(FrameworkElement element, double value)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(element).DpiScaleX;
        // Converts to device pixels, rounds up with 0.001 of slack, then converts back. At scale
        // 1.5, 40.1 becomes 60.15, which rounds to 61 and returns about 40.67.
        return Math.Ceiling(value * dpi - 0.001) / dpi;
    }
}
