using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValriNor.Core;

namespace ValriNor.Views;

/// <summary>
/// The design system's controls, recreated with the appearance toolkit. Every face
/// is a <see cref="PortalButton"/> so the toolkit owns focus, keyboard, accessibility,
/// and the dispatcher gesture; <see cref="Chrome"/> owns the colors from
/// the appearance's own tokens so retinting reaches live controls.
/// </summary>
public static class HubControls
{
    public static TextBlock Text(string text, double size, FontWeight weight, string? brushKey, bool wrap = true)
    {
        TextBlock block = new()
        {
            Text = text,
            FontFamily = Portal.TextFont,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
        };
        if (brushKey != null) block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static double Radius => ProductDesign.Metric("radius");

    public static PortalButton Button(string title, HubKind kind = HubKind.Primary, bool small = false, Action? click = null)
    {
        double radius = Radius;
        double size = small ? 12 : 14;
        // Two label lines: a string too long for the control's minimum width wraps
        // instead of bulging the pill past its siblings, and a one-line label centers
        // in exactly the line height it would have had unwrapped.
        double lineHeight = Math.Ceiling(Portal.TextFont.LineSpacing * size);
        StrokedBorder fill = new()
        {
            CornerRadius = new(radius),
            BorderThickness = new(kind == HubKind.Ghost ? 0 : 1),
            DevicePixelStroke = true
        };
        TextBlock label = Text(title, size, kind == HubKind.Primary ? FontWeights.SemiBold : FontWeights.Medium, null);
        // Two lines at most; longer text is cut with an ellipsis instead of growing the pill.
        label.MaxHeight = 2 * lineHeight;
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new(small ? 10 : 14, 0, small ? 10 : 14, 0);
        Grid content = new() { Children = { fill, label } };
        content.SetResourceReference(TextBlock.ForegroundProperty, kind switch
        {
            HubKind.Primary => "ActionTextBrush",
            HubKind.Secondary => "BodyBrush",
            HubKind.Ghost => "AccentBrush",
            _ => "DangerBrush"
        });
        switch (kind)
        {
            case HubKind.Primary: fill.SetResourceReference(Border.BorderBrushProperty, "ActionBrush"); break;
            case HubKind.Secondary: fill.SetResourceReference(Border.BorderBrushProperty, "LineBrush"); break;
            case HubKind.Danger: fill.SetResourceReference(Border.BorderBrushProperty, "DangerLineBrush"); break;
        }
        // Leading-edge alignment keeps the face its own width; height stays the
        // button's own, so no face can grow shorter than its minimum.
        PortalButton button = new() { Content = content, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, title);
        Chrome.Setup(button, radius, state =>
        {
            string? background = kind switch
            {
                HubKind.Primary => state.Pressed ? "GreenHoverBrush" : "ActionBrush",
                HubKind.Secondary => state.Pressed ? "PageBrush" : "CardBrush",
                HubKind.Ghost => state.Pressed ? "SoftAccentBrush" : null,
                _ => state.Pressed ? "DangerSoftBrush" : "CardBrush"
            };
            // The minimum height is set inside the state callback so it holds whatever state the
            // chrome applies.
            button.MinHeight = small ? 32 : 36;
            double contentOpacity = state.Enabled ? 1 : 0.45;
            label.Opacity = contentOpacity;
            // A disabled primary swaps to its own disabled brushes at full opacity rather than
            // fading the action color.
            if (kind == HubKind.Primary && !state.Enabled)
            {
                fill.SetResourceReference(Border.BackgroundProperty, "ActionDisabledBrush");
                fill.SetResourceReference(Border.BorderBrushProperty, "ActionDisabledRingBrush");
                fill.Opacity = 1;
            }
            else
            {
                if (background != null) fill.SetResourceReference(Border.BackgroundProperty, background);
                else fill.Background = Brushes.Transparent;
                // The primary ring is restored here because the disabled branch replaced it.
                if (kind == HubKind.Primary) fill.SetResourceReference(Border.BorderBrushProperty, "ActionBrush");
                fill.Opacity = contentOpacity;
            }
        });
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    public static Border Card(double spacing, params UIElement[] children)
    {
        StrokedBorder card = new()
        {
            Child = PortalControls.VStack(spacing, children),
            Padding = new(24),
            CornerRadius = new(20),
            BorderThickness = new(1)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardLineBrush");
        return card;
    }

    public static HubDisclosure Disclosure(string title, bool expanded = false) => new(title, expanded);

    public static FrameworkElement NumberedInstruction(int index, string text, string? detail = null)
    {
        Grid badge = new() { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top };
        Ellipse disc = new();
        // With a detail line the disc is the accent at 10 percent opacity instead of the soft
        // accent brush.
        if (detail == null) disc.SetResourceReference(Shape.FillProperty, "SoftAccentBrush");
        else
        {
            disc.SetResourceReference(Shape.FillProperty, "AccentBrush");
            disc.Opacity = 0.1;
        }
        // The number is formatted in the UI culture so its digits match the rest of the text.
        TextBlock number = Text(index.ToString(System.Globalization.CultureInfo.CurrentUICulture), 11, FontWeights.SemiBold, "AccentBrush", false);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(disc);
        badge.Children.Add(number);
        UIElement body;
        if (detail != null)
        {
            body = PortalControls.VStack(2,
                Text(text, 13, FontWeights.SemiBold, "BodyBrush"),
                Text(detail, 12, FontWeights.Normal, "HelperTextBrush"));
        }
        else body = Text(text, 13, FontWeights.Normal, "BodyBrush");
        Grid row = new() { ColumnDefinitions = { new() { Width = GridLength.Auto }, new() { Width = new(1, GridUnitType.Star) } } };
        if (body is FrameworkElement bodyRow)
        {
            bodyRow.Margin = new(10, 0, 0, 0);
            bodyRow.VerticalAlignment = VerticalAlignment.Top;
        }
        Grid.SetColumn(body, 1);
        row.Children.Add(badge);
        row.Children.Add(body);
        // The row's name joins number, text and detail so a screen reader reads the whole
        // instruction at once.
        AutomationProperties.SetName(row, detail == null ? $"{index}. {text}" : $"{index}. {text}. {detail}");
        return row;
    }

    public static Border KeyBadge(string text)
    {
        TextBlock label = Text(text, 16, FontWeights.SemiBold, "InkBrush", false);
        label.VerticalAlignment = VerticalAlignment.Center;
        StrokedBorder badge = new()
        {
            Child = label,
            Height = 38,
            Padding = new(12, 0, 12, 0),
            CornerRadius = new(Radius),
            BorderThickness = new(1),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        badge.SetResourceReference(Border.BackgroundProperty, "PageBrush");
        badge.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        AutomationProperties.SetName(badge, text);
        return badge;
    }

    /// <summary>
    /// In-sentence help links: a disclosure face carrying a little question-mark glyph,
    /// for the few places the retired pages linked out to explanations.
    /// </summary>
    public static PortalButton HelpLink(string title, Action? click = null)
    {
        TextBlock label = Text(title, 12, FontWeights.Medium, null);
        StackPanel content = PortalControls.HStack(7, PortalControls.Glyph("questionmark.circle", 12), label);
        content.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        content.VerticalAlignment = VerticalAlignment.Center;
        PortalButton button = new() { Content = content, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(button, title);
        Chrome.Setup(button, 4, state =>
        {
            button.MinHeight = 36;
            label.Opacity = state.Pressed ? 0.8 : 1;
        }, disabledOpacity: Portal.Metrics.DisabledOpacity);
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    // MARK: Composite visuals

    public static HubKeyTile KeyTile(string key) => new(key);
    public static HubMicMeter MicrophoneMeter() => new();

    /// <summary>
    /// The checklist's progress strip: a quiet row of hairlines, the marks up to the
    /// current step in the accent and the rest in the rest color. Thin lines read as
    /// progress, not rating, and never as a control.
    /// </summary>
    public static HubStepBar StepBar(int total, int current) => new(total, current);

    /// <summary>
    /// The wizard's top strip: the product wordmark with a step counter on the
    /// trailing edge, above the progress strip.
    /// </summary>
    public static HubHeader Header(int step, int total, string title) => new(step, total, title);
}

/// <summary>
/// The "But how do I do this?" row: a chevron disclosure, keyboard-operable as a
/// face with toggle semantics, with the glyph swapped by state.
/// </summary>
public sealed class HubDisclosure : PortalToggle
{
    public HubDisclosure(string title, bool expanded)
    {
        TextBlock label = HubControls.Text(title, 13, FontWeights.Medium, null, false);
        StackPanel content = PortalControls.HStack(9, glyphBox, label);
        content.VerticalAlignment = VerticalAlignment.Center;
        content.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        Content = content;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        IsChecked = expanded;
        AutomationProperties.SetName(this, title);
        Chrome.Setup(this, 4, _ =>
        {
            MinHeight = 44;
            // Every chrome state change, including a toggle, rebuilds the chevron so it follows
            // IsChecked.
            Sync();
        }, disabledOpacity: Portal.Metrics.DisabledOpacity);
    }

    private readonly Canvas glyphBox = new() { Width = 9.5, Height = 13 };
    public bool IsExpanded { get => IsChecked == true; set => IsChecked = value; }

    private void Sync()
    {
        // The box keeps a fixed size so swapping right and down chevrons does not shift the label.
        glyphBox.Children.Clear();
        glyphBox.Children.Add(PortalControls.Glyph(IsExpanded ? "chevron.down" : "chevron.right", 13));
    }
}

/// <summary>
/// One transparent key: pressed fills the key with the accent, verified is a border
/// tint, and the announced name carries the pressed state because no screen reader
/// can sense a hold.
/// </summary>
public sealed class HubKeyTile : StrokedBorder, IPortalRefresh
{
    private readonly TextBlock label;
    private readonly string key;
    private bool down;
    private bool verified;

    public HubKeyTile(string key)
    {
        this.key = key;
        label = HubControls.Text(key, 36, FontWeights.Medium, null, false);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        Child = label;
        Padding = new(30, 0, 30, 0);
        MinWidth = 140;
        MinHeight = 112;
        CornerRadius = new(18);
        BorderThickness = new(1);
        HorizontalAlignment = HorizontalAlignment.Center;
        Refresh();
    }

    /// <summary>
    /// Setting Key changes only the shown text; the getter keeps returning the key given to the
    /// constructor, and the announced name follows only on the next Refresh.
    /// </summary>
    public string Key { get => key; set => label.Text = value; }

    public bool IsDown { get => down; set { down = value; Refresh(); } }
    public bool IsVerified { get => verified; set { verified = value; Refresh(); } }

    public void Refresh()
    {
        // Refresh can run before label is assigned if a base constructor or a setter calls in
        // early; the guard keeps that call harmless.
        if (label == null) return;
        SetResourceReference(BackgroundProperty, down ? "AccentBrush" : "PageBrush");
        label.SetResourceReference(TextBlock.ForegroundProperty, down ? "ActionTextBrush" : "InkBrush");
        SetResourceReference(BorderBrushProperty, verified ? "AccentBrush" : "LineBrush");
        // The pressed state is in the name because holding a key has no other signal a screen
        // reader can read.
        AutomationProperties.SetName(this, label.Text + (down ? " pressed" : " released"));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new NamedGroupPeer(this, AutomationControlType.Text);
}

/// <summary>
/// A fixed row of bars that rise with the live input level: a resting bar keeps a
/// faint 8-point stub so a mic at rest still reads as a meter rather than as nothing.
/// </summary>
public sealed class HubMicMeter : StackPanel
{
    private bool running;
    private double level;
    private readonly Border[] bars = new Border[19];

    public HubMicMeter()
    {
        Orientation = Orientation.Horizontal;
        Height = 80;
        HorizontalAlignment = HorizontalAlignment.Center;
        for (int index = 0; index < bars.Length; index++)
        {
            bars[index] = new()
            {
                Width = 7,
                Height = 8,
                CornerRadius = new(3.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(index == 0 ? 0 : 5, 0, 0, 0)
            };
            Children.Add(bars[index]);
        }
        Paint(false);
    }

    public bool Running
    {
        get => running;
        // Before the meter is loaded, bars jump to their heights instead of animating.
        set { running = value; Paint(IsLoaded); }
    }

    public double Level => level;

    /// <summary>The level is on the analysis's own 0–1 scale; the multiplier is the display gain.</summary>
    public void SetLevel(double value)
    {
        // NaN or infinity from the analysis becomes 0 so no bar height turns invalid.
        level = double.IsFinite(value) ? value : 0;
        Paint(IsLoaded);
    }

    private void Paint(bool animate)
    {
        // The level times a display gain of 4 is clamped to 0–1, so any level at or above 0.25
        // reaches full height; a stopped meter always rests at the stub.
        double amplitude = running ? Math.Clamp(level * 4, 0, 1) : 0;
        for (int index = 0; index < bars.Length; index++)
        {
            // Distance from the middle bar runs 0 at the center to 1 at each end; with 19 bars the
            // center is index 9, so index 0 gives 9 / 9 = 1.
            double distance = Math.Abs(index - (bars.Length - 1) / 2.0) / ((bars.Length - 1) / 2.0);
            // Full amplitude gives 68 at the center and 8 + 0.35 × 60 = 29 at the ends, shaping a
            // peak that stays within the 80-point height.
            double height = 8 + amplitude * (1 - distance * 0.65) * 60;
            Chrome.Animate(bars[index], HeightProperty, height, animate, 0.1, Chrome.EaseOut);
            // Below 3 percent amplitude the bars stay in the rest color, so faint noise does not
            // flash the accent.
            bars[index].SetResourceReference(Border.BackgroundProperty, amplitude > 0.03 ? "AccentBrush" : "LineBrush");
        }
        AutomationProperties.SetName(this, running ? "Live microphone audio level" : "Microphone check stopped");
    }

    /// <summary>
    /// A standalone element announces as a silent text block; the level is a read-only
    /// range so its percentage carries through, with the meter's own name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new MeterPeer(this);

    private sealed class MeterPeer(HubMicMeter owner) : FrameworkElementAutomationPeer(owner), System.Windows.Automation.Provider.IRangeValueProvider
    {
        private HubMicMeter Meter => (HubMicMeter)Owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ProgressBar;
        protected override bool IsControlElementCore() => true;
        public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);
        /// <summary>
        /// Uses the same gain and clamp as Paint, so a level of 0.1 shows 40 here and drives bars
        /// to 40 percent of full rise.
        /// </summary>
        public double Value => Meter.running ? Math.Round(Math.Clamp(Meter.level * 4, 0, 1) * 100) : 0;
        public double Minimum => 0;
        public double Maximum => 100;
        public double SmallChange => 1;
        public double LargeChange => 10;
        public bool IsReadOnly => true;
        public void SetValue(double value) => throw new InvalidOperationException("The level is read-only.");
    }
}
