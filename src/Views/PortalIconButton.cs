/*
 * Builds a square icon button from layers stacked in one grid: hover, pressed and on backgrounds,
 * then the glyph, then a badge dot. Paint is handed to Chrome.Setup and sets colours and layer
 * visibility from a ChromeState plus the isOn field. The IsOn setter calls Chrome.Refresh after
 * storing the flag because Paint reads it. The badge is outside Paint, and only its setter changes
 * it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ValriNor.Views;

/// <summary>Square icon-only button. An on-state and a badge dot carry non-hover state.
/// Always carries an accessible name.</summary>
public sealed class PortalIconButton : PortalButton
{
    private readonly Border hover, pressed, on;
    private readonly Ellipse badge;
    private readonly Grid root;
    private bool isOn, hasBadge;

    public PortalIconButton(string glyph, string label, ControlSize size = ControlSize.Regular,
                            string? tooltip = null)
    {
        var small = size == ControlSize.Small;
        // Small buttons take their side from metrics, while regular ones are fixed at 32 units
        // square.
        var side = small ? Portal.Metrics.IconButtonSmall : 32d;
        var radius = small ? Portal.Radius.IconButtonSmall : Portal.Radius.IconButton;

        hover = new Border { CornerRadius = new CornerRadius(radius), Opacity = 0 };
        hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));

        pressed = new Border { CornerRadius = new CornerRadius(radius), Visibility = Visibility.Collapsed };
        pressed.SetResourceReference(Border.BackgroundProperty, Portal.Key("selected"));

        on = new Border { CornerRadius = new CornerRadius(radius), Visibility = Visibility.Collapsed };
        on.SetResourceReference(Border.BackgroundProperty, Portal.Key("greenSoft"));

        badge = new Ellipse { Width = Portal.Metrics.BadgeDot, Height = Portal.Metrics.BadgeDot, HorizontalAlignment = HorizontalAlignment.Right,
                              VerticalAlignment = VerticalAlignment.Top,
                              Margin = new Thickness(0, Portal.Metrics.BadgeInset, Portal.Metrics.BadgeInset, 0), Visibility = Visibility.Collapsed,
                              IsHitTestVisible = false };
        badge.SetResourceReference(Shape.FillProperty, Portal.Key("flag"));

        var glyphView = PortalControls.Glyph(glyph, small ? Portal.Metrics.IconButtonSmallGlyph : Portal.Metrics.IconButtonGlyph);
        glyphView.HorizontalAlignment = HorizontalAlignment.Center;
        glyphView.VerticalAlignment = VerticalAlignment.Center;

        root = new Grid { Width = side, Height = side };
        // Children added later draw on top, so the glyph sits over every background and the badge
        // sits over the glyph.
        foreach (UIElement layer in new UIElement[] { hover, pressed, on, glyphView, badge })
            root.Children.Add(layer);
        Content = root;
        Width = side;
        Height = side;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        AutomationProperties.SetName(this, label);
        // When no tooltip is given, the accessible label is also used as the tooltip text.
        ToolTip = tooltip ?? label;
        Chrome.Setup(this, radius, Paint);
    }

    public bool IsOn
    {
        get => isOn;
        set
        {
            isOn = value;
            // While on, screen readers get "On" as the item status; otherwise the status is empty.
            AutomationProperties.SetItemStatus(this, value ? "On" : "");
            Chrome.Refresh(this);
        }
    }

    public bool Badge
    {
        get => hasBadge;
        set
        {
            hasBadge = value;
            // No Chrome.Refresh is needed here, because the dot does not depend on hover or press
            // state.
            badge.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Paint(ChromeState state)
    {
        // The foreground is set on the grid so the glyph inherits it. The on-state wins first, and
        // then Active picks ink1 over ink2.
        root.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
            Portal.Key(isOn ? "greenText" : state.Active ? "ink1" : "ink2"));
        on.Visibility = isOn ? Visibility.Visible : Visibility.Hidden;
        // While on, neither the pressed nor the hover shading shows, so only the green layer is
        // visible.
        pressed.Visibility = !isOn && state.Pressed ? Visibility.Visible : Visibility.Hidden;
        // Hover shading is visible only when the button is hovered, not pressed and not on. For
        // example, an unpressed, hovered button that is off fades to 1.
        Chrome.Fade(hover, isOn || !state.Hover || state.Pressed ? 0 : 1, state.Animate);
    }
}
