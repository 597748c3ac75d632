using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;

namespace ValriNor.Views;

/// <summary>
/// Resolved visual state for one portal control. Hover and pressed are kept
/// separate so controls can show keyboard focus without inventing hover.
/// </summary>
public readonly record struct ChromeState(bool Hover, bool Pressed, bool Enabled, bool Focused, bool Animate)
{
    /// <summary>
    /// Active is true for a press without hover, so a captured press that has left the control
    /// still reads as active.
    /// </summary>
    public bool Active => Hover || Pressed;
}

public static class Chrome
{
    /// <summary>
    /// Floor in device-independent pixels for the hit area. A 20x14 control gets its hit surface
    /// inflated by 6 on each side horizontally and 9 vertically.
    /// </summary>
    public const double MinimumHit = 32;
    /// <summary>
    /// Sentinel radius. Any ring radius at or above this is treated as a capsule, and FitRing then
    /// derives the radius from the ring's actual height.
    /// </summary>
    public const double Capsule = 999;

    // One shared template: a focus ring that never takes input, an inflated
    // transparent hit surface, and the content.
    private static ControlTemplate? template;

    /// <summary>
    /// Each forced-state property repaints on change, so setting it alone is enough to show that
    /// state.
    /// </summary>
    public static readonly DependencyProperty ForceHoverProperty = DependencyProperty.RegisterAttached(
        "ForceHover", typeof(bool), typeof(Chrome),
        new PropertyMetadata(false, (d, _) => Refresh(d)));
    public static readonly DependencyProperty ForcePressedProperty = DependencyProperty.RegisterAttached(
        "ForcePressed", typeof(bool), typeof(Chrome),
        new PropertyMetadata(false, (d, _) => Refresh(d)));
    public static readonly DependencyProperty ForceFocusProperty = DependencyProperty.RegisterAttached(
        "ForceFocus", typeof(bool), typeof(Chrome),
        new PropertyMetadata(false, (d, _) => Refresh(d)));

    /// Sampling proofs and design-review windows force portal states without
    /// WPF's physical input stack owning focus or pressed capture.
    public static bool GetForceHover(DependencyObject d) => (bool)d.GetValue(ForceHoverProperty);
    public static void SetForceHover(DependencyObject d, bool value) => d.SetValue(ForceHoverProperty, value);
    public static bool GetForcePressed(DependencyObject d) => (bool)d.GetValue(ForcePressedProperty);
    public static void SetForcePressed(DependencyObject d, bool value) => d.SetValue(ForcePressedProperty, value);
    public static bool GetForceFocus(DependencyObject d) => (bool)d.GetValue(ForceFocusProperty);
    public static void SetForceFocus(DependencyObject d, bool value) => d.SetValue(ForceFocusProperty, value);

    /// <summary>
    /// Freezing makes the spline immutable and shareable across every animation that references it.
    /// </summary>
    private static KeySpline Frozen(KeySpline spline)
    {
        spline.Freeze();
        return spline;
    }

    // Timing curves (rules/motion.mdc); frozen once so animating never
    // allocates.
    public static readonly KeySpline EaseOut = Frozen(new KeySpline(0, 0, 0.58, 1));
    public static readonly KeySpline EaseInOut = Frozen(new KeySpline(0.42, 0, 0.58, 1));
    public static readonly KeySpline Pop = Frozen(new KeySpline(0.22, 0.61, 0.36, 1));

