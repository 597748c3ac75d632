using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>Shared form controls used across the settings pages.</summary>
static class SettingsUi
{
    /// <summary>Move an element's rendering, not its layout.
    /// The page never changes height; its contents shift by a few points.
    /// Composes with any transform already applied.</summary>
    public static void Nudge(UIElement element, double x, double y)
    {
        var next = new TranslateTransform(x, y);
        var previous = element.RenderTransform;
        // An identity or absent transform is replaced outright; anything else is kept first in a
        // group so the new shift applies after it.
        element.RenderTransform = previous is null || previous == Transform.Identity ? next : new TransformGroup { Children = { previous, next } };
    }

    /// <summary>The button's words, whatever shape its content model takes.
    /// Rings, borders and padding stay untouched; the name follows along.</summary>
    public static void Retitle(ContentControl button, string title)
    {
        TextBlock? last = null;
        // Depth-first walk, so the last text block found wins; with no text block the visible
        // words stay as they were, but the automation name still changes.
        static void Walk(object? node, ref TextBlock? hit)
        {
            switch (node)
            {
                case TextBlock text: hit = text; break;
                case Panel panel: foreach (var child in panel.Children) Walk(child, ref hit); break;
                case Decorator decorator: Walk(decorator.Child, ref hit); break;
                case ContentControl wrap: Walk(wrap.Content, ref hit); break;
            }
        }
        Walk(button.Content, ref last);
        if (last is not null) last.Text = title;
        AutomationProperties.SetName(button, title);
    }

    /// <summary>
    /// Collects every text block reachable through panels, decorators and content, in visual order;
    /// other element kinds end the walk on that branch.
    /// </summary>
    public static List<TextBlock> Texts(DependencyObject root)
    {
        var found = new List<TextBlock>();
        static void Walk(object? node, List<TextBlock> hit)
        {
            switch (node)
            {
                case TextBlock text: hit.Add(text); break;
                case Panel panel: foreach (var child in panel.Children) Walk(child, hit); break;
                case Decorator decorator: Walk(decorator.Child, hit); break;
                case ContentControl wrap: Walk(wrap.Content, hit); break;
            }
        }
        Walk(root, found);
        return found;
    }

    public static TextBlock Note(string text, string token = "ink3")
    {
        var note = PortalControls.Text(text, Portal.Secondary, token, wrap: true);
        note.HorizontalAlignment = HorizontalAlignment.Stretch;
        return note;
    }

