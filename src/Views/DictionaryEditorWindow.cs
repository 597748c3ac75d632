/*
 * Lays dictionary entries out as a one-to-three column grid of chips, each showing a word or a
 * spoken-to-written replacement with query matches highlighted. The grid's measure pass picks the
 * column count and records each row's height, and its arrange pass reuses those fields, so arrange
 * depends on a prior measure. Each chip stacks a focus ring, card, hover tint, content, action
 * buttons and a flash overlay in one Grid. Refresh derives the hover, actions and ring state from
 * mouse-over, keyboard focus and whether a menu is open. Enter and Delete call the supplied edit
 * and remove callbacks.
 */
namespace ValriNor.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// The dictionary grid: lays the chips out in one to three columns and exposes them to
/// UIA as a list.
public sealed class DictionaryChipGrid : Panel
{
    private double[] rows = [];

    private int columns = 3;

    /// <summary>
    /// Adds 56 before comparing, so one column below 404, two up to 644, three beyond; for example
    /// 500 becomes 556 and gives two columns.
    /// </summary>
    private static int Columns(double width) => (width + 56) switch
    {
        < 460 => 1,
        <= 700 => 2,
        _ => 3,
    };

    /// <summary>
    /// Subtracts the gaps between columns before dividing, and clamps to zero when the width cannot
    /// even hold the gaps. Reads the columns field, so it follows the count from the last measure.
    /// </summary>
    private double ColumnWidth(double width) => Math.Max(0, (width - ((columns - 1) * Portal.Gap.WordGridColumn)) / columns);

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width, such as inside a horizontal scroller, falls back to 720, which gives
        // three columns.
        var width = double.IsInfinity(available.Width) ? 720 : available.Width;
        columns = Columns(width);
        var column = this.ColumnWidth(width);
        var count = this.InternalChildren.Count;
        // Ceiling division: 7 chips in 3 columns give 3 rows, and no chips give 0 rows and a
        // height of 0.
        var rowCount = (count + columns - 1) / columns;
        this.rows = new double[rowCount];
        for (var i = 0; i < count; i++)
        {
            var child = this.InternalChildren[i];
            child.Measure(new Size(column, double.PositiveInfinity));
            // A row is as tall as its tallest chip, so shorter chips in that row are stretched to
            // match when arranged.
            this.rows[i / columns] = Math.Max(this.rows[i / columns], child.DesiredSize.Height);
        }
        // Row gaps are added only between rows, so three rows add two gaps.
        return new Size(width, this.rows.Sum() + (Math.Max(0, rowCount - 1) * Portal.Gap.WordGridRow));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var column = this.ColumnWidth(final.Width);
        var top = 0.0;
        for (var i = 0; i < this.InternalChildren.Count; i++)
        {
            var row = i / columns;
            var col = i % columns;
            // Top moves down only when a new row starts, by the previous row's height plus the row
            // gap.
            if (col == 0 && row > 0)
            {
                top += this.rows[row - 1] + Portal.Gap.WordGridRow;
            }
            // A row beyond the measured array gets zero height instead of throwing.
            this.InternalChildren[i].Arrange(new Rect(col * (column + Portal.Gap.WordGridColumn), top, column, (row < this.rows.Length) ? this.rows[row] : 0.0));
        }
        return final;
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new NamedGroupPeer(this, AutomationControlType.List);
}

/// One dictionary entry: a word, or a word and its replacement. Tile glyph, label, and
/// a hover-only action cluster.
public sealed class DictionaryChip : Grid
{
    /// <summary>
    /// Stored from the constructor; nothing in the chip reads it.
    /// </summary>
    public string ChipId { get; }

    /// <summary>
    /// Right margin the label keeps while the actions are shown, so its ellipsis falls before the
    /// two buttons rather than under them.
    /// </summary>
    private const double ActionsReserve = 64;

    private const double LabelDrop = 1.3;

    private readonly Border hover;

    private readonly Border ring;

    private readonly Border flash;

    private readonly StackPanel actions;

    private readonly TextBlock label;

    private readonly Func<IEnumerable<object>> menuItems;

    private readonly Action edit;

    private readonly Action remove;

    /// <summary>
    /// Holds the chip engaged while either the context menu or the More menu is open, so the
    /// actions don't fade when the pointer moves into the popup.
    /// </summary>
    private bool menuOpen;

    /// <summary>
    /// True only when focus arrived from the keyboard, so tabbing shows the ring but clicking does
    /// not.
    /// </summary>
    private bool keyboardFocus;

