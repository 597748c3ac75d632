namespace ValriNor.Views;

using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

// Overlay scrollbars for ScrollViewers that opt in: the bars stay hidden until
// the user scrolls or points at them, and hide again after a second of
// inactivity. The content presenter spans the bars' row and column so the
// content runs underneath them; visibility is handled through opacity and hit
// testing, never by collapsing the bars.
public static class OverlayScroll
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(OverlayScroll),
            new PropertyMetadata(false, OnEnabled));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject d, bool value) =>
        d.SetValue(IsEnabledProperty, value);

    // Hide every registered viewer now.
    public static void HideAll()
    {
        foreach (var (_, state) in states)
        {
            state.Timer.Stop();
            // In High Contrast the bars stay shown; only the timer is stopped.
            if (!SystemParameters.HighContrast)
            {
                state.Shown = false;
                Set(state, 0, animate: false);
            }
        }
    }

    // Space, paging, Home/End and the arrow keys.
    private static bool IsScrollKey(Key key) => key is >= Key.Space and <= Key.Down;

    // True when the pointer is over a visible bar or within four pixels of it.
    private static bool OverBar(ScrollBar? bar, MouseEventArgs e)
    {
        if (bar is null || !bar.IsVisible || bar.ActualWidth <= 0 || bar.ActualHeight <= 0)
        {
            return false;
        }

        var hit = e.GetPosition(bar);
        var zone = new Rect(bar.RenderSize);
        // Four pixels either way give a target wider than the thin bar.
        zone.Inflate(4, 4);
        return zone.Contains(hit);
    }

    // Pads the ends of each bar so its thumb stays clear of the container's
    // rounded corner, with at least eight pixels at either end.
    private static void Inset(ScrollViewer viewer, State state)
    {
        var corner = CornerOfContainer(viewer);
        // A corner radius of 12 gives a 12 pixel pad at each end; a radius of 3 or none still
        // gives 8.
        var inset = Math.Max(8, corner);
        if (state.Vertical is not null)
        {
            state.Vertical.Padding = new Thickness(2, inset, 2, inset);
        }

        if (state.Horizontal is not null)
        {
            state.Horizontal.Padding = new Thickness(inset, 2, inset, 2);
        }
    }

    // The corner radius of the nearest ancestor Border that the viewer spans
    // corner to corner; zero when nothing rounds that end.
    private static double CornerOfContainer(ScrollViewer viewer)
    {
        var node = VisualTreeHelper.GetParent(viewer);
        // The walk stops after eight ancestors, so a rounded Border further up never affects the
        // inset.
        for (var guard = 0; node is not null && guard < 8; guard++, node = VisualTreeHelper.GetParent(node))
        {
            if (node is not Border border || border.ActualWidth <= 0)
            {
                continue;
            }

            var radius = Math.Max(border.CornerRadius.TopRight, border.CornerRadius.BottomRight);
            if (radius <= 0)
            {
                continue;
            }

            // The viewer's right edge has to meet the border's right edge.
            try
            {
                // Only the right edge is compared, with a 1.5 pixel tolerance for rounding; a
                // viewer ending short of the border's edge sits away from its corners.
                var far = viewer.TransformToAncestor(border).Transform(new Point(viewer.ActualWidth, 0));
                if (Math.Abs(far.X - border.ActualWidth) <= 1.5)
                {
                    // Capping at half the height keeps a radius larger than the border, say 40 on
                    // a 60 high border, from giving 40 pixels; it gives 30.
                    return Math.Min(radius, border.ActualHeight / 2);
                }
            }
            catch (InvalidOperationException)
            {
                // The transform throws when the viewer is not a descendant of the border in its
                // current tree; that case is treated as having no corner.
                return 0;
            }
        }

        return 0;
    }

    private static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Enabling is one-way: turning the property off, or setting it again on a registered
        // viewer, changes nothing, so each viewer gets its handlers only once.
        if (d is not ScrollViewer viewer || !(bool)e.NewValue || states.TryGetValue(viewer, out _))
        {
            return;
        }

        var state = new State();
        states.AddOrUpdate(viewer, state);
        state.Timer.Tick += delegate { Idle(state); };

        viewer.Loaded += delegate { Attach(viewer, state); };
        viewer.IsVisibleChanged += delegate
        {
            if (viewer.IsVisible)
            {
                Attach(viewer, state);
            }
        };

        // User input marks the next 600 milliseconds as user driven. Keys
        // count only when they are scroll keys.
        void User() => state.UserUntil = DateTime.UtcNow.AddMilliseconds(600);
        viewer.PreviewMouseWheel += delegate { User(); };
        viewer.PreviewKeyDown += delegate(object _, KeyEventArgs args)
        {
            if (IsScrollKey(args.Key))
            {
                User();
            }
        };
        viewer.ManipulationDelta += delegate { User(); };

        // Only a pure offset change shows the bars, and only when it follows
        // recent user input or a bar in use. Extent or viewport changes do not.
        viewer.ScrollChanged += delegate(object _, ScrollChangedEventArgs args)
        {
            var scrolled = args.VerticalChange != 0 || args.HorizontalChange != 0;
            // Content growing or the window resizing also moves offsets; treating those as
            // structural keeps the bars from flashing on layout changes.
            var structural =
                args.ExtentHeightChange != 0 || args.ExtentWidthChange != 0 ||
                args.ViewportHeightChange != 0 || args.ViewportWidthChange != 0;
            // A drag or pointer on a bar counts as user driven too, since thumb and arrow
            // scrolling raise no wheel or key event inside the 600 millisecond window.
            var fresh = DateTime.UtcNow <= state.UserUntil || Busy(state.Vertical) || Busy(state.Horizontal);
            if (scrolled && !structural && fresh)
            {
                Show(viewer, state);
            }
        };

        // Pointing at a bar shows it and keeps it shown.
        viewer.PreviewMouseMove += delegate(object _, MouseEventArgs args)
        {
            if (OverBar(state.Vertical, args) || OverBar(state.Horizontal, args))
            {
                Show(viewer, state);
            }
        };

        // A viewer that stops taking hit tests hides its bars at once.
        viewer.IsHitTestVisibleChanged += delegate
        {
            if (!viewer.IsHitTestVisible && !SystemParameters.HighContrast)
            {
                state.Timer.Stop();
                state.Shown = false;
                Set(state, 0, animate: false);
            }
        };

        if (viewer.IsLoaded)
        {
            Attach(viewer, state);
        }
    }

    private static void Attach(ScrollViewer viewer, State state)
    {
        // Make sure the template parts exist before looking them up.
        viewer.ApplyTemplate();
        state.Vertical = viewer.Template?.FindName("PART_VerticalScrollBar", viewer) as ScrollBar;
        state.Horizontal = viewer.Template?.FindName("PART_HorizontalScrollBar", viewer) as ScrollBar;
        state.Presenter = viewer.Template?.FindName("PART_ScrollContentPresenter", viewer) as FrameworkElement;

        var highContrast = SystemParameters.HighContrast;
        if (state.Presenter is not null)
        {
            // Let the content run under the bars; High Contrast keeps the
            // ordinary one-cell layout.
            Grid.SetColumnSpan(state.Presenter, highContrast ? 1 : 2);
            Grid.SetRowSpan(state.Presenter, highContrast ? 1 : 2);
        }

        Inset(viewer, state);
        // Attach runs on every Loaded and every return to visibility; the flag keeps SizeChanged
        // from gaining another handler each time.
        if (!state.SizeHooked)
        {
            state.SizeHooked = true;
            viewer.SizeChanged += delegate { Inset(viewer, state); };
        }

        // High Contrast overrides any earlier hidden state, and Show, Idle and HideAll all leave
        // it alone.
        if (highContrast)
        {
            // High Contrast keeps the bars fully visible.
            state.Timer.Stop();
            state.Shown = true;
            Set(state, 1, animate: false);
        }
        else if (!state.Shown)
        {
            // Reapplying zero after a reattach hides bars the fresh template may show at full
            // opacity.
            Set(state, 0, animate: false);
        }
    }

    private static void Show(ScrollViewer viewer, State state)
    {
        // A viewer that is hidden or taking no hit tests never shows its bars, matching the
        // immediate hide when hit testing turns off.
        if (SystemParameters.HighContrast || !viewer.IsHitTestVisible || !viewer.IsVisible)
        {
            return;
        }

        if (!state.Shown)
        {
            state.Shown = true;
            Set(state, 1, animate: !Chrome.ReduceMotion);
        }

        // Every interaction resets the second before the bars go away.
        state.Timer.Stop();
        state.Timer.Start();
    }

    private static void Idle(State state)
    {
        // Idle runs each second while shown; returning without stopping the timer lets it tick
        // again, so the bars hide a second after the pointer leaves or the drag ends.
        if (Busy(state.Vertical) || Busy(state.Horizontal) || SystemParameters.HighContrast)
        {
            return;
        }

        state.Timer.Stop();
        state.Shown = false;
        Set(state, 0, animate: !Chrome.ReduceMotion, seconds: 0.3);
    }

    // A visible bar is in use while the pointer is over it or its thumb is
    // being dragged.
    private static bool Busy(ScrollBar? bar) =>
        bar is not null && bar.IsVisible && (bar.IsMouseOver || (bar.Track?.Thumb?.IsDragging ?? false));

    private static void Set(State state, double opacity, bool animate, double seconds = 0.15)
    {
        foreach (var bar in new[] { state.Vertical, state.Horizontal })
        {
            if (bar is null)
            {
                continue;
            }

            // A hidden bar never answers hit tests, so the viewer it floats
            // over keeps its wheel, press, and keyboard.
            bar.IsHitTestVisible = opacity > 0;
            Chrome.Animate(bar, UIElement.OpacityProperty, opacity, animate, seconds);
        }
    }

    private sealed class State
    {
        public ScrollBar? Vertical;
        public ScrollBar? Horizontal;
        public FrameworkElement? Presenter;
        public readonly DispatcherTimer Timer =
            new() { Interval = TimeSpan.FromSeconds(1) };
        public bool Shown;
        public bool SizeHooked;
        public DateTime UserUntil;
    }

    /// <summary>
    /// Weak keys let a discarded viewer and its state, timer included, be collected without any
    /// unregistering; HideAll walks whatever is still alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ScrollViewer, State> states = new();
}
