/*
 * Builds two text inputs that draw their own frame, placeholder and focus ring. PortalSearch rests
 * as a round magnifier button and widens into a field when opened by click, by Ctrl+F or from
 * code. It stays open while it has text or an open request, and collapses on Escape or when it
 * loses focus empty. PortalField is a fixed bordered input backed by either a TextBox or a
 * PasswordBox. In both classes every visual state comes from one Refresh method, which is re-run
 * on text, focus and hover changes.
 */
using System;
using System.Runtime.CompilerServices;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValriNor.Views;

/// <summary>
/// A search field that rests as a 32pt round magnifier button and opens into a 210pt field with
/// a clear button.
///
/// <para>
/// Opening and closing animate the control's own width, unless motion is reduced.
/// </para>
/// </summary>
public sealed class PortalSearch : Grid, IPortalRefresh
{
    /// <summary>The editable text itself, hit-test hidden until the field is open.</summary>
    public TextBox Field { get; }

    /// <summary>Fires with the new text on every keystroke.</summary>
    public event Action<string>? TextChanged;

    /// <summary>
    /// The ring sits behind the frame and is shown only while the open field has keyboard focus.
    /// </summary>
    private readonly Border frame, ring;
    private readonly TextBlock placeholder;
    private readonly PortalButton open, clear;
    private readonly Border clearPlate;
    /// <summary>
    /// Explicit open request; IsOpen also counts non-empty text, so a field with text stays open
    /// even when this is false.
    /// </summary>
    private bool expanded;
    /// <summary>
    /// Starts at the collapsed width so the constructor's first Refresh sees no change and does not
    /// animate.
    /// </summary>
    private double targetWidth = Portal.Metrics.SearchCollapsed;

    public PortalSearch(string placeholder, string clearLabel)
    {
        // Width is what Refresh later animates between the collapsed and expanded sizes.
        Height = Width = Portal.Metrics.SearchCollapsed;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        // The negative margin pulls the ring outside the control by its own thickness, and the
        // radius grows by the same amount so both curves stay concentric without changing the
        // layout box.
        ring = new Border
        {
            Margin = new Thickness(-Portal.Metrics.FocusRingWidth),
            CornerRadius = new CornerRadius(Portal.Metrics.SearchCollapsed / 2d + Portal.Metrics.FocusRingWidth),
            BorderThickness = new Thickness(Portal.Metrics.FocusRingWidth),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        ring.SetResourceReference(Border.BorderBrushProperty, Portal.Key("focusRing"));

        // ClipToBounds hides the part of the inner grid that lies beyond the current animated
        // width.
        frame = new StrokedBorder
        {
            CornerRadius = new CornerRadius(Portal.Metrics.SearchCollapsed / 2d),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };

        // The inner grid is fixed at the expanded width and left-aligned, so text does not reflow
        // while the width animates; the frame's clip reveals it instead.
        var inner = new Grid { Width = Portal.Metrics.SearchExpanded, HorizontalAlignment = HorizontalAlignment.Left };
        this.placeholder = PortalControls.Text(placeholder, PortalControls.Style(Portal.Metrics.SearchFont, FontWeights.Normal), "ink3", false);
        this.placeholder.Margin = new Thickness(Portal.Metrics.SearchLeadingInset, 0, Portal.Metrics.SearchTrailingInset, 0);
        this.placeholder.VerticalAlignment = VerticalAlignment.Center;
        this.placeholder.IsHitTestVisible = false;

        Field = PortalControls.BareTextBox();
        Field.FontFamily = Portal.TextFont;
        Field.FontSize = Portal.Metrics.SearchFont;
        Field.SetResourceReference(Control.ForegroundProperty, Portal.Key("ink1"));
        Field.Margin = new Thickness(Portal.Metrics.SearchLeadingInset, 0, Portal.Metrics.SearchTrailingInset, 0);
        Field.VerticalAlignment = VerticalAlignment.Center;
        // The placeholder text doubles as the accessible name for both the field and the magnifier
        // button.
        AutomationProperties.SetName(Field, placeholder);

        inner.Children.Add(this.placeholder);
        inner.Children.Add(Field);
        frame.Child = inner;

        var glyph = PortalControls.Glyph("magnifyingglass", 14, null, 0, 0);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var face = new Grid { Width = Portal.Metrics.SearchCollapsed, Height = Portal.Metrics.SearchCollapsed };
        face.Children.Add(glyph);
        open = new PortalButton
        {
            Content = face,
            Width = Portal.Metrics.SearchCollapsed,
            Height = Portal.Metrics.SearchCollapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = placeholder
        };
        AutomationProperties.SetName(open, placeholder);
        // The state callback ignores its argument and re-runs Refresh, which reads hover and
        // forced states itself.
        Chrome.Setup(open, Chrome.Capsule,
            state => Refresh(),
            Portal.Metrics.DisabledOpacity);
        open.Click += (_, _) => Open();

        clearPlate = new Border { Width = Portal.Metrics.SearchClear, Height = Portal.Metrics.SearchClear, CornerRadius = new CornerRadius(10) };
        var clearGlyph = PortalControls.Glyph("xmark", 9, null, 0, 0);
        clearGlyph.HorizontalAlignment = HorizontalAlignment.Center;
        clearGlyph.VerticalAlignment = VerticalAlignment.Center;
        clearPlate.Child = clearGlyph;
        clear = new PortalButton
        {
            Content = clearPlate,
            Width = Portal.Metrics.SearchClear,
            Height = Portal.Metrics.SearchClear,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, Portal.Metrics.SearchClearInset, 0),
            ToolTip = clearLabel,
            Visibility = Visibility.Hidden
        };
        AutomationProperties.SetName(clear, clearLabel);
        // Hover switches the glyph ink, and the active state fills the plate.
        Chrome.Setup(clear, Chrome.Capsule, state =>
        {
            clearPlate.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(state.Hover ? "ink1" : "ink3"));
            if (state.Active) clearPlate.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            else clearPlate.Background = Brushes.Transparent;
        }, Portal.Metrics.DisabledOpacity);
        // Clearing keeps the field open so the user can type again; focus is deferred through
        // FocusField.
        clear.Click += (_, _) =>
        {
            Field.Text = "";
            expanded = true;
            FocusField();
        };

