using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ValriNor.Views;

/// <summary>
/// Shows one short notice at a time, centred near the bottom of the area it covers, with an
/// optional action. A notice leaves by itself after Portal.Timing.Toast seconds, or
/// ToastWithAction when it offers an action. The notice text is a polite live region.
/// </summary>
public sealed class PortalToastHost : Panel
{
    private readonly DispatcherTimer timer = new();

    public PortalToastHost()
    {
        timer.Tick += (_, _) => Dismiss();
    }

    public void Show(string message, string? actionLabel = null, Action? action = null, bool bold = false)
    {
        Dismiss();
        var text = PortalControls.Text(message, bold ? Portal.BannerTitle : Portal.Banner, "tipInk");
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        UIElement content = text;
        if (actionLabel is not null && action is not null)
        {
            var label = PortalControls.Text(actionLabel, Portal.Link, "tipInk", wrap: false);
            var button = new PortalButton { Content = label, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(button, actionLabel);
            Chrome.Setup(button, 4, state =>
            {
                label.TextDecorations = state.Hover ? TextDecorations.Underline : null;
                label.Opacity = state.Pressed ? 0.8 : 1;
            });
            button.Click += (_, _) =>
            {
                Dismiss();
                action();
            };
            content = PortalControls.HStack(14, text, button);
        }
        var toast = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(Portal.Radius.Toast),
            Padding = new Thickness(Portal.Metrics.ToastHorizontalPadding, Portal.Metrics.ToastVerticalPadding,
                Portal.Metrics.ToastHorizontalPadding, Portal.Metrics.ToastVerticalPadding),
            MaxWidth = Portal.Metrics.ToastMaxWidth,
        };
        toast.SetResourceReference(Border.BackgroundProperty, Portal.Key("tipBg"));
        // While the pointer rests on the notice it stays; it leaves once the pointer does.
        toast.MouseEnter += (_, _) => timer.Stop();
        toast.MouseLeave += (_, _) => timer.Start();
        Children.Add(toast);
        timer.Interval = TimeSpan.FromSeconds(action is null ? Portal.Timing.Toast : Portal.Timing.ToastWithAction);
        timer.Start();
    }

    public void Dismiss()
    {
        timer.Stop();
        Children.Clear();
    }

    protected override Size MeasureOverride(Size available)
    {
        // The host wants the size of its notice, so a host aligned to an edge shrinks around it.
        var size = new Size();
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(available);
            size = new Size(Math.Max(size.Width, child.DesiredSize.Width), Math.Max(size.Height, child.DesiredSize.Height));
        }
        return size;
    }

    protected override Size ArrangeOverride(Size final)
    {
        foreach (UIElement child in InternalChildren)
        {
            var size = child.DesiredSize;
            var x = Math.Max(0, (final.Width - size.Width) / 2);
            var y = Math.Max(0, final.Height - size.Height - Portal.Metrics.ToastBottom);
            child.Arrange(new Rect(new Point(x, y), size));
        }
        return final;
    }
}