    // True when the system has client-area animation turned off.
    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// A single spline key frame that ends at the full duration, so the whole transition follows
    /// the spline. The result is frozen, so callers cannot change it after it is handed out.
    /// </summary>
    public static AnimationTimeline Curve(double to, double seconds, KeySpline spline)
    {
        var animation = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(seconds),
        };
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)), spline));
        animation.Freeze();
        return animation;
    }

    /// Animate, or switch instantly (and set the value) under reduced motion.
    public static void Animate(Animatable target, DependencyProperty property,
        double to, bool animate, double seconds = 0.15, KeySpline? spline = null)
    {
        // Clearing the animation first matters, because an active animation would otherwise keep
        // overriding the local value set next.
        if (!animate)
        {
            target.BeginAnimation(property, null);
            target.SetValue(property, to);
            return;
        }
        target.BeginAnimation(property, Curve(to, seconds, spline ?? EaseOut));
    }

    /// <summary>
    /// Same behaviour as the Animatable overload, for UIElement targets such as Opacity.
    /// </summary>
    public static void Animate(UIElement target, DependencyProperty property,
        double to, bool animate, double seconds = 0.15, KeySpline? spline = null)
    {
        if (!animate)
        {
            target.BeginAnimation(property, null);
            target.SetValue(property, to);
            return;
        }
        target.BeginAnimation(property, Curve(to, seconds, spline ?? EaseOut));
    }

    public static void Fade(UIElement target, double to, bool animate, double seconds = 0.15)
        => Animate(target, UIElement.OpacityProperty, to, animate, seconds);

    /// <summary>
    /// Built lazily and sealed once, then shared by every portal control. Later calls return the
    /// same instance.
    /// </summary>
    private static ControlTemplate Template()
    {
        if (template is not null) return template;

        var root = new FrameworkElementFactory(typeof(Grid));
        var ring = new FrameworkElementFactory(typeof(Border), "PART_Ring");
        // A 3px ring with a -3 margin sits entirely outside the control's bounds, so it never
        // shifts content layout.
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(3));
        ring.SetValue(Border.MarginProperty, new Thickness(-3));
        ring.SetValue(Border.VisibilityProperty, Visibility.Hidden);
        // The ring must not intercept input, or clicks just outside the control would land on it.
        ring.SetValue(Border.IsHitTestVisibleProperty, false);
        ring.SetResourceReference(Border.BorderBrushProperty, Portal.Key("focusRing"));
        var hit = new FrameworkElementFactory(typeof(Border), "PART_Hit");
        // A transparent background, not a null one, is what makes this border hit-testable.
        hit.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.AppendChild(ring);
        root.AppendChild(hit);
        // The presenter is appended last, so content draws above the ring and the hit surface.
        root.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

        template = new ControlTemplate(typeof(ContentControl)) { VisualTree = root };
        template.Seal();
        return template;
    }

    /// <summary>
    /// A weak table keeps per-control state without keeping discarded controls alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, Info> infos = new();

    /// Configure a control as a portal control: neutral template, hit
    /// inflation to the 32px floor, focus ring, and a visual-state
    /// pipeline that owns IsEnabled/IsMouseOver/IsPressed/IsKeyboardFocused.
    public static void Setup(Control control, double ringRadius, Action<ChromeState> paint,
        double disabledOpacity = Portal.Metrics.DisabledOpacity)
    {
        // Neutralize the stock template first so it adds no chrome of its
        // own (rules/ux-system.mdc rule 1). Content sits on transparency;
        // every state is painted by the callback.
        control.OverridesDefaultStyle = true;
        // The template must be set before ApplyTemplate below, or FindName finds no ring or hit
        // part.
        control.Template = Template();
        control.FocusVisualStyle = null;
        control.Padding = new Thickness(0);
        control.BorderThickness = new Thickness(0);
        control.Background = Brushes.Transparent;
        control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        control.VerticalContentAlignment = VerticalAlignment.Stretch;
        control.MinHeight = 0;
        control.MinWidth = 0;
        control.Margin = new Thickness(0);
        control.Focusable = true;
        // Return is accepted for buttons so that Enter activates them instead of moving focus.
        if (control is ButtonBase) KeyboardNavigation.SetAcceptsReturn(control, true);

        var info = new Info(paint, disabledOpacity, ringRadius);
        // AddOrUpdate lets Setup run again on the same control and replace its paint callback.
        // Handlers attached by the earlier call stay attached.
        infos.AddOrUpdate(control, info);
        // Forces the template to build now so the named parts exist before the next two lines look
        // them up.
        control.ApplyTemplate();
        info.Ring = control.Template.FindName("PART_Ring", control) as Border;
        info.Hit = control.Template.FindName("PART_Hit", control) as Border;
        // A capsule radius depends on the ring's real height, so it has to be refitted whenever
        // the ring resizes.
        if (info.Ring is not null) info.Ring.SizeChanged += (_, _) => FitRing(info);
        SetRingRadius(control, ringRadius);

        control.SizeChanged += (_, e) => FitHit(control, e.NewSize);
        // Repaints on Loaded, because IsLoaded gates animation and the first Refresh ran before
        // load.
        control.Loaded += (_, _) => Refresh(control);
        Refresh(control);
    }

    public static void SetRingRadius(Control control, double radius)
    {
        // Has no effect on a control that was never passed to Setup.
        if (!infos.TryGetValue(control, out var info)) return;
        info.RingRadius = radius;
        FitRing(info);
    }

    /// A capsule ring takes half its own height as radius; any other ring
    /// sits 3px outside the control's radius.
    private static void FitRing(Info info)
    {
        if (info.Ring is null) return;
        // For example, a capsule ring that is 40 high gets radius 20, and a control radius of 6
        // gives a ring radius of 9.
        double radius = info.RingRadius >= Capsule ? info.Ring.ActualHeight / 2 : info.RingRadius + 3;
        info.Ring.CornerRadius = new CornerRadius(Math.Max(0, radius));
    }

    /// Inflate the invisible hit surface to the 32px floor. Content stays
    /// centered and existing spacing is unchanged; the inflation extends
    /// pointer ownership into neighboring gaps (rules/ux-system.mdc).
    private static void FitHit(Control control, Size size)
    {
        if (!infos.TryGetValue(control, out var info) || info.Hit is null) return;
        // Each side grows by half the shortfall, so a 24-wide control gets 4 on each side and
        // reaches 32. Controls already 32 or larger keep a zero margin.
        double growX = Math.Max(0, (MinimumHit - size.Width) / 2);
        double growY = Math.Max(0, (MinimumHit - size.Height) / 2);
        info.Hit.Margin = new Thickness(-growX, -growY, -growX, -growY);
    }

    /// Call from a subclass OnPropertyChanged so forced and real input
    /// paints the same state.
    public static void OnProperty(Control control, DependencyPropertyChangedEventArgs e)
    {
        // Only focus that arrives while the keyboard was the last input device shows a ring. Focus
        // gained from a click leaves the flag false.
        if (e.Property == UIElement.IsKeyboardFocusedProperty && infos.TryGetValue(control, out var info))
            info.KeyboardFocusVisible = (bool)e.NewValue!
                && InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        // Only these state properties trigger a repaint. Any other property change is ignored.
        if (e.Property == UIElement.IsMouseOverProperty
            || e.Property == ButtonBase.IsPressedProperty
            || e.Property == UIElement.IsEnabledProperty
            || e.Property == UIElement.IsKeyboardFocusedProperty
            || e.Property == UIElement.IsKeyboardFocusWithinProperty
            || e.Property == ToggleButton.IsCheckedProperty
            || e.Property == Selector.IsSelectedProperty)
            Refresh(control);
    }

    /// <summary>
    /// A forced focus shows the ring even without real keyboard focus or a Setup entry.
    /// </summary>
    public static bool FocusVisible(Control control)
        => GetForceFocus(control)
           || (infos.TryGetValue(control, out var info)
               && control.IsKeyboardFocused && info.KeyboardFocusVisible);

    public static void Refresh(DependencyObject d)
    {
        // Semantic controls render their own state and focus rings; do not
        // also paint the shared frame.
        if (d is IPortalRefresh semantic)
        {
            semantic.Refresh();
            return;
        }
        // A non-Control, or a control that never went through Setup, is left untouched.
        if (d is not Control control || !infos.TryGetValue(control, out var info)) return;

        bool forcedHover = GetForceHover(control);
        // A forced pressed state is repaint-only; otherwise ButtonBase.IsPressed
        // reports a captured press.
        bool pressed = GetForcePressed(control)
            || (control is ButtonBase b && b.IsPressed);
        bool focused = FocusVisible(control);

        // The disabled look applies opacity to the whole control, including its content, not only
        // the painted chrome.
        control.Opacity = control.IsEnabled ? 1.0 : info.DisabledOpacity;
        if (info.Ring is not null)
            info.Ring.Visibility = focused ? Visibility.Visible : Visibility.Hidden;
        info.Paint(new ChromeState(
            Hover: forcedHover || control.IsMouseOver,
            Pressed: pressed,
            Enabled: control.IsEnabled,
            Focused: focused,
            Animate: control.IsLoaded && !forcedHover && !GetForcePressed(control)));
    }

    private sealed class Info(Action<ChromeState> paint, double disabledOpacity, double ringRadius)
    {
        public Action<ChromeState> Paint = paint;
        public double DisabledOpacity = disabledOpacity;
        public double RingRadius = ringRadius;
        public Border? Ring;
        public Border? Hit;
        // True only when keyboard focus arrived through keyboard input, so
        // clicks never show a ring (rules/ux-system.mdc).
        public bool KeyboardFocusVisible;
    }
}