        Children.Add(ring);
        Children.Add(frame);
        Children.Add(open);
        Children.Add(clear);

        // Refresh runs before subscribers hear the new text, so the visuals are already current
        // when they react.
        Field.TextChanged += (_, _) => { Refresh(); TextChanged?.Invoke(Field.Text); };
        Field.PreviewKeyDown += (_, e) =>
        {
            // Escape collapses this field and is marked handled, so it does not reach the
            // enclosing dialog's own Escape handling.
            if (e.Key == Key.Escape && IsOpen)
            {
                // Clearing first re-runs Refresh through TextChanged while still expanded.
                // Resetting expanded and refreshing again then collapses the field and makes the
                // open button focusable, which must happen before open.Focus() can take focus.
                Field.Text = "";
                expanded = false;
                Refresh();
                open.Focus();
                e.Handled = true;
            }
        };
        // Only an empty field collapses on focus loss; with text, IsOpen keeps it wide.
        Field.LostKeyboardFocus += (_, _) =>
        {
            if (Field.Text.Length == 0 && expanded)
            {
                expanded = false;
                Refresh();
            }
        };
        // Shows the ring and green border as soon as focus enters.
        Field.GotKeyboardFocus += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>
    /// A null assignment is stored as an empty string.
    /// </summary>
    public string Text { get => Field.Text; set => Field.Text = value ?? ""; }
    /// <summary>
    /// For example, setting Text to "abc" from code opens the field even though expanded is still
    /// false.
    /// </summary>
    public bool IsOpen => expanded || Field.Text.Length > 0;

    /// <summary>
    /// Refresh must run first because it makes the field focusable; focusing a collapsed field
    /// would fail.
    /// </summary>
    public void Open()
    {
        expanded = true;
        Refresh();
        FocusField();
    }

    /// <summary>Expand without stealing focus, for a caller that grants it itself.</summary>
    public void Expand()
    {
        expanded = true;
        Refresh();
    }

