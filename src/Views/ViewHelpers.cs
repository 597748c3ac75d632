using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValriNor.Views;

/// <summary>Window-level helpers shared by the hub's pages.</summary>
public static class PortalWindow
{
    /// Moves keyboard focus to the element once pending layout has run, so an element that was
    /// just added or rebuilt can take it.
    public static void FocusSoon(IInputElement element) =>
        ((element as DispatcherObject)?.Dispatcher ?? Dispatcher.CurrentDispatcher).BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (element is UIElement { IsVisible: false }) return;
            Keyboard.Focus(element);
        });
}

/// <summary>Tooltips set the same way everywhere.</summary>
public static class AppTips
{
    /// Sets the element's tooltip; empty text removes it.
    public static void Set(FrameworkElement element, string? text) =>
        element.ToolTip = string.IsNullOrEmpty(text) ? null : text;
}

/// <summary>Small builder helpers.</summary>
public static class Chains
{
    /// Runs the action on the value and returns the value, so a new element can be set up inline.
    public static T Chain<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }

    /// Makes a row of keys a reset control: the row takes the hover colour under the pointer, and
    /// a click runs reset.
    public static void AddResetColour(Panel keys, Action reset)
    {
        keys.Background = System.Windows.Media.Brushes.Transparent;
        keys.Cursor = Cursors.Hand;
        AppTips.Set(keys, "Reset to the default shortcut");
        keys.MouseEnter += (_, _) => keys.SetResourceReference(Panel.BackgroundProperty, Portal.Key("hover"));
        keys.MouseLeave += (_, _) => keys.Background = System.Windows.Media.Brushes.Transparent;
        keys.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            reset();
        };
    }
}
