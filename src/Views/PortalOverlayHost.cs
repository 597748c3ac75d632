using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValriNor.Views;

/// <summary>
/// A layer above a page that presents one sheet at a time: a scrim over the covered element and a
/// centred pop surface holding the sheet. The covered element takes no pointer input while a sheet
/// is open, and Tab stays inside the sheet.
/// </summary>
public sealed class PortalOverlayHost : Grid
{
    private Action? closeCurrent;

    /// The element the open sheet covers; it stops taking pointer input while a sheet shows.
    public UIElement? Covered { get; set; }

    public PortalOverlayHost()
    {
        Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A sheet's content: title, optional lead, the body, and a footer with the secondary element on
    /// the left and the actions on the right.
    /// </summary>
    public static FrameworkElement SheetContent(string title, string? lead, UIElement body, UIElement[] actions, UIElement? secondary)
    {
        var heading = PortalControls.Text(title, Portal.SheetTitle, "ink1");
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        TextBlock? leadText = lead is null ? null : PortalControls.Text(lead, Portal.Secondary, "ink3");
        var head = PortalControls.VStack(4, heading, leadText);

        var footer = new DockPanel { LastChildFill = false };
        if (secondary is not null)
        {
            DockPanel.SetDock(secondary, Dock.Left);
            footer.Children.Add(secondary);
        }
        var buttons = PortalControls.HStack(8, actions);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        if (secondary is null && actions.Length == 0) footer.Visibility = Visibility.Collapsed;

        var content = PortalControls.VStack(16, head, body, footer);
        content.Margin = new Thickness(Portal.Metrics.SheetPadding);
        AutomationProperties.SetName(content, title);
        return content;
    }

    /// <summary>
    /// Shows the sheet, replacing any open one, and returns the action that closes it. Esc, or a
    /// click on the scrim when the sheet is not modal, closes it only while canDismiss is true.
    /// Closing calls closed once and gives focus back to where it was.
    /// </summary>
    public Action PresentSheet(FrameworkElement sheet, Func<bool> canDismiss, Action closed, bool modal, IInputElement? focus)
    {
        closeCurrent?.Invoke();
        var previousFocus = Keyboard.FocusedElement;

        var scrim = new Border();
        scrim.SetResourceReference(Border.BackgroundProperty, Portal.Key("scrim"));
        var surface = PortalControls.PopSurface(sheet, Portal.Radius.Sheet);
        surface.Width = Portal.Metrics.SheetWidth;
        surface.HorizontalAlignment = HorizontalAlignment.Center;
        surface.VerticalAlignment = VerticalAlignment.Center;
        surface.Margin = new Thickness(Portal.Metrics.SheetMargin);
        KeyboardNavigation.SetTabNavigation(surface, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(surface, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(surface, KeyboardNavigationMode.Contained);

        var open = true;
        void Close()
        {
            if (!open) return;
            open = false;
            closeCurrent = null;
            PreviewKeyDown -= OnKey;
            Children.Remove(scrim);
            Children.Remove(surface);
            if (Children.Count == 0) Visibility = Visibility.Collapsed;
            if (Covered is not null) Covered.IsHitTestVisible = true;
            closed();
            if (previousFocus is UIElement { IsVisible: true } back) PortalWindow.FocusSoon(back);
        }
        void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            if (canDismiss()) Close();
        }
        scrim.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            if (!modal && canDismiss()) Close();
        };

        Children.Add(scrim);
        Children.Add(surface);
        Visibility = Visibility.Visible;
        if (Covered is not null) Covered.IsHitTestVisible = false;
        PreviewKeyDown += OnKey;
        closeCurrent = Close;
        PortalControls.PageIn(surface);
        PortalWindow.FocusSoon(focus ?? surface);
        return Close;
    }
}