    /// <summary>
    /// The focus call is queued at Input priority, so it runs after the current event finishes and
    /// after pending higher-priority work such as layout. It sets both logical and keyboard focus.
    /// </summary>
    private void FocusField() => Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
    {
        Field.Focus();
        Keyboard.Focus(Field);
    }));

    /// <summary>Ctrl+F anywhere in <paramref name="scope"/> opens the field and gives it focus,
    /// while the field is visible.</summary>
    public void AttachShortcut(UIElement scope) => scope.PreviewKeyDown += (_, e) =>
    {
        // Modifiers must be exactly Control, so Ctrl+Shift+F is ignored, and a hidden search does
        // not react.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && IsVisible)
        {
            Open();
            e.Handled = true;
        }
    };

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Hover and focus-within both feed the colours chosen in Refresh.
        if (e.Property == IsMouseOverProperty || e.Property == IsKeyboardFocusWithinProperty) Refresh();
    }

    public void Refresh()
    {
        // Returns for calls that arrive while the constructor is still building, such as through
        // the open button's chrome callback, which is wired before clear is assigned.
        if (frame is null || clear is null || open is null) return;
        var isOpen = IsOpen;
        var focused = Field.IsKeyboardFocusWithin || Chrome.GetForceFocus(this);
        var hover = IsMouseOver || Chrome.GetForceHover(this);

        // An animation starts only when the target changes. For example, typing the first
        // character into an expanded field keeps the target at the expanded size and starts
        // nothing. Before load or under reduced motion the width is passed with animation turned
        // off.
        var width = isOpen ? Portal.Metrics.SearchExpanded : Portal.Metrics.SearchCollapsed;
        if (width != targetWidth)
        {
            targetWidth = width;
            Chrome.Animate(this, WidthProperty, width, IsLoaded && !Chrome.ReduceMotion,
                Portal.Timing.Search, Chrome.EaseInOut);
        }

        // Open uses the card fill; closed uses the selected fill on hover, otherwise the tougher
        // fill, with no stroke.
        frame.SetResourceReference(Border.BackgroundProperty, Portal.Key(isOpen ? "card" : (hover ? "selected" : "fillTough")));
        if (isOpen) frame.SetResourceReference(Border.BorderBrushProperty, Portal.Key(focused ? "greenText" : "lineStrong"));
        else frame.BorderBrush = Brushes.Transparent;
        ring.Visibility = isOpen && focused ? Visibility.Visible : Visibility.Collapsed;

        // While closed, the field is invisible and cannot be clicked or reached by Tab, so clicks
        // fall through to the open button beneath it.
        Field.Opacity = isOpen ? 1 : 0;
        Field.IsHitTestVisible = isOpen;
        Field.Focusable = isOpen;
        Field.IsTabStop = isOpen;
        placeholder.Visibility = isOpen && Field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The open button is the inverse of the field: it is usable only while closed.
        open.IsHitTestVisible = !isOpen;
        open.IsTabStop = !isOpen;
        open.Focusable = !isOpen;
        open.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(isOpen ? "ink3" : "ink2"));
        // Hidden rather than Collapsed, matching the button's initial state.
        clear.Visibility = isOpen && Field.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
    }
}

/// <summary>
/// A bordered text input with a 1pt hairline and a 3pt focus ring.
///
/// <para>
/// Focus is painted by a second border behind this one, pulled 3pt outside the field, so the
/// layout box is the same whether focus is inside or not.
/// </para>
///
/// <para>
/// <c>BareTextBox</c> strips the template so the field owns its paddings exactly. A multiline field
/// wraps and scrolls inside itself once it reaches <c>maxLines</c>.
/// </para>
/// </summary>
public sealed class PortalField : Grid, IPortalRefresh
{
    /// <summary>The underlying text input. Null when the field was built <c>password</c></summary>
    public TextBox? TextBox { get; }

    /// <summary>
    /// Frame, ring and placeholder follow the same layering as in PortalSearch.
    /// </summary>
    private readonly Border frame;
    private readonly Border ring;
    private readonly TextBlock placeholder;