/// StackPanel that spaces visible children without margins or
/// leading/trailing offsets.
public sealed class SpacedStackPanel : StackPanel
{
    /// <summary>
    /// A plain CLR property, so changing it does not invalidate layout by itself.
    /// </summary>
    public double Spacing { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        bool vertical = Orientation == Orientation.Vertical;
        var extent = 0.0;
        var cross = 0.0;
        int visible = 0;
        var childAvailable = vertical
            ? new Size(available.Width, double.PositiveInfinity)
            : new Size(double.PositiveInfinity, available.Height);
        foreach (UIElement child in InternalChildren)
        {
            // Every child is measured, including collapsed ones, to keep WPF's measure contract.
            // Only visible ones count toward the size.
            child.Measure(childAvailable);
            if (child.Visibility == Visibility.Collapsed)
                continue;
            // The spacing goes only between visible children. Three visible children of height 10
            // with Spacing 4 measure 38.
            if (visible++ > 0) extent += Spacing;
            var desired = child.DesiredSize;
            if (vertical) { extent += desired.Height; cross = Math.Max(cross, desired.Width); }
            else { extent += desired.Width; cross = Math.Max(cross, desired.Height); }
        }
        return vertical ? new Size(cross, extent) : new Size(extent, cross);
    }

    protected override Size ArrangeOverride(Size final)
    {
        bool vertical = Orientation == Orientation.Vertical;
        var offset = 0.0;
        int visible = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                // Collapsed children are arranged to an empty rect so they keep no stale
                // placement.
                child.Arrange(default);
                continue;
            }
            if (visible++ > 0) offset += Spacing;
            var desired = child.DesiredSize;
            // Each child stretches across the full cross axis but keeps its desired extent along
            // the stack.
            child.Arrange(vertical
                ? new Rect(0, offset, final.Width, desired.Height)
                : new Rect(offset, 0, desired.Width, final.Height));
            offset += vertical ? desired.Height : desired.Width;
        }
        return final;
    }
}

/// Portal button: WPF button whose state changes are repainted by Chrome.
public class PortalButton : Button
{
    /// Acts as a click would, for keys that stand in for the button.
    public void Direct() => OnClick();

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        Chrome.OnProperty(this, e);
    }
}

/// Two-state toggle whose state changes are repainted by Chrome.
public class PortalToggle : ToggleButton
{
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        Chrome.OnProperty(this, e);
    }
}

/// Radio option whose state changes are repainted by Chrome.
public class PortalRadio : RadioButton
{
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        Chrome.OnProperty(this, e);
    }
}

/// List item whose state changes are repainted by Chrome.
public class PortalListItem : ListBoxItem
{
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        Chrome.OnProperty(this, e);
    }
}
