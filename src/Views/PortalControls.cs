/*
 * Builds the app's WPF view pieces in code. Each public factory returns a finished element whose
 * brushes are resource references keyed by Portal.Key(token), so replacing the theme dictionary
 * repaints them without rebuilding anything. Small private helpers (TextLabel, Layer, Stroke, Ink,
 * the stacks) are composed by the larger builders. A pill, for example, is a Grid of fill, tint
 * and optional stroke layers under its content, and a Chrome.Setup callback fades those layers as
 * the button state changes. Copy beside actions goes into an AdaptiveRow, with WidestWord
 * supplying the narrowest width it may shrink to before stacking. PublishResources writes onGreen,
 * knob and several named brushes, mapping them to system colors in high contrast.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ValriNor.Core;
using Windows.UI.ViewManagement;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using FlowDirection = System.Windows.FlowDirection;
using FrameworkElement = System.Windows.FrameworkElement;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IDataObject = System.Windows.IDataObject;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using Style = System.Windows.Style;
using SystemColors = System.Windows.SystemColors;
using TextBox = System.Windows.Controls.TextBox;
using UIElement = System.Windows.UIElement;

namespace ValriNor.Views;

/// <summary>Portal design primitives: pills, links, icon circles, banners, settings rows, headers, keycaps, nav rows.</summary>
public static class PortalControls
{
    /// <summary>
    /// Wrapping and trimming are chosen together: a wrapping label never trims, while a one-line
    /// label ends in an ellipsis when it runs out of width. The style is applied after these two
    /// settings.
    /// </summary>
    public static TextBlock TextLabel(string text, Portal.TextStyle style, bool wrap = false)
    {
        var block = new TextBlock { Text = text };
        block.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        block.TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        Portal.Apply(block, style);
        return block;
    }

    /// <summary>A text label already coloured by design token.</summary>
    public static TextBlock Text(string text, Portal.TextStyle style, string token, bool wrap = true)
    {
        // A resource reference, rather than a copied brush, keeps the foreground tracking the
        // token when the theme dictionary replaces it.
        var block = TextLabel(text, style, wrap);
        block.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(token));
        return block;
    }

    /// <summary>Ad-hoc size+weight pair for a one-of-a-kind label that is not itself a Portal.TextStyle.</summary>
    public static Portal.TextStyle Style(double size, FontWeight weight) => new(size, 0, weight, 0);

    /// <summary>
    /// Normal weight. The overload above leaves the other two numeric TextStyle fields at zero.
    /// </summary>
    public static Portal.TextStyle Style(double size) => Style(size, FontWeights.Normal);

    /// <summary>A named glyph at its design size; a missing glyph shows as an outlined placeholder.</summary>
    /// <remarks>
    /// boxWidth wraps the glyph centered in a Grid of that width and height (boxHeight, else the same).
    /// </remarks>
    public static FrameworkElement Glyph(string name, double size, string? token = null, double boxWidth = 0, double boxHeight = 0)
    {
        // An unknown name yields an empty bordered square of the requested size, outlined with the
        // flag token and carrying a tooltip, so a bad name shows up in the layout instead of
        // vanishing.
        FrameworkElement element;
        if (Glyphs.Has(name))
            element = Glyphs.Make(name, size, token);
        else
        {
            var placeholder = new Border { Width = size, Height = size, BorderThickness = new Thickness(1), IsHitTestVisible = false, ToolTip = $"Missing glyph: {name}" };
            placeholder.SetResourceReference(Border.BorderBrushProperty, Portal.Key("flag"));
            element = placeholder;
        }

        // With no box, the glyph or placeholder is returned as is. Otherwise it is centred in a
        // fixed, non-hit-testable Grid; size 13 in boxWidth 16 leaves 1.5 on each side, and a
        // boxHeight of 0 makes the box square.
        if (boxWidth <= 0) return element;
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return new Grid { Width = boxWidth, Height = boxHeight > 0 ? boxHeight : boxWidth, IsHitTestVisible = false, Children = { element } };
    }


    /// <summary>Narrowest column a wrapping label may take before its longest unbreakable word overflows.</summary>
    public static double WidestWord(string? text, double size, FontWeight weight)
    {
        // Null, empty or all-whitespace text needs no width. Splitting with a null separator array
        // breaks on any whitespace. Each word is measured in Portal.TextFont at one pixel per DIP
        // and rounded up, and the widest wins: words of 31.2 and 58.4 give 59.
        if (string.IsNullOrWhiteSpace(text)) return 0;
        var typeface = new Typeface(Portal.TextFont, FontStyles.Normal, weight, FontStretches.Normal);
        double width = 0;
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            width = Math.Max(width, Math.Ceiling(new FormattedText(word, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, Brushes.Black, 1).WidthIncludingTrailingWhitespace));
        return width;
    }

    // ---- layout stacks with design spacing baked in ----
    public static StackPanel VStack(double spacing, params UIElement?[] children) => Stack(Orientation.Vertical, spacing, children);

    public static StackPanel HStack(double spacing, params UIElement?[] children) => Stack(Orientation.Horizontal, spacing, children);

    private static StackPanel Stack(Orientation orientation, double spacing, UIElement?[] children)
    {
        // Null children are skipped, so callers can pass optional parts inline, such as VStack(2,
        // label, helper) with helper null. Only horizontal rows centre their children, and only
        // children whose VerticalAlignment the caller has not set locally.
        var panel = new SpacedStackPanel { Orientation = orientation, Spacing = spacing };
        // A row's elements each keep their own natural height, so without VerticalAlignment=Center a shorter one would sit at the top of the row rather than reading as part of it.
        foreach (var child in children) { if (child == null) continue; if (orientation == Orientation.Horizontal && child is FrameworkElement row && row.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue) row.VerticalAlignment = VerticalAlignment.Center; panel.Children.Add(child); }
        return panel;
    }

    // ---- layers: each pill background is stacked layers (fill, tint, stroke) ----
    /// <summary>A solid radius-R layer — bottom layer of a .pill.</summary>
    private static Border Layer(string? token, double radius, double opacity = 1)
    {
        // Hit testing is off so the layer never takes pointer input meant for the button. A null
        // token leaves the background unset. Pill passes opacity 0 for the tint layer that its
        // Chrome callback later fades in.
        var layer = new Border { CornerRadius = new CornerRadius(radius), Opacity = opacity, IsHitTestVisible = false };
        if (token != null) layer.SetResourceReference(Border.BackgroundProperty, Portal.Key(token));
        return layer;
    }

    private static Border Stroke(string token, double radius, double width = 1)
    {
        // Border draws its stroke inside its own bounds, so this outlines the same rounded shape
        // as a Layer with the same radius in the same Grid cell.
        var stroke = new Border { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(width), IsHitTestVisible = false };
        stroke.SetResourceReference(Border.BorderBrushProperty, Portal.Key(token));
        return stroke;
    }

    /// <summary>Sets the inherited text foreground of element to the token's brush.</summary>
    private static void Ink(FrameworkElement element, string token) => element.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(token));

    /// <summary>Clips element to a rounded rectangle of its current size.</summary>
    public static void ClipRounded(FrameworkElement element, double radius) => element.SizeChanged += (_, _) => element.Clip = new System.Windows.Media.RectangleGeometry(new Rect(element.RenderSize), radius, radius);

    // ---- pill buttons and links ----
    public static PortalButton Pill(string title, PillKind kind = PillKind.Soft, ControlSize size = ControlSize.Regular, string? glyph = null, bool fullWidth = false, Action? click = null)
    {
        // Size sets height and horizontal padding together. The corner radius is half the height,
        // so both ends are fully round; a height of h gives corner h/2.
        bool small = size == ControlSize.Small;
        double height = small ? Portal.Metrics.PillSmallHeight : Portal.Metrics.PillHeight, pad = small ? Portal.Metrics.PillSmallPadding : Portal.Metrics.PillPadding, corner = height / 2;
        // .pill .title or .pill.sm .title, per size.
        var titleStyle = small ? Portal.PillSmall : Portal.Pill;
        // Full-width pills stretch across their container; the rest hug their content at the left.
        var button = new PortalButton { HorizontalAlignment = fullWidth ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

        // Green pills use green and greenHover, Ghost uses fillTough and selected, and every other
        // kind, Soft and Danger included, uses card and hover. The tint starts fully transparent.
        var fill = Layer(kind switch { PillKind.Green => "green", PillKind.Ghost => "fillTough", _ => "card" }, corner);
        var tint = Layer(kind switch { PillKind.Green => "greenHover", PillKind.Ghost => "selected", _ => "hover" }, corner, 0);

        // Only full-width titles wrap. A regular pill keeps one line, and TextLabel's ellipsis
        // cuts it short.
        var titleBlock = TextLabel(title, titleStyle, wrap: fullWidth);
        if (fullWidth)
        {
            titleBlock.TextAlignment = TextAlignment.Center;

            // Wraps to at most three lines, then trims.
            titleBlock.MaxHeight = 3 * Math.Max(titleStyle.LineHeight, Portal.NaturalLineHeight(titleStyle));
            titleBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        }

        FrameworkElement content;
        if (fullWidth)
        {
            // Docking the icon left while the title fills the rest lets a long title wrap beside
            // the icon instead of pushing it aside. A regular pill just lays icon and title out as
            // a horizontal stack.
            var dock = new DockPanel { LastChildFill = true };
            if (glyph != null)
            {
                var icon = Glyph(glyph, 13, boxWidth: Portal.Metrics.PillIcon);
                icon.Margin = new Thickness(0, 0, Portal.Metrics.PillGap, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(icon, Dock.Left);
                dock.Children.Add(icon);
            }
            titleBlock.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(titleBlock);
            content = dock;
        }
        else content = HStack(Portal.Metrics.PillGap, glyph == null ? null : Glyph(glyph, 13, boxWidth: Portal.Metrics.PillIcon), titleBlock);

        content.HorizontalAlignment = HorizontalAlignment.Center;
        content.VerticalAlignment = VerticalAlignment.Center;
        // Only full-width pills get 5 above and below, because their height grows with wrapped
        // lines and the text must not touch the edges.
        content.Margin = new Thickness(pad, fullWidth ? 5 : 0, pad, fullWidth ? 5 : 0);

        // Children paint in the order they are added: fill, tint, an optional stroke, then content
        // on top. Only Soft (lineStrong) and Danger (flagLine) get a stroke.
        var grid = new Grid();
        grid.Children.Add(fill);
        grid.Children.Add(tint);
        if (kind is PillKind.Soft or PillKind.Danger)
            grid.Children.Add(Stroke(kind == PillKind.Soft ? "lineStrong" : "flagLine", corner));
        grid.Children.Add(content);
        // Setting the inherited text foreground on the grid gives the title, and any other text
        // inheriting it, the kind's colour: onGreen, flag, or ink1 otherwise.
        Ink(grid, kind switch { PillKind.Green => "onGreen", PillKind.Danger => "flag", _ => "ink1" });

        // A full-width pill gets only a minimum height, so wrapped titles can make it taller. A
        // regular pill is fixed at the design height.
        if (fullWidth) button.MinHeight = height; else button.Height = height;
        button.Content = grid;
        // Screen readers get the title as the button's name, whatever glyph sits beside it.
        AutomationProperties.SetName(button, title);

        // The callback gets the button state. The tint fades to 1 while s.Active and back to 0
        // otherwise, and a Ghost pill's fill fades the other way at the same moment, so its
        // selected tint takes the fill's place rather than layering over it. s.Animate decides
        // whether the change is animated.
        Chrome.Setup(button, Chrome.Capsule,
            s =>
            {
                // Re-applied on every state change.
                if (fullWidth) button.MinHeight = height;
                Chrome.Fade(tint, s.Active ? 1 : 0, s.Animate);
                if (kind == PillKind.Ghost) Chrome.Fade(fill, s.Active ? 0 : 1, s.Animate);
            });
        // Click is optional; callers can also attach handlers to the returned button themselves.
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    public static PortalButton Link(string title, Action? click = null, bool quiet = false)
    {
        // Quiet links start in the QuietLink style and regular ones in Link; the state callback
        // then sets their colour.
        var label = TextLabel(title, quiet ? Portal.QuietLink : Portal.Link);
        var button = new PortalButton { Content = label, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, title);
        // Quiet links move from ink3 to ink1 on hover, while regular links stay greenText. Both
        // underline on hover and dim to 0.8 opacity while pressed. Each state sets every value
        // afresh, so nothing carries over from the previous state.
        Chrome.Setup(button, 4, s =>
        {
            Ink(label, quiet ? (s.Hover ? "ink1" : "ink3") : "greenText");
            label.TextDecorations = s.Hover ? TextDecorations.Underline : null;
            label.Opacity = s.Pressed ? 0.8 : 1;
        });
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Borderless icon-only circle (.icon-btn) — the quiet companions of pill buttons.</summary>
    public static PortalIconButton IconButton(string glyph, string label, Action? click = null, ControlSize size = ControlSize.Regular, string? tooltip = null, bool isOn = false, bool badge = false)
    {
        // The state flags are set by the initializer after the constructor has built the button.
        var button = new PortalIconButton(glyph, label, size, tooltip) { IsOn = isOn, Badge = badge };
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A card surface (card background + 1px cardEdge/line border).</summary>
    public static Border Card(UIElement content, Thickness? padding = null, double radius = Portal.Radius.Card, bool bordered = false)
    {
        // The default padding is 16 on three sides and 14 at the bottom. Bordered cards take their
        // 1px edge from line, the rest from cardEdge. StrokedBorder reserves layout space for
        // Padding only, so the stroke is drawn over the padding area.
        var card = new StrokedBorder
        {
            Child = content, Padding = padding ?? new Thickness(16, 16, 16, 14), CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        card.SetResourceReference(Border.BorderBrushProperty, Portal.Key(bordered ? "line" : "cardEdge"));
        return card;
    }

    /// <summary>Panel on a fillThin layer, with an optional dot grid beneath the content.</summary>
    public static FrameworkElement PortalPanel(UIElement content, Thickness? padding = null, double radius = Portal.Radius.Panel, bool dotGrid = false)
    {
        // Layers from the bottom up: the fillThin background, an optional DotGrid with the same
        // radius so the dots stop at the rounded corners, then the content padded 8 by default.
        var fill = Layer("fillThin", radius);
        var containing = new Border { Child = content, Padding = padding ?? new Thickness(8) };
        var grid = new Grid();
        grid.Children.Add(fill);
        if (dotGrid) grid.Children.Add(new DotGrid { Radius = radius });
        grid.Children.Add(containing);
        return grid;
    }

    /// <summary>Radius-matched shadow layers beneath a clipped body and a thin ring. Default card background suits a floating sheet; opaque-interior UI passes its own.</summary>
    public static Grid PopSurface(UIElement content, double radius, string fillToken = "card")
    {
        // Two ShadowLayers stack a wide, soft, deep shadow under a tight near one. Both carry the
        // fill as their background because a DropShadowEffect is cast from the element's rendered
        // pixels, and a transparent layer would cast nothing.
        var far = new ShadowLayer { Token = "popShadow", Blur = 24, Depth = 16, CornerRadius = new CornerRadius(radius) };
        far.SetResourceReference(Border.BackgroundProperty, Portal.Key(fillToken));
        var near = new ShadowLayer { Token = "popShadowNear", Blur = 8, Depth = 3, CornerRadius = new CornerRadius(radius) };
        near.SetResourceReference(Border.BackgroundProperty, Portal.Key(fillToken));
        var body = new Border { Child = content, CornerRadius = new CornerRadius(radius) };
        body.SetResourceReference(Border.BackgroundProperty, Portal.Key(fillToken));
        // Clipping keeps content from squaring off the body's rounded corners. The shadow layers
        // are not clipped, so their blur spreads past the bounds.
        ClipRounded(body, radius);
        // A 0.5 stroke with a margin of -0.5 occupies exactly the half unit just outside the body
        // edge. The radius grows by the same 0.5 so the ring follows the body's curve.
        var stroke = Stroke("popRing", radius + 0.5, 0.5);
        stroke.Margin = new Thickness(-0.5);
        var grid = new Grid();
        grid.Children.Add(far);
        grid.Children.Add(near);
        grid.Children.Add(body);
        grid.Children.Add(stroke);
        return grid;
    }

    /// <summary>A keyboard key (.kbd).</summary>
    public static FrameworkElement KeyCap(string key)
    {
        const double corner = Portal.Radius.KeyCap;

        // Offset copy of the key shape drawn beneath the face.
        var shadow = Layer("lineStrong", corner);
        // Moving the shadow down by 1 at both edges keeps its height equal to the face's. It shows
        // only as a 1px lip below the face.
        shadow.Margin = new Thickness(0, 1, 0, -1);
        // The height is fixed and the width has a minimum, so a single character still reads as a
        // key; longer labels widen the cap by their width plus padding.
        var face = new StrokedBorder { Height = Portal.Metrics.KeyCapHeight, MinWidth = Portal.Metrics.KeyCapMinWidth, Padding = new Thickness(Portal.Metrics.KeyCapPadding, 0, Portal.Metrics.KeyCapPadding, 0), CornerRadius = new CornerRadius(corner), BorderThickness = new Thickness(1) };
        face.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        face.SetResourceReference(Border.BorderBrushProperty, Portal.Key("lineStrong"));
        var caption = Text(key, Style(Portal.Metrics.KeyCapFont, FontWeights.SemiBold), "ink1", wrap: false);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.VerticalAlignment = VerticalAlignment.Center;
        face.Child = caption;

        // Grid.Children draws in declaration order: shadow first, face on top.
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center, UseLayoutRounding = true, SnapsToDevicePixels = true };
        grid.Children.Add(shadow);
        grid.Children.Add(face);
        AutomationProperties.SetName(grid, key);
        return grid;
    }

    /// <summary>Any element as a button face: the face dims a little while pressed.</summary>
    public static PortalButton Clickable(FrameworkElement content, Action click)
    {
        // Only a TextBlock face names the button for automation automatically; for any other
        // content the caller must set the name.
        var button = new PortalButton { Content = content, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        if (content is TextBlock text) AutomationProperties.SetName(button, text.Text);
        Chrome.Setup(button, 4, s => content.Opacity = s.Pressed ? 0.8 : 1);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>One shortcut: the label at the start, the keys at the end, then an optional caption.</summary>
    public static Grid OneKeyRow(UIElement label, UIElement keys, string? caption)
    {
        // The star column gives the label all the width the keys leave over, and the Auto column
        // sizes to the keys. With a caption, keys and caption share a stack spaced 6 apart.
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var value = caption == null ? keys : HStack(6, keys, Text(caption, Style(Portal.Metrics.KeyCapCaptionFont, FontWeights.Normal), "ink4", wrap: false));
        Grid.SetColumn(value, 1);
        if (label is FrameworkElement leading) leading.VerticalAlignment = VerticalAlignment.Center;
        if (value is FrameworkElement trailing) trailing.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        row.Children.Add(value);
        return row;
    }

    /// <summary>Keycaps in a row, with joiner text between keys and an optional trailing caption.</summary>
    public static StackPanel KeyCaps(IEnumerable<string> keys, string? joiner = null, string? caption = null)
    {
        // count++ > 0 puts a joiner only between keys: keys Ctrl, Shift, P with joiner "+" give
        // Ctrl + Shift + P, with none at either end. With no keys, only the caption, if any, is
        // added.
        var children = new List<UIElement>();
        int count = 0;
        foreach (var key in keys)
        {
            if (count++ > 0 && joiner != null) children.Add(Text(joiner, Style(11, FontWeights.Normal), "ink4", wrap: false));
            children.Add(KeyCap(key));
        }
        if (caption != null) children.Add(Text(caption, Style(Portal.Metrics.KeyCapCaptionFont, FontWeights.Normal), "ink4", wrap: false));
        return HStack(Portal.Metrics.KeyCapGap, children.ToArray());
    }

    /// <summary>A large keycap for a modifier hint beside larger text, where the 24px KeyCap would be too small.</summary>
    public static FrameworkElement BigKeyCap(string key)
    {
        const double corner = Portal.Radius.BigKeyCap;

        var shadow = Layer("lineStrong", corner);
        // Same layering as KeyCap, but the lip is BigKeyCapEdge deep instead of 1.
        shadow.Margin = new Thickness(0, Portal.Metrics.BigKeyCapEdge, 0, -Portal.Metrics.BigKeyCapEdge);
        var face = new StrokedBorder { Height = Portal.Metrics.BigKeyCapHeight, MinWidth = Portal.Metrics.BigKeyCapMinWidth, Padding = new Thickness(Portal.Metrics.BigKeyCapPadding, 0, Portal.Metrics.BigKeyCapPadding, 0), CornerRadius = new CornerRadius(corner), BorderThickness = new Thickness(1) };
        face.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        face.SetResourceReference(Border.BorderBrushProperty, Portal.Key("lineStrong"));
        var caption = Portal.Text(key, Portal.BigKeyCap, "ink1", false);
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.VerticalAlignment = VerticalAlignment.Center;
        face.Child = caption;

        // The top margin of -1 and bottom margin of +1 raise the cap by 1 without changing the
        // room it takes in layout. Its automation name adds " key" to the label.
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 1), UseLayoutRounding = true, SnapsToDevicePixels = true };
        grid.Children.Add(shadow);
        grid.Children.Add(face);
        AutomationProperties.SetName(grid, key + " key");
        return grid;
    }

    /// <summary>Amber attention banner: an icon slot beside title, lines and optional actions, on an amberSoft fill.</summary>
    public static Border AttentionBanner(string glyph, string title, IEnumerable<string>? lines = null, bool selectable = false, params UIElement[] actions)
    {
        // The icon sits on a card-coloured tile, so it stands out against the amberSoft banner
        // fill.
        var iconSlot = new Border { Width = Portal.Metrics.BannerIconTile, Height = Portal.Metrics.BannerIconTile, CornerRadius = new CornerRadius(Portal.Radius.BannerIconTile), Child = Glyph(glyph, 14, "amber") };
        iconSlot.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        iconSlot.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Null lines become an empty list, so a banner may carry only a title.
        var copy = TextAndActions(title, Portal.BannerTitle, lines?.ToList() ?? new List<string>(), selectable, actions);
        copy.Margin = new Thickness(12, 0, 0, 0);
        copy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(copy, 1);

        grid.Children.Add(iconSlot);
        grid.Children.Add(copy);

        var banner = new Border { Child = grid, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(Portal.Radius.Banner) };
        banner.SetResourceReference(Border.BackgroundProperty, Portal.Key("amberSoft"));
        return banner;
    }

    /// <summary>Quiet notice bar: an info or warning glyph beside optional title, lines and actions, on a fillThin fill.</summary>
    public static Border Notice(IEnumerable<string> lines, bool warning = false, string? glyph = null, string? title = null, bool selectable = false, params UIElement[] actions)
    {
        // The glyph defaults to a triangle for warnings and an info circle otherwise. Aligning it
        // to the top with a 2 offset keeps it beside the first line when the copy wraps onto
        // several lines, rather than centring it against the whole block.
        var icon = Glyph(glyph ?? (warning ? "exclamationmark.triangle" : "info.circle"), 14, warning ? "amber" : "ink3", boxWidth: 16);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var copy = TextAndActions(title, Portal.Banner, lines.ToList(), selectable, actions);
        copy.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(copy, 1);
        grid.Children.Add(icon);
        grid.Children.Add(copy);

        var notice = new Border { Child = grid, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(Portal.Radius.Notice) };
        notice.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin"));
        return notice;
    }

    // ---- error/missing notices with recovery buttons (status.css .notice/.status) ----
    private static FrameworkElement TextAndActions(string? title, Portal.TextStyle titleStyle, List<string> lines, bool selectable, UIElement[] actions)
    {
        // The title, when present, comes first in the title style and ink1; each line follows in
        // the Banner style and ink2, either selectable or as plain text.
        var inner = new List<UIElement>();
        if (title != null) inner.Add(Text(title, titleStyle, "ink1"));
        foreach (var line in lines) inner.Add(selectable ? (UIElement)SelectableText(line, Portal.Banner, "ink2") : Text(line, Portal.Banner, "ink2"));
        var copy = VStack(2, inner.ToArray());

        // With no actions there is nothing to share the row, so the copy stack is returned without
        // an AdaptiveRow.
        if (actions.Length == 0) return copy;

        // The copy keeps at least its widest word (and never less than 240) before the actions stack below it.
        double minimumLeading = Math.Max(240, Math.Max(WidestWord(title, titleStyle.Size, FontWeights.SemiBold), lines.Select(line => WidestWord(line, Portal.Banner.Size, FontWeights.Normal)).DefaultIfEmpty(0).Max()));

        // Worked example: a widest title word of 90 and a widest line word of 130 still give 240,
        // while a single 260 word gives 260. DefaultIfEmpty keeps Max from throwing when there are
        // no lines. The row gap is 12 side by side and 10 when stacked.
        return new AdaptiveRow { Gap = 12, StackedGap = 10, MinimumLeadingWidth = minimumLeading, Children = { copy, HStack(8, actions) } };
    }

    /// <summary>Read-only but selectable, for error details users may need to copy — WPF TextBlocks aren't selectable.</summary>
    public static TextBox SelectableText(string text, Portal.TextStyle style, string token)
    {
        // The box is read-only and out of the tab order, so it can be selected with the pointer
        // but keyboard focus passes over it. Only the style's size and weight are copied onto it.
        var box = BareTextBox();
        box.Text = text;
        box.IsReadOnly = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.IsTabStop = false;
        box.FontFamily = Portal.TextFont;
        box.FontSize = style.Size;
        box.FontWeight = style.Weight;
        box.SetResourceReference(Control.ForegroundProperty, Portal.Key(token));
        return box;
    }

    public static FrameworkElement EmptyState(string title, string? message = null)
    {
        var t = Text(title, Portal.EmptyTitle, "ink1");
        t.TextAlignment = TextAlignment.Center;
        TextBlock? m = null;
        // VStack drops m when there is no message, so a title-only empty state has no gap below
        // it.
        if (message != null) { m = Text(message, Style(13.5, FontWeights.Normal), "ink3"); m.TextAlignment = TextAlignment.Center; }
        var panel = VStack(6, t, m);
        panel.Margin = new Thickness(Portal.Metrics.EmptyHorizontalPadding, Portal.Metrics.EmptyVerticalPadding, Portal.Metrics.EmptyHorizontalPadding, Portal.Metrics.EmptyVerticalPadding);
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        return panel;
    }

    // ---- settings rows (settings.css .setting) ----
    public static Border SettingRow(string title, string? help, FrameworkElement? control, bool stacked = false, bool labelsControl = true)
    {
        var label = Text(title, Portal.SettingTitle, "ink1");
        TextBlock? helper = null;
        // The help text is capped at RowHelpMaxWidth and left-aligned, so a wide row doesn't
        // stretch it into a long single line.
        if (help != null) { helper = Text(help, Portal.Secondary, "ink3"); helper.MaxWidth = Portal.Metrics.RowHelpMaxWidth; helper.HorizontalAlignment = HorizontalAlignment.Left; }

        var textPanel = VStack(2, label, helper);

        // A control without a name of its own is named by the row it controls; callers that already labeled the control pass labelsControl: false. Set before the control moves into a panel.
        if (control != null && labelsControl && string.IsNullOrEmpty(AutomationProperties.GetName(control)))
            AutomationProperties.SetName(control, title);

        UIElement content;
        // No control means text only. Stacked places the control left-aligned under the text.
        // Otherwise an AdaptiveRow keeps them side by side until the text would fall below its
        // minimum width.
        if (control == null) content = textPanel;
        else if (stacked) { control.HorizontalAlignment = HorizontalAlignment.Left; content = VStack(Portal.Metrics.RowStackedGap, textPanel, control); }
        else
        {
            // Example: a title whose widest word measures 84 at 14 Medium and help whose widest is
            // 101 at 13 Normal give 120, the floor. A null help measures 0.
            double minimumLeading = Math.Max(120, Math.Max(WidestWord(title, 14, FontWeights.Medium), WidestWord(help, 13, FontWeights.Normal)));
            content = new AdaptiveRow { Gap = Portal.Metrics.RowControlGap, StackedGap = Portal.Metrics.RowStackedGap, MinimumLeadingWidth = minimumLeading, Children = { textPanel, control } };
        }

        // Only vertical padding is set; horizontal insets come from the container.
        return new Border { Child = content, Padding = new Thickness(0, Portal.Metrics.RowVerticalPadding, 0, Portal.Metrics.RowVerticalPadding) };
    }

    public static FrameworkElement GroupHeader(string title, string glyph, double topSpacing = Portal.Metrics.GroupTopSpacing)
    {
        // Announced as a heading to assistive technology.
        var label = TextLabel(title, Style(14, FontWeights.SemiBold));
        // Heading level 3 sits under the level 2 used by SectionHeader.
        AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level3);
        var row = HStack(8, Glyph(glyph, 14, boxWidth: Portal.Metrics.GroupHeaderGlyph), label);
        row.Margin = new Thickness(0, 0, 0, Portal.Metrics.GroupHeaderBottom);
        var rule = new System.Windows.Shapes.Rectangle { Height = 1 };
        rule.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, Portal.Key("line"));
        // The 1px rule sits under the icon and title row. Inking the panel ink3 gives the label,
        // and anything else that inherits text colour, the muted tone.
        var panel = new StackPanel { Margin = new Thickness(0, topSpacing, 0, 4), Children = { row, rule } };
        Ink(panel, "ink3");
        return panel;
    }

    /// <summary>Page section heading with an optional lead paragraph beneath it.</summary>
    public static FrameworkElement SectionHeader(string title, string? lead = null)
    {
        var heading = Portal.Text(title, Portal.SectionTitle, "ink1", false);
        // Heading level 2 puts section titles above the level 3 group headers.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);

        TextBlock? subtitle = null;
        // The lead is capped at 560 wide; the panel also keeps 36 clear on its right.
        if (lead != null) { subtitle = Text(lead, Portal.Secondary, "ink3"); subtitle.MaxWidth = 560; subtitle.HorizontalAlignment = HorizontalAlignment.Left; }
        var panel = VStack(4, heading, subtitle);
        panel.Margin = new Thickness(0, 0, 36, 0);
        return panel;
    }

    /// <summary>Settings tab page → ListBox with NavRow items; arrow-key navigation is contained within the list.</summary>
    public static ListBox NavList(IEnumerable<PortalNavItem> items, int selectedIndex, string automationName)
    {
        // Overriding the default style and using a template with only an ItemsPresenter strips the
        // ListBox chrome, its ScrollViewer included, so the list grows to fit its items.
        var list = new ListBox { OverridesDefaultStyle = true, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), FocusVisualStyle = null! };
        var itemsPanel = new FrameworkElementFactory(typeof(StackPanel));
        list.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
        list.Template = new ControlTemplate(typeof(ListBox)) { VisualTree = new FrameworkElementFactory(typeof(ItemsPresenter)) };
        // Contained navigation stops the arrow keys at the first and last items instead of moving
        // focus out of the list.
        KeyboardNavigation.SetDirectionalNavigation(list, KeyboardNavigationMode.Contained);
        int itemIndex = 0;
        foreach (var item in items)
        {
            // Every item except the first gets a 2 top margin.
            if (itemIndex++ > 0) item.Margin = new Thickness(0, 2, 0, 0);   // 2px between consecutive items
            list.Items.Add(item);
        }
        // Selection is set after the items are added so the index refers to an existing item.
        list.SelectedIndex = selectedIndex;
        AutomationProperties.SetName(list, automationName);
        return list;
    }

    /// <summary>TextBox stripped to the text itself — no fill/border/caret box of its own.</summary>
    public static TextBox BareTextBox()
    {
        var box = new TextBox
        {
            OverridesDefaultStyle = true, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), Margin = new Thickness(0), MinHeight = 0, FocusVisualStyle = null!
        };
        // Content host with hidden scroll bars and a small negative side inset.
        var contentHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        // The host must be named PART_ContentHost for TextBox to put its text in it. Its scroll
        // bars stay hidden, it takes no focus of its own (focus stays on the TextBox), and its
        // horizontal margin is -2 on each side.
        contentHost.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentHost.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentHost.SetValue(FrameworkElement.FocusVisualStyleProperty, null);
        contentHost.SetValue(UIElement.FocusableProperty, false);
        contentHost.SetValue(FrameworkElement.MarginProperty, new Thickness(-2, 0, -2, 0));
        box.Template = new ControlTemplate(typeof(TextBox)) { VisualTree = contentHost };
        // The caret and selection colours follow the ink1 and greenText tokens, since the stripped
        // template supplies none.
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, Portal.Key("ink1"));
        box.SetResourceReference(TextBoxBase.SelectionBrushProperty, Portal.Key("greenText"));
        return box;
    }

    /// <summary>PasswordBox with the default WPF chrome stripped (same reason as BareTextBox).</summary>
    public static PasswordBox BarePasswordBox()
    {
        var box = new PasswordBox
        {
            OverridesDefaultStyle = true, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), Margin = new Thickness(0), MinHeight = 0, FocusVisualStyle = null!
        };
        var contentHost = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        contentHost.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentHost.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        contentHost.SetValue(UIElement.FocusableProperty, false);
        // Same host as BareTextBox but with no negative side margin and no focus-visual override
        // on the host.
        box.Template = new ControlTemplate(typeof(PasswordBox)) { VisualTree = contentHost };
        box.SetResourceReference(PasswordBox.CaretBrushProperty, Portal.Key("ink1"));
        box.SetResourceReference(PasswordBox.SelectionBrushProperty, Portal.Key("greenText"));
        return box;
    }

    /// <summary>Page-in: opacity 0→1 + 4px rise over 0.2s; reduced motion = plain 0.15s opacity fade.</summary>
    public static void PageIn(FrameworkElement page)
    {
        // Opacity is zeroed before either animation starts, so the page never flashes at full
        // opacity for a frame.
        page.Opacity = 0;
        if (Chrome.ReduceMotion)
        {
            // Under reduced motion only opacity animates and no transform is added.
            page.BeginAnimation(UIElement.OpacityProperty, Chrome.Curve(1, Portal.Timing.ReduceMotion, Chrome.EaseInOut));
            return;
        }
        // The page starts PageRise lower and slides to 0 while fading in on the same curve.
        // Assigning RenderTransform replaces any transform the page already had.
        var lift = new TranslateTransform(0, Portal.Timing.PageRise);
        page.RenderTransform = lift;
        page.BeginAnimation(UIElement.OpacityProperty, Chrome.Curve(1, Portal.Timing.Page, Chrome.EaseOut));
        lift.BeginAnimation(TranslateTransform.YProperty, Chrome.Curve(0, Portal.Timing.Page, Chrome.EaseOut));
    }

    /// <summary>Publishes the derived theme brushes; high-contrast mode maps them to system colors.</summary>
    public static void PublishResources(ResourceDictionary resources, bool dark, bool highContrast)
    {
        // High contrast assigns every key from system brushes and returns early, so no theme
        // colour is derived.
        if (highContrast)
        {
            resources[Portal.Key("onGreen")] = SystemColors.HighlightTextBrush;
            resources[Portal.Key("knob")] = SystemColors.WindowBrush;

            resources["HelperTextBrush"] = SystemColors.WindowTextBrush;
            resources["GreenHoverBrush"] = SystemColors.HighlightBrush;
            resources["ActionDisabledBrush"] = SystemColors.GrayTextBrush;
            resources["ActionDisabledRingBrush"] = SystemColors.GrayTextBrush;
            resources["DangerSoftBrush"] = SystemColors.WindowBrush;
            resources["DangerLineBrush"] = SystemColors.WindowTextBrush;
            return;
        }

        resources[Portal.Key("onGreen")] = Brushes.White;
        resources[Portal.Key("knob")] = Brushes.White;

        resources["HelperTextBrush"] = ProductDesign.Brush("helper", dark);

        // .pill.green:hover's greenHover token
        resources["GreenHoverBrush"] = ProductDesign.Brush("greenHover", dark);

        // Disabled action fill and ring: a blend of the button green toward the cream ground in dark mode, a fixed muted green in light mode.
        var greenBase = ProductDesign.Brush("buttonGreen", dark).Color;
        var cream = ProductDesign.Brush("cream", dark).Color;
        // Mix weights top 45% and under 55%: top (0,100,80) over (200,200,200) gives
        // (110,155,146).
        var disabledFill = dark ? Mix(greenBase, cream) : Color.FromRgb(141, 179, 171);
        resources["ActionDisabledBrush"] = FrozenBrush(disabledFill);
        // The ring mixes the green over the disabled fill once more, so it lands between the two
        // and reads slightly greener than the fill.
        resources["ActionDisabledRingBrush"] = FrozenBrush(Mix(greenBase, disabledFill));

        // pill.red.soft/.line.
        var flag = ProductDesign.Brush("flag", dark).Color;
        // The flag colour at alpha 20 (0.08 × 255 = 20.4) for the soft fill and 64 (63.75) for the
        // line.
        resources["DangerSoftBrush"] = FrozenBrush(Color.FromArgb((byte)Math.Round(255 * 0.08), flag.R, flag.G, flag.B));
        resources["DangerLineBrush"] = FrozenBrush(Color.FromArgb((byte)Math.Round(255 * 0.25), flag.R, flag.G, flag.B));

        static Color Mix(Color top, Color under) => Color.FromRgb(
            (byte)Math.Round(0.45 * top.R + 0.55 * under.R),
            (byte)Math.Round(0.45 * top.G + 0.55 * under.G),
            (byte)Math.Round(0.45 * top.B + 0.55 * under.B));
    }

    private static SolidColorBrush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so it can be shared by every element that looks up
        // the key.
        brush.Freeze();
        return brush;
    }

    /// <summary>Context menu row with optional glyph, shortcut text and danger styling.</summary>
    public static MenuItem MenuEntry(string title, Action? click = null, string? glyph = null, bool danger = false, bool isChecked = false, bool enabled = true, string? shortcut = null)
    {
        // A null shortcut becomes an empty gesture text. Danger is recorded only as Tag =
        // "danger"; nothing here changes the item's colours.
        var item = new MenuItem { Header = title, IsChecked = isChecked, IsEnabled = enabled, InputGestureText = shortcut ?? "" };
        if (glyph != null) item.Icon = Glyph(glyph, 14, boxWidth: 16);
        if (danger) item.Tag = "danger";
        if (click != null) item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Generates the context menu's items on each open, per view owner.</summary>
    public static void AttachMenu(FrameworkElement owner, Func<IEnumerable<object>> items)
    {
        // The menu is built again at each opening: items() is called afresh and the previous
        // entries are cleared first, so the entries reflect the state at the moment of opening.
        var menu = new ContextMenu();
        owner.ContextMenu = menu;
        owner.ContextMenuOpening += (_, _) =>
        {
            menu.Items.Clear();
            foreach (var item in items()) menu.Items.Add(item);
        };
    }
}
