using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>Text and layout pieces of the setup wizard and its language sheet.</summary>
internal static class OnboardingParts
{
    /// Wrapping text in the text family, coloured by an application brush key; live text is a
    /// polite live region, so a screen reader reads its changes.
    public static TextBlock Text(string text, double size, FontWeight weight, string brushKey, bool live = false)
    {
        var block = HubControls.Text(text, size, weight, brushKey);
        if (live) AutomationProperties.SetLiveSetting(block, AutomationLiveSetting.Polite);
        return block;
    }

    /// A row with leading at the start and trailing at the end; Children[0] and Children[1] are
    /// the two parts.
    public static Grid Spread(UIElement leading, UIElement trailing)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(leading, 0);
        Grid.SetColumn(trailing, 1);
        row.Children.Add(leading);
        row.Children.Add(trailing);
        return row;
    }

    /// Changes the text only when it differs, so a live region is not read again for nothing.
    public static void SetText(TextBlock block, string text)
    {
        if (block.Text != text) block.Text = text;
    }
}

/// <summary>
/// A checkable row of the setup wizard: a box that reads on green when checked, and the title.
/// The whole row is the hit area.
/// </summary>
internal sealed class OnboardingCheck : PortalToggle
{
    public OnboardingCheck(string title, bool isChecked, double fontSize, double verticalPadding)
    {
        IsChecked = isChecked;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var hover = new Border { CornerRadius = new CornerRadius(8), Opacity = 0, IsHitTestVisible = false };
        hover.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
        var box = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        var check = PortalControls.Glyph("checkmark", 11, "onGreen");
        check.HorizontalAlignment = HorizontalAlignment.Center;
        check.VerticalAlignment = VerticalAlignment.Center;
        box.Child = check;
        var label = HubControls.Text(title, fontSize, FontWeights.Normal, "InkBrush", false);
        var body = PortalControls.HStack(10, box, label);
        body.Margin = new Thickness(8, verticalPadding, 8, verticalPadding);
        Content = new Grid { Children = { hover, body } };
        AutomationProperties.SetName(this, title);
        Chrome.Setup(this, 8, state =>
        {
            var on = IsChecked == true;
            Chrome.Fade(hover, state.Hover ? 1 : 0, state.Animate);
            box.SetResourceReference(Border.BackgroundProperty, Portal.Key(on ? "green" : "card"));
            box.SetResourceReference(Border.BorderBrushProperty, Portal.Key(on ? "green" : "lineStrong"));
            check.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        });
    }
}