    /// <summary>A result line that assistive tools announce politely.</summary>
    public static SettingsStatusText Status(string token = "ink3")
    {
        var line = new SettingsStatusText { TextWrapping = TextWrapping.Wrap };
        Portal.Apply(line, Portal.Secondary);
        // A resource reference, not a fixed brush, so the colour follows a theme switch.
        line.SetResourceReference(TextBlock.ForegroundProperty, Portal.Key(token));
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Polite);
        return line;
    }

    /// <summary>Wrapping, start-aligned flow that gives chips the size they measure.</summary>
    public static SettingsFlowPanel Flow() => new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };

    public static void AddToFlow(Panel flow, FrameworkElement child)
    {
        // The flow panel does its own spacing, so any margin or stretch a caller set is cleared.
        child.Margin = new Thickness(0);
        child.VerticalAlignment = VerticalAlignment.Top;
        flow.Children.Add(child);
    }

    /// <summary>A pill the way a paragraph shows an image: it has a width of
    /// its own, sits on its line, and shares the line with its neighbours,
    /// never wrapping mid-word.</summary>
    public static Border Chip(string text, string? leading = null, UIElement? trailing = null)
    {
        var inner = PortalControls.HStack(6, leading == null ? null : PortalControls.Text(leading, PortalControls.Style(12, FontWeights.SemiBold), "ink3", wrap: false),
            PortalControls.Text(text, PortalControls.Style(13), "ink1", wrap: false),
            trailing);
        inner.VerticalAlignment = VerticalAlignment.Center;
        // Right padding shrinks to 4 when a trailing element is present, since that element brings
        // its own 18-point plate.
        var chip = new Border { Height = 28, CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 0, trailing == null ? 10 : 4, 0), Child = inner };
        chip.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillTough"));
        // Read as one phrase, e.g. leading "EN" and text "Cardiology" give "EN Cardiology".
        AutomationProperties.SetName(chip, leading == null ? text : leading + " " + text);
        return chip;
    }

    /// <summary>Drop one term. The mark brightens under a hovered cursor,
    /// and the plate behind it appears while the button is hovered or pressed.</summary>
    public static PortalButton ChipRemove(string label, Action click)
    {
        var plate = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9) };
        var mark = PortalControls.Glyph("xmark", 8.5, null, 0, 0);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        mark.VerticalAlignment = VerticalAlignment.Center;
        plate.Child = mark;
        var button = new PortalButton { Content = plate, Width = 18, Height = 18, ToolTip = "Remove", VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, label);
        Chrome.Setup(button, Chrome.Capsule, state =>
        {
            // Foreground is set on the plate so the glyph inside inherits it.
            plate.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, Portal.Key(state.Hover ? "ink1" : "ink3"));
            // The plate shows while hovered or pressed; hover also brightens the mark.
            if (state.Active) plate.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            else plate.Background = Brushes.Transparent;
        }, Portal.Metrics.DisabledOpacity);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Input level beside the language card, shown while recording.</summary>
    public static StackPanel Meter(out Rectangle[] bars)
    {
        var meter = new StackPanel { Orientation = Orientation.Horizontal, Height = 18, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(meter, "Microphone");
        bars = new Rectangle[14];
        for (var i = 0; i < bars.Length; i++)
        {
            // Every bar but the last has a 2-point gap after it: 14 × 3 + 13 × 2 = 68 points wide.
            var bar = new Rectangle { Width = 3, Height = 3, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, i < bars.Length - 1 ? 2 : 0, 0) };
            bar.SetResourceReference(Shape.FillProperty, Portal.Key("lineStrong"));
            bars[i] = bar;
            meter.Children.Add(bar);
        }
        return meter;
    }

    public static void ShowLevel(StackPanel meter, Rectangle[] bars, double level)
    {
        // A meter that was never built is ignored.
        if (bars == null) return;
        level = Math.Clamp(level, 0, 1);
        for (var i = 0; i < bars.Length; i++)
        {
            // Bar i lights once level passes i/14, so level 0.5 lights bars 0 to 6.
            var lit = level > (double)i / bars.Length;
            // Lit heights vary by position to look like a waveform; e.g. bar 5 is 6 + 1 × 3 + 2 =
            // 11, bar 13 is 6 + 3 + 6 = 15, and 18 caps the meter's height.
            bars[i].Height = lit ? Math.Min(18, 6 + (i % 4) * 3 + i / 2) : 3;
            bars[i].SetResourceReference(Shape.FillProperty, Portal.Key(lit ? "hm3" : "lineStrong"));
        }
        // e.g. level 0.437 is announced as "44 %".
        if (meter != null) AutomationProperties.SetItemStatus(meter, Math.Round(level * 100) + " %");
    }

    /// <summary>The whole row is the hit area. A plate fades in under a
    /// hovered cursor; the checked state reads on green.</summary>
    public static PortalToggle CheckRow(string title, bool isOn, Action<bool> changed)
    {
        // Not hit-testable, so the whole row, plate included, still routes clicks to the toggle.
        var hover = new Border { CornerRadius = new CornerRadius(8), Opacity = 0, IsHitTestVisible = false };
        hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        var box = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        var check = PortalControls.Glyph("checkmark", 11, "onGreen", 0, 0);
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        box.Child = check;
        var label = PortalControls.Text(title, Portal.Body, "ink1", wrap: false);
        var body = PortalControls.HStack(10, box, label);
        body.Margin = new Thickness(8, 0, 8, 0);
        var content = new Grid { Height = 36 };
        content.Children.Add(hover);
        content.Children.Add(body);
        var toggle = new PortalToggle { Content = content, IsChecked = isOn, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(toggle, title);
        Chrome.Setup(toggle, 8, state =>
        {
            // Read from the toggle each time, so the box follows the checked state however it
            // changed.
            var on = toggle.IsChecked == true;
            Chrome.Fade(hover, state.Hover ? 1 : 0, state.Animate, Portal.Timing.Hover);
            box.SetResourceReference(Border.BackgroundProperty, Portal.Key(on ? "green" : "card"));
            box.SetResourceReference(Border.BorderBrushProperty, Portal.Key(on ? "green" : "lineStrong"));
            // Hidden rather than Collapsed keeps the check's space, so the box does not resize.
            check.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        }, Portal.Metrics.DisabledOpacity);
        // Fires for user clicks and for programmatic changes of IsChecked alike.
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    /// <summary>Teaches the feature by example: a phrase, and beside it the
    /// text that would type out, with a note below.</summary>
    public static StackPanel RewriteExample(out TextBlock output, out TextBlock note)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 12-point gutter between two equal columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock Column(int column, string label, string text, string token)
        {
            var caption = PortalControls.Text(label, PortalControls.Style(11.5, FontWeights.SemiBold), "ink3", wrap: false);
            var body = PortalControls.Text(text, new Portal.TextStyle(13, 18), token, wrap: true);
            var stack = PortalControls.VStack(3, caption, body);
            Grid.SetColumn(stack, column);
            grid.Children.Add(stack);
            return body;
        }
        Column(0, "You say", ProductDesign.Copy("verbatimExample"), "ink2");
        // Left empty; the caller fills the output and note through the out parameters.
        output = Column(2, "ValriNor writes", "", "ink1");
        var exampleBox = new Border { Child = grid, Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(10) };
        exampleBox.SetResourceReference(Border.BackgroundProperty, Portal.Key("fillThin"));
        note = Note("");
        var example = PortalControls.VStack(8, exampleBox, note);
        example.Margin = new Thickness(0, 0, 0, 4);
        return example;
    }

    /// <summary>Shows the example the rewrite mode gives for the phrase on the left, and the note
    /// below it.</summary>
    public static void SetRewriteExample(TextBlock output, TextBlock note, RewriteMode mode)
    {
        output.Text = ProductDesign.Copy(mode switch { RewriteMode.Full => "fullRewriteExample", RewriteMode.Light => "lightRewriteExample", _ => "verbatimExample" });
        note.Text = ProductDesign.Copy(mode == RewriteMode.None ? "exampleVerbatimHelp" : "examplePreservation");
    }

    /// <summary>Makes a text block a link: the block is the button's face, name is what assistive
    /// tools read, and click receives the link.</summary>
    public static SettingsTextLink Link(TextBlock label, string name, Action<SettingsTextLink> click)
    {
        var link = new SettingsTextLink { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = System.Windows.Input.Cursors.Hand };
        link.Name = name;
        Chrome.Setup(link, 4, state => label.Opacity = state.Pressed ? 0.8 : 1);
        link.Click += (_, _) => click(link);
        return link;
    }

    /// <summary>Tells assistive tools that the element's text was copied.</summary>
    public static void AnnounceCopied(UIElement element)
    {
        var peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted,
            AutomationNotificationProcessing.ImportantMostRecent, "Copied", "Copied");
    }

    /// <summary>Sets a text block's family, size and weight from style; a style without a line
    /// height takes the one of lines.</summary>
    public static void StyleText(TextBlock block, Portal.TextStyle style, Portal.TextStyle lines) =>
        Portal.Apply(block, style.LineHeight > 0 ? style : style with { LineHeight = lines.LineHeight });

    public static Grid Avatar(out TextBlock initial, out FrameworkElement person)
    {
        var tint = new Ellipse();
        tint.SetResourceReference(Shape.FillProperty, Portal.Key("greenSoft"));
        initial = PortalControls.Text("", PortalControls.Style(14, FontWeights.SemiBold), "greenText", wrap: false);
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        initial.VerticalAlignment = VerticalAlignment.Center;
        // Falls back to another glyph when this one is not in the set.
        person = PortalControls.Glyph(Glyphs.Has("person.fill") ? "person.fill" : "person.crop.circle", 16, "greenText", 0, 0);
        person.HorizontalAlignment = HorizontalAlignment.Center;
        person.VerticalAlignment = VerticalAlignment.Center;
        var frame = new Grid { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Center };
        frame.Children.Add(tint);
        frame.Children.Add(initial);
        // The glyph is added last, so it draws over the initial; the caller decides which one is
        // visible.
        frame.Children.Add(person);
        AutomationProperties.SetName(frame, "");
        return frame;
    }
}

/// <summary>A text link whose Name is the name assistive tools read.</summary>
internal sealed class SettingsTextLink : PortalButton
{
    public new string Name
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }
}
