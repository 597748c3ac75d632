/*
 * Builds a navigation row as a grid that holds a hover fill, a selected fill and a docked row of
 * glyph, optional hint and label. Paint is handed to Chrome.Setup and reads IsSelected and the
 * ChromeState. From these it picks which fill shows, sets the glyph and label colours, and fades
 * the hint in on hover or focus.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>Navigation list item: selected rather than checked. Selection is soft green;
/// hint text fades in on hover or focus beside the label.</summary>
public sealed class PortalNavItem : PortalListItem
{
    private readonly Border hover, selected;
    private readonly FrameworkElement glyph;
    private readonly TextBlock label, hint;

    public PortalNavItem(string glyphName, string title, string? hint = null)
    {
        const double radius = Portal.Radius.Nav;
        hover = new Border { CornerRadius = new CornerRadius(radius), Opacity = 0 };
        hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));

        selected = new Border { CornerRadius = new CornerRadius(radius), Visibility = Visibility.Hidden };
        selected.SetResourceReference(Border.BackgroundProperty, Portal.Key("greenSel"));

        glyph = PortalControls.Glyph(glyphName, 15, boxHeight: 20, boxWidth: Portal.Metrics.NavGlyph);
        label = PortalControls.TextLabel(title, Portal.NavLabel);

        var content = new DockPanel { Margin = new Thickness(Portal.Metrics.NavItemPadding, 0, Portal.Metrics.NavItemPadding, 0), LastChildFill = true };
        DockPanel.SetDock(glyph, Dock.Left);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(glyph);
        // The hint is docked right and added before the label. With LastChildFill, the label, as
        // the last child, takes the remaining width. If the hint were added after the label, the
        // hint would become the filling child.
        if (hint != null)
        {
            // The hint starts invisible. The hint field stays null when no hint is given, and
            // Paint checks for that.
            this.hint = PortalControls.Text(hint, PortalControls.Style(11.5, FontWeights.Normal), "ink4");
            this.hint.Opacity = 0;
            DockPanel.SetDock(this.hint, Dock.Right);
            this.hint.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(this.hint);
        }
        label.Margin = new Thickness(Portal.Metrics.NavItemGap, 0, 0, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);

        var root = new Grid { Height = Portal.Metrics.NavItemHeight };
        root.Children.Add(hover);
        root.Children.Add(selected);
        root.Children.Add(content);

        Content = root;
        Height = Portal.Metrics.NavItemHeight;
        AutomationProperties.SetName(this, title);
        Chrome.Setup(this, radius, Paint);
    }

    private void Paint(ChromeState state)
    {
        selected.Visibility = IsSelected ? Visibility.Visible : Visibility.Hidden;
        // The hover fill is suppressed on the selected row, so the green selection is shown on its
        // own.
        Chrome.Fade(hover, IsSelected || !state.Hover ? 0 : 1, state.Animate);
        // Glyph colour ranks selected (greenText) over hovered (ink2) over idle (ink3). The label
        // only distinguishes ink1, for selected or hovered, from ink2.
        glyph.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty,
            Portal.Key(IsSelected ? "greenText" : state.Hover ? "ink2" : "ink3"));
        label.SetResourceReference(TextBlock.ForegroundProperty,
            Portal.Key(IsSelected || state.Hover ? "ink1" : "ink2"));
        if (hint != null)
            Chrome.Fade(hint, state.Hover || state.Focused ? 1 : 0, state.Animate);
    }
}
