/*
 * Builds a check box from a toggle: a 14-pixel rounded box holding a checkmark glyph, set beside a
 * text label, and reported to UI Automation as a check box rather than a toggle button. Paint is
 * the only code that styles the box, switching the fill, the border and the mark's visibility from
 * IsChecked.
 */
namespace ValriNor.Views;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

/// The dictionary filter checkbox: a PortalToggle with a custom checkmark, exposed to
/// UIA as a CheckBox.
public sealed class DictionaryCheckBox : PortalToggle
{
    private readonly Border box;

    private readonly FrameworkElement mark;

    public DictionaryCheckBox(string title, bool isChecked)
    {
        this.mark = PortalControls.Glyph("checkmark", 10, "onGreen", 14);
        this.box = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = this.mark,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = PortalControls.Text(title, PortalControls.Style(13), "ink2", false);
        base.Content = PortalControls.HStack(6, this.box, label);
        base.HorizontalAlignment = HorizontalAlignment.Left;
        base.IsChecked = isChecked;
        // The automation name is the bare title, so screen readers announce the label text and not
        // the composed visual content.
        AutomationProperties.SetName(this, title);
        // The control passes its Paint to Chrome.Setup, which calls it to redraw the box when its
        // state changes.
        Chrome.Setup(this, 4, _ => this.Paint());
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new CheckPeer(this);

    private void Paint()
    {
        // A null (indeterminate) state is drawn exactly like unchecked.
        var isChecked = this.IsChecked.GetValueOrDefault();
        this.box.SetResourceReference(Border.BackgroundProperty, Portal.Key(isChecked ? "green" : "card"));
        this.box.SetResourceReference(Border.BorderBrushProperty, Portal.Key(isChecked ? "green" : "lineStrong"));
        this.mark.Visibility = isChecked ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Inherits the toggle button peer's toggle behavior and only renames the control type and
    /// class to CheckBox.
    /// </summary>
    private sealed class CheckPeer : ToggleButtonAutomationPeer
    {
        public CheckPeer(DictionaryCheckBox owner)
            : base(owner)
        {
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.CheckBox;

        protected override string GetClassNameCore() => "CheckBox";
    }
}