    /// <summary>The underlying password input, which does not reveal what is typed. Null unless
    /// the field was built <c>password</c>.</summary>
    public PasswordBox? PasswordBox { get; }

    /// <summary>Reads either backing control, so a caller treats the field uniformly.</summary>
    public string Text
    {
        // Exactly one backing control exists, so this reads the password for a password field and
        // the text otherwise.
        get => TextBox?.Text ?? PasswordBox?.Password ?? "";
        set { if (TextBox is not null) TextBox.Text = value; else if (PasswordBox is not null) PasswordBox.Password = value; }
    }

    public PortalField(string automationName, string? placeholder = null, bool multiline = false, int maxLines = 6, bool password = false)
    {
        // The ring radius adds the ring width to the field radius so the outline stays concentric
        // with the frame.
        var radius = Portal.Radius.Field;
        ring = new Border
        {
            Margin = new Thickness(-Portal.Metrics.FocusRingWidth),
            CornerRadius = new CornerRadius(radius + Portal.Metrics.FocusRingWidth),
            BorderThickness = new Thickness(Portal.Metrics.FocusRingWidth),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        ring.SetResourceReference(Border.BorderBrushProperty, Portal.Key("focusRing"));

        // MinHeight only sets a floor, so a multiline field can grow taller as lines are added.
        frame = new StrokedBorder
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            MinHeight = Portal.Metrics.FieldHeight
        };
        frame.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));

        // The placeholder and input share one grid cell, so the placeholder lies under the first
        // line of input.
        var inner = new Grid { Margin = new Thickness(Portal.Metrics.FieldPadding, 7, Portal.Metrics.FieldPadding, 7) };
        this.placeholder = PortalControls.Text(placeholder ?? "", PortalControls.Style(Portal.Metrics.FieldFont, FontWeights.Normal), "ink3", false);
        this.placeholder.VerticalAlignment = VerticalAlignment.Center;
        this.placeholder.IsHitTestVisible = false;
        inner.Children.Add(this.placeholder);

        System.Windows.Controls.Control input;
        // Only one backing control is created, and both kinds re-run Refresh on each change so the
        // placeholder tracks emptiness.
        if (password)
        {
            PasswordBox = PortalControls.BarePasswordBox();
            PasswordBox.PasswordChanged += (_, _) => Refresh();
            input = PasswordBox;
        }
        else
        {
            TextBox = PortalControls.BareTextBox();
            TextBox.TextChanged += (_, _) => Refresh();
            // The field grows one line at a time up to maxLines (6 by default); beyond that the
            // scroll bar appears.
            if (multiline)
            {
                TextBox.AcceptsReturn = true;
                TextBox.TextWrapping = TextWrapping.Wrap;
                TextBox.MinLines = 1;
                TextBox.MaxLines = maxLines;
                TextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            input = TextBox;
        }
        // Font and ink are set through the Control base so both kinds of input look the same.
        input.FontFamily = Portal.TextFont;
        input.FontSize = Portal.Metrics.FieldFont;
        input.SetResourceReference(Control.ForegroundProperty, Portal.Key("ink1"));
        input.VerticalAlignment = VerticalAlignment.Center;

        AutomationProperties.SetName(input, automationName);
        inner.Children.Add(input);
        frame.Child = inner;

        Children.Add(ring);
        Children.Add(frame);

        // Clicking anywhere in the grid, including the padding, puts focus in the input.
        MouseLeftButtonDown += (_, _) => input.Focus();
        Refresh();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsKeyboardFocusWithinProperty) Refresh();
    }

    public void Refresh()
    {
        // Returns if called before frame is assigned.
        if (frame is null) return;
        var focused = IsKeyboardFocusWithin || Chrome.GetForceFocus(this);
        frame.SetResourceReference(Border.BorderBrushProperty, Portal.Key(focused ? "greenText" : "lineStrong"));
        ring.Visibility = focused ? Visibility.Visible : Visibility.Collapsed;
        // Text reads whichever backing control exists, so the placeholder works for passwords too.
        placeholder.Visibility = Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The field dims itself while disabled, since no chrome setup handles that here.
        Opacity = IsEnabled ? 1 : Portal.Metrics.DisabledOpacity;
    }
}
