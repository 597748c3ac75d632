using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValriNor.Views;

/// <summary>
/// The wizard's progress strip: one mark per step, the marks up to the current step
/// in the done brush and the rest in the rest brush. The strip is a readout, never
/// an input.
///
/// The cells and the spacings between them fill the strip's width exactly; every
/// metric is whole device pixels and every mark is drawn on those pixels, so the
/// marks separate cleanly at scaled displays instead of anti-aliasing into uneven
/// gaps and pale marks.
/// </summary>
public sealed class HubStepBar : Grid
{
    private const double Gap = 7;
    private const double Thickness = 3;

    private readonly int total;
    private int current;

    public HubStepBar(int total, int current)
    {
        // A negative total is treated as zero steps, which draws nothing.
        this.total = Math.Max(0, total);
        Height = Thickness;
        SnapsToDevicePixels = true;
        SetResourceReference(DoneBrushProperty, "AccentBrush");
        SetResourceReference(RestBrushProperty, "LineBrush");
        SetStep(current);
    }

    public void SetStep(int current)
    {
        this.current = current;
        InvalidateVisual();
    }

    // Two brush dependency properties match the two marks, so a retint repaints an
    // open strip; only marks up to `current` take the done brush.
    public static readonly DependencyProperty DoneBrushProperty =
        DependencyProperty.Register(nameof(DoneBrush), typeof(Brush), typeof(HubStepBar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RestBrushProperty =
        DependencyProperty.Register(nameof(RestBrush), typeof(Brush), typeof(HubStepBar),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush? DoneBrush
    {
        get => (Brush?)GetValue(DoneBrushProperty);
        set => SetValue(DoneBrushProperty, value);
    }

    public Brush? RestBrush
    {
        get => (Brush?)GetValue(RestBrushProperty);
        set => SetValue(RestBrushProperty, value);
    }

    // The strip's desired height is exactly the mark, so nothing below it stirs
    // when the step advances.
    protected override Size MeasureOverride(Size constraint) => new(0, Thickness);
    /// <summary>
    /// The whole arrange size is taken as is; the marks are drawn, not laid out as children.
    /// </summary>
    protected override Size ArrangeOverride(Size size) => size;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        int count = total;
        // With no steps or no width there is nothing to draw.
        if (count == 0 || ActualWidth <= 0) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double dx = dpi.DpiScaleX, dy = dpi.DpiScaleY;
        int width = (int)Math.Round(ActualWidth * dx);
        int gap = (int)Math.Round(Gap * dx);
        // At least one device pixel tall so the strip never vanishes at low scales.
        int height = Math.Max(1, (int)Math.Round(Thickness * dy));
        // The cells and spacings fill the width exactly; the cell rounds with its
        // remainder spread one pixel per leading cell so the placements are an
        // exact tessellation of the device width.
        int span = Math.Max(0, width - gap * (count - 1));
        int cell = span / count;
        // Example: 303 device pixels over 4 steps with 7-pixel gaps leaves 282, so cells are 70
        // with 2 left over, and the first two cells get 71.
        int remainder = span - cell * count;
        Rect[] slots = new Rect[count];
        List<double> edges = [];
        int left = 0;
        for (int index = 0; index < count; index++)
        {
            int advance = cell + (index < remainder ? 1 : 0);
            // Slots are built in device pixels and divided back into DIPs, so every edge lands on
            // a whole device pixel.
            slots[index] = new(left / dx, 0, advance / dx, height / dy);
            edges.Add(slots[index].Left); edges.Add(slots[index].Right);
            left += advance + gap;
        }
        // Guidelines on every mark edge keep the placements on device pixels.
        dc.PushGuidelineSet(new([.. edges], [ 0, height / dy ]));
        double radius = height / dy / 2;
        for (int index = 0; index < count; index++)
            dc.DrawRoundedRectangle(index <= current ? DoneBrush : RestBrush, null, slots[index], radius, radius);
        dc.Pop();
    }
}
