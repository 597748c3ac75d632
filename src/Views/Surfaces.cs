/*
 * Custom elements that lay out and draw themselves. StrokedBorder places its child inside Padding
 * and paints a rounded fill plus an inset stroke, optionally one device pixel wide. ShadowLayer
 * builds on it, turning a theme brush into a downward DropShadowEffect that it rebuilds when the
 * brush, blur or depth changes. DotGrid paints a cached tiled dot brush clipped to rounded bounds.
 * Their brushes come through resource references, so a theme swap repaints them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ValriNor.Views;

/// Border that measures and draws itself: a rounded fill plus an inset
/// stroke, optionally one device pixel wide and snapped to the pixel grid
/// (rules/drawing-precision.mdc).
public class StrokedBorder : Border
{
    /// <summary>
    /// When true, the stroke width is one device pixel and BorderThickness.Left serves only as an
    /// on/off switch: zero still draws no stroke.
    /// </summary>
    public bool DevicePixelStroke
    {
        get => (bool)GetValue(DevicePixelStrokeProperty);
        set => SetValue(DevicePixelStrokeProperty, value);
    }

    /// <summary>
    /// The device-pixel stroke width depends on the DPI scale, so a DPI change must repaint.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        InvalidateVisual();
    }

    public static readonly DependencyProperty DevicePixelStrokeProperty =
        DependencyProperty.Register(nameof(DevicePixelStroke), typeof(bool), typeof(StrokedBorder),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Only Padding is reserved; BorderThickness takes no layout space, and the stroke is painted
    /// over the padding. With no child, the size is just the padding.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var padding = Padding;
        double horizontal = padding.Left + padding.Right;
        double vertical = padding.Top + padding.Bottom;
        if (Child is null) return new Size(horizontal, vertical);
        Child.Measure(new Size(Math.Max(0, constraint.Width - horizontal),
                               Math.Max(0, constraint.Height - vertical)));
        return new Size(Child.DesiredSize.Width + horizontal, Child.DesiredSize.Height + vertical);
    }

    /// <summary>
    /// The child gets the padded rect, clamped to zero when the padding exceeds the size.
    /// </summary>
    protected override Size ArrangeOverride(Size size)
    {
        var padding = Padding;
        Child?.Arrange(new Rect(padding.Left, padding.Top,
            Math.Max(0, size.Width - padding.Left - padding.Right),
            Math.Max(0, size.Height - padding.Top - padding.Bottom)));
        return size;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = RenderSize.Width;
        double height = RenderSize.Height;
        if (width <= 0 || height <= 0) return;
        // Only the top-left radius is used, capped at half the shorter side: 16 on a 100 × 24 box
        // gives 12.
        double radius = Math.Min(CornerRadius.TopLeft, Math.Min(width, height) / 2);
        bool device = DevicePixelStroke;
        if (device)
            dc.PushGuidelineSet(new GuidelineSet([0, width], [0, height]));
        if (Background is not null)
            dc.DrawRoundedRectangle(Background, null,
                new Rect(0, 0, width, height), radius, radius);
        // At a 1.25 scale the device stroke is 0.8 DIP, which is one physical pixel.
        double strokeWidth = device
            ? 1 / Math.Max(VisualTreeHelper.GetDpi(this).DpiScaleX, VisualTreeHelper.GetDpi(this).DpiScaleY)
            : BorderThickness.Left;
        if (BorderBrush is not null && strokeWidth > 0
            && (BorderThickness.Left > 0 || !device))
        {
            // Insetting by half the stroke keeps the pen inside the bounds, and the corner radius
            // shrinks by the same amount so the stroke stays concentric with the fill.
            double inset = strokeWidth / 2;
            double innerR = Math.Max(0, radius - inset);
            dc.DrawRoundedRectangle(null, new Pen(BorderBrush, strokeWidth),
                new Rect(inset, inset, Math.Max(0, width - strokeWidth),
                    Math.Max(0, height - strokeWidth)),
                innerR, innerR);
        }
        // Pops the guideline set pushed above, and only when one was pushed.
        if (device) dc.Pop();
    }
}

/// Drop shadow from a theme brush: the brush color and alpha become the
/// shadow's color and opacity, cast straight down. Turned off in high
/// contrast. Hit testing off so it never receives pointer events.
public sealed class ShadowLayer : StrokedBorder
{
    public ShadowLayer() => IsHitTestVisible = false;

    public Brush? ShadowBrush
    {
        get => (Brush?)GetValue(ShadowBrushProperty);
        set => SetValue(ShadowBrushProperty, value);
    }

    /// Theme token (e.g. "popShadow"); resolves per theme and repaints on
    /// swap.
    public string Token
    {
        get => (string)GetValue(TokenProperty);
        set => SetValue(TokenProperty, value);
    }

    public double Blur
    {
        get => (double)GetValue(BlurProperty);
        set => SetValue(BlurProperty, value);
    }

    public double Depth
    {
        get => (double)GetValue(DepthProperty);
        set => SetValue(DepthProperty, value);
    }

    private void Update()
    {
        // With no brush, a non-solid or fully transparent brush, or high contrast active when
        // Update runs, the effect is removed.
        if (ShadowBrush is not SolidColorBrush { Color.A: > 0 } brush || SystemParameters.HighContrast)
        {
            Effect = null;
            return;
        }
        // The brush's RGB becomes the shadow colour and its alpha the opacity; an alpha of 64
        // gives 0.25. A direction of 270 casts the shadow straight down.
        var effect = new DropShadowEffect
        {
            Color = Color.FromRgb(brush.Color.R, brush.Color.G, brush.Color.B),
            Opacity = brush.Color.A / 255.0,
            BlurRadius = Blur,
            ShadowDepth = Depth,
            Direction = 270,
            RenderingBias = RenderingBias.Quality,
        };
        effect.Freeze();
        Effect = effect;
    }

    public static readonly DependencyProperty ShadowBrushProperty =
        DependencyProperty.Register(nameof(ShadowBrush), typeof(Brush), typeof(ShadowLayer),
            new PropertyMetadata(null, (d, _) => ((ShadowLayer)d).Update()));

    /// <summary>
    /// Setting Token binds ShadowBrush to that key as a resource reference; when the brush resolves
    /// or the theme swaps it, the ShadowBrush callback rebuilds the effect.
    /// </summary>
    public static readonly DependencyProperty TokenProperty =
        DependencyProperty.Register(nameof(Token), typeof(string), typeof(ShadowLayer),
            new PropertyMetadata("", (d, e) =>
                ((ShadowLayer)d).SetResourceReference(ShadowBrushProperty, Portal.Key((string)e.NewValue))));

    /// <summary>
    /// Blur defaults to 12 and Depth to 0; either change rebuilds the effect.
    /// </summary>
    public static readonly DependencyProperty BlurProperty =
        DependencyProperty.Register(nameof(Blur), typeof(double), typeof(ShadowLayer),
            new PropertyMetadata(12.0, (d, _) => ((ShadowLayer)d).Update()));

    public static readonly DependencyProperty DepthProperty =
        DependencyProperty.Register(nameof(Depth), typeof(double), typeof(ShadowLayer),
            new PropertyMetadata(0.0, (d, _) => ((ShadowLayer)d).Update()));
}

/// Tiled dot pattern: a 2px dot centered in each 8px cell, filled with the
/// theme's dot brush and clipped to this element's rounded bounds.
public sealed class DotGrid : FrameworkElement
{
    /// <summary>
    /// Changing Fill clears the cached tile, so the next render rebuilds it with the new brush.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(DotGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((DotGrid)d).tile = null));

    public Brush? Fill
    {
        get => (Brush?)GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }

    /// <summary>
    /// A plain property: it is read at render time and changing it does not request a repaint.
    /// </summary>
    public double Radius { get; set; }

    public DotGrid()
    {
        IsHitTestVisible = false;
        // The fill follows the dot token, so the tile is rebuilt after a theme swap.
        SetResourceReference(FillProperty, Portal.Key("dot"));
    }

    private DrawingBrush? tile;

    protected override void OnRender(DrawingContext dc)
    {
        if (Fill is null) return;
        // The tile is built once per Fill and frozen. Each cell holds one ellipse at (size/2,
        // size/2), and an absolute viewport with Stretch none repeats it at a fixed spacing
        // regardless of the element's size.
        if (tile is null)
        {
            const double size = Portal.Metrics.DotGridSpacing;
            double dot = Portal.Metrics.DotGridDot;
            tile = new DrawingBrush(new GeometryDrawing(Fill, null,
                    new EllipseGeometry(new Point(size / 2, size / 2), dot / 2, dot / 2)))
                {
                    TileMode = TileMode.Tile,
                    Viewport = new Rect(0, 0, size, size),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewbox = new Rect(0, 0, size, size),
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Stretch = Stretch.None,
                };
            tile.Freeze();
        }
        // The tile brush fills a rounded rect, which clips the pattern to Radius.
        dc.DrawRoundedRectangle(tile, null, new Rect(RenderSize), Radius, Radius);
    }
}