    public DictionaryChip(string id, bool isRule, string text, string spoken, string query, string tileTip, Action edit, Action remove, Func<IEnumerable<object>> menuItems)
    {
        // The ring sits ringWidth outside the card with a radius of radius + ringWidth, so its
        // curve stays concentric with the card.
        var radius = Portal.Radius.Chip;
        var ringWidth = Portal.Metrics.FocusRingWidth;
        this.ChipId = id;
        this.edit = edit;
        this.remove = remove;
        this.menuItems = menuItems;
        this.Focusable = true;
        this.FocusVisualStyle = null;
        // The transparent fill makes the whole chip hit-testable, since every decorative layer has
        // hit testing turned off.
        this.Background = Brushes.Transparent;
        this.MinHeight = Portal.Metrics.ChipMinHeight;
        KeyboardNavigation.SetIsTabStop(this, true);
        // The ring sits outside the card by its own width through a negative margin and stays
        // hidden until Refresh shows it.
        this.ring = new Border
        {
            Margin = new Thickness(-ringWidth),
            CornerRadius = new CornerRadius(radius + ringWidth),
            BorderThickness = new Thickness(ringWidth),
            Visibility = Visibility.Hidden,
            IsHitTestVisible = false,
        };
        this.ring.SetResourceReference(Border.BorderBrushProperty, Portal.Key("focusRing"));
        var card = new StrokedBorder
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        card.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
        card.SetResourceReference(Border.BorderBrushProperty, Portal.Key("line"));
        this.hover = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Opacity = 0,
            IsHitTestVisible = false,
        };
        this.hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        var flashRing = new Border
        {
            Margin = new Thickness(-ringWidth),
            CornerRadius = new CornerRadius(radius + ringWidth),
            BorderThickness = new Thickness(ringWidth),
        };
        flashRing.SetResourceReference(Border.BorderBrushProperty, Portal.Key("focusRing"));
        var flashOutline = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1.5),
        };
        flashOutline.SetResourceReference(Border.BorderBrushProperty, Portal.Key("greenText"));
        // The flash overlay combines an outer ring and a green outline, both shown or hidden
        // together through this border's opacity.
        this.flash = new Border
        {
            Opacity = 0,
            IsHitTestVisible = false,
            Child = new Grid
            {
                Children =
                {
                    flashRing,
                    flashOutline,
                },
            },
        };
        var tile = new Border
        {
            Width = Portal.Metrics.ChipIconTile,
            Height = Portal.Metrics.ChipIconTile,
            CornerRadius = new CornerRadius(Portal.Radius.ChipIconTile),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tileTip,
            Child = TileGlyph(isRule),
        };
        tile.SetResourceReference(Border.BackgroundProperty, Portal.Key(isRule ? "greenSoft" : "fillTough"));
        this.label = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(Portal.Metrics.ChipGap, LabelDrop, 0, 0),
        };
        Portal.Apply(this.label, Portal.Chip);
        if (isRule)
        {
            // Spoken and written text get query highlighting; the arrow is passed an empty query
            // so it is never highlighted. A null spoken value renders as empty.
            this.AddRuns(spoken ?? string.Empty, query, "ink3");
            this.AddRuns(" → ", string.Empty, "ink4");
            this.AddRuns(text, query, "ink1");
        }
        else
        {
            this.AddRuns(text, query, "ink1");
        }
        var full = isRule ? $"{spoken} → {text}" : text;
        // Shows the full text as a tooltip only when it is trimmed: it measures the untrimmed
        // string in the chip font at the current DPI and compares it with the label's width. The
        // 0.5 tolerance absorbs rounding, and the check reruns only when the label resizes.
        this.label.SizeChanged += (_, _) =>
        {
            var typeface = new Typeface(Portal.TextFont, FontStyles.Normal, Portal.Chip.Weight, FontStretches.Normal);
            var width = new FormattedText(full, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, Portal.Chip.Size, Brushes.Black, VisualTreeHelper.GetDpi(this.label).PixelsPerDip).WidthIncludingTrailingWhitespace;
            this.label.ToolTip = width > this.label.ActualWidth + 0.5 ? full : null;
        };
        var panel = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(Portal.Metrics.ChipPadding, 0, Portal.Metrics.ChipPadding, 0),
        };
        DockPanel.SetDock(tile, Dock.Left);
        panel.Children.Add(tile);
        panel.Children.Add(this.label);
        var kind = isRule ? "Replacement" : "Word";
        // The accessible name embeds the entry text, for example "Edit hello", so each chip's
        // buttons are distinct.
        var editButton = PortalControls.IconButton("pencil", $"Edit {full}", edit, ControlSize.Small, "Edit");
        editButton.Margin = new Thickness(3);
        // Has no click action of its own; the handler below opens a fresh menu anchored to it.
        var more = PortalControls.IconButton("ellipsis", $"More actions for {full}", null, ControlSize.Small, "More actions");
        more.Margin = new Thickness(3);
        more.Click += (_, _) => this.OpenMenu(more);
        this.actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 3, 0),
            Opacity = 0,
            IsHitTestVisible = false,
        };
        this.actions.Children.Add(editButton);
        this.actions.Children.Add(more);
        // Child order sets the stacking: ring lowest, then card, hover tint, content, actions, and
        // the flash on top.
        this.Children.Add(this.ring);
        this.Children.Add(card);
        this.Children.Add(this.hover);
        this.Children.Add(panel);
        this.Children.Add(this.actions);
        this.Children.Add(this.flash);
        PortalControls.AttachMenu(this, menuItems);
        // This.ContextMenu is dereferenced right after AttachMenu, so a chip left without a
        // context menu at this point would throw.
        this.ContextMenu.Opened += (_, _) =>
        {
            this.menuOpen = true;
            this.Refresh();
        };
        this.ContextMenu.Closed += (_, _) =>
        {
            this.menuOpen = false;
            this.Refresh();
        };
        AutomationProperties.SetName(this, $"{kind}: {full}");
        AutomationProperties.SetHelpText(this, "Enter edits. Delete removes.");
        // Sets the initial state without animation so a new chip doesn't fade in.
        this.Refresh(animate: false);
    }

    private static FrameworkElement TileGlyph(bool isRule)
    {
        var glyph = PortalControls.Glyph(isRule ? "arrow.right.tile" : "pencil.tile", isRule ? 9 : 10.5, isRule ? "greenText" : "ink3", 24);
        // Nudges the glyph down slightly, by a different amount for each tile kind.
        glyph.RenderTransform = new TranslateTransform(0, isRule ? 1 : 0.6);
        return glyph;
    }

    private void AddRuns(string text, string query, string token)
    {
        // Each part carries a match flag, and only matching parts get the highlight background.
        foreach (var (part, isMatch) in HistoryRow.Split(text, query))
        {
            var run = new Run(part);
            run.SetResourceReference(TextElement.ForegroundProperty, Portal.Key(token));
            if (isMatch)
            {
                run.SetResourceReference(TextElement.BackgroundProperty, Portal.Key("highlight"));
            }
            this.label.Inlines.Add(run);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new NamedGroupPeer(this, AutomationControlType.ListItem);

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsKeyboardFocusedProperty)
        {
            // A mouse click that focuses the chip leaves this false because the last input device
            // was the mouse.
            this.keyboardFocus = (bool)e.NewValue && InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        }
        if (e.Property == IsMouseOverProperty || e.Property == IsKeyboardFocusWithinProperty || e.Property == IsKeyboardFocusedProperty)
        {
            // Animates only once loaded, so changes before the chip is shown apply at once.
            this.Refresh(this.IsLoaded);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (!e.Handled)
        {
            // Focuses the chip unless a child such as a button handled the click, so Enter and
            // Delete work after clicking.
            this.Focus();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ignores keys already handled, keys raised by child elements such as the buttons, and any
        // key pressed with a modifier.
        if (e.Handled || !ReferenceEquals(e.OriginalSource, this) || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }
        if (e.Key == Key.Enter)
        {
            this.edit();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            this.remove();
            e.Handled = true;
        }
    }

    private void Refresh(bool animate = true)
    {
        // Returns while fields are unassigned, in case a watched property changes before the
        // constructor reaches the actions panel.
        if (this.actions is null)
        {
            return;
        }
        // Any of hover, focus inside the chip, or an open menu keeps the tint and the buttons
        // visible.
        var engaged = this.IsMouseOver || this.IsKeyboardFocusWithin || this.menuOpen;
        Chrome.Fade(this.hover, engaged ? 1 : 0, animate);
        Chrome.Fade(this.actions, engaged ? 1 : 0, animate);
        this.actions.IsHitTestVisible = engaged;
        this.label.Margin = new Thickness(Portal.Metrics.ChipGap, LabelDrop, engaged ? ActionsReserve : 0, 0);
        // The ring needs focus on the chip itself, not on a child button, and a keyboard origin.
        this.ring.Visibility = this.IsKeyboardFocused && this.keyboardFocus ? Visibility.Visible : Visibility.Hidden;
    }

    private void OpenMenu(FrameworkElement anchor)
    {
        // A new menu is built on every open and filled by calling menuItems, so it reflects the
        // current state.
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            HorizontalOffset = -12,
        };
        foreach (var item in this.menuItems())
        {
            menu.Items.Add(item);
        }
        menu.Opened += (_, _) =>
        {
            this.menuOpen = true;
            this.Refresh();
        };
        menu.Closed += (_, _) =>
        {
            this.menuOpen = false;
            this.Refresh();
        };
        menu.IsOpen = true;
    }

    public void Flash()
    {
        var seconds = Portal.Timing.ChipFlash;
        var fade = new DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(seconds),
        };
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // Holds full opacity for the first 30 percent of the duration, then eases out to zero;
        // with 1 second it would hold until 0.3 seconds.
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds * 0.3))));
        fade.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)), Chrome.EaseOut));
        // Stop removes the animation when it ends, so opacity falls back to the base value of 0
        // set on the next line.
        fade.FillBehavior = FillBehavior.Stop;
        this.flash.Opacity = 0;
        this.flash.BeginAnimation(OpacityProperty, fade);
    }
}
