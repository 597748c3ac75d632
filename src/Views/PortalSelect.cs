/*
 * Shows the current choice as a button face and opens a ContextMenu of options when clicked, when
 * F4 or Alt+Down is pressed, or through automation. The menu is created once, then cleared and
 * refilled before each opening so its check mark follows the current value. Picking an entry
 * assigns SelectedValue, which updates the face text and item status and raises SelectionChanged.
 * A nested automation peer reports the control as a read-only combo box whose expand state mirrors
 * the menu.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValriNor.Views;

/// <summary>
/// Value is matched with Equals against the current selection; Title is what the face and menu
/// show.
/// </summary>
public sealed record SelectOption(object Value, string Title);

/// <summary>
/// A popup selector whose closed face is the selected value, with a chevron beside it.
///
/// <para>
/// The list is WPF's native <c>ContextMenu</c>, so arrow keys, focus return and screen reader
/// support are the platform's own popup behaviour. F4 or Alt+Down opens it.
/// </para>
/// </summary>
public sealed class PortalSelect : PortalButton
{
    private readonly List<SelectOption> options;
    private readonly TextBlock value;
    private readonly Border stroke;
    private readonly Border tint;
    private ContextMenu? menu;
    private object? selected;

    public event Action<object?>? SelectionChanged;

    /// <param name="narrow">Use the smaller minimum width.</param>
    /// <param name="capsule">Draw as a filled capsule whose width follows its value.</param>
    public PortalSelect(string label, IEnumerable<SelectOption> options, object? selected,
        bool narrow = false, bool capsule = false)
    {
        // The options are copied once, so later changes to the source sequence do not appear in
        // the menu.
        this.options = options.ToList();
        this.selected = selected;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        var face = new Grid();
        Ink(face);

        if (capsule)
        {
            // A 30pt height with a 15pt radius makes the ends fully round.
            var capsuleHeight = 30d;
            var corner = capsuleHeight / 2;
            var capsuleFill = new Border { CornerRadius = new CornerRadius(corner) };
            capsuleFill.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
            tint = new Border { CornerRadius = new CornerRadius(corner), Opacity = 0 };
            tint.SetResourceReference(Border.BackgroundProperty, Portal.Key("hover"));
            stroke = new Border
            {
                CornerRadius = new CornerRadius(corner),
                BorderThickness = new Thickness(1)
            };
            stroke.SetResourceReference(Border.BorderBrushProperty, Portal.Key("lineStrong"));
            value = PortalControls.TextLabel("", PortalControls.Style(13, FontWeights.Medium), false);
            var content = PortalControls.HStack(5, new UIElement[] { value, PortalControls.Glyph("chevron.down", 9.5, "ink3", 13, 0) });
            content.Margin = new Thickness(12, 0, 10, 0);
            face.Children.Add(capsuleFill);
            face.Children.Add(tint);
            face.Children.Add(stroke);
            face.Children.Add(content);
            Height = capsuleHeight;
            // The hover tint fades in while the control is active instead of changing the stroke.
            Chrome.Setup(this, Chrome.Capsule,
                state => Chrome.Fade(tint, state.Active ? 1 : 0, state.Animate, Portal.Timing.Hover),
                Portal.Metrics.DisabledOpacity);
        }
        else
        {
            var radius = Portal.Radius.PillSelect;
            stroke = new StrokedBorder { CornerRadius = new CornerRadius(radius), BorderThickness = new Thickness(1) };
            stroke.SetResourceReference(Border.BackgroundProperty, Portal.Key("card"));
            value = PortalControls.TextLabel("", PortalControls.Style(13.5, FontWeights.Normal), false);
            value.Margin = new Thickness(Portal.Metrics.SelectLeadingPadding, 0, Portal.Metrics.SelectTrailingPadding, 0);
            value.VerticalAlignment = VerticalAlignment.Center;
            var chevron = PortalControls.Glyph("chevron.down", 10, "ink3", Portal.Metrics.SelectChevron, 0);
            chevron.HorizontalAlignment = HorizontalAlignment.Right;
            chevron.Margin = new Thickness(0, 0, Portal.Metrics.SelectChevronInset, 0);
            face.Children.Add(stroke);
            face.Children.Add(value);
            face.Children.Add(chevron);
            Height = Portal.Metrics.SelectHeight;
            MinWidth = narrow ? Portal.Metrics.SelectNarrowMinWidth : Portal.Metrics.SelectMinWidth;
            // The square-cornered variant signals hover by darkening the stroke instead of fading
            // a tint.
            Chrome.Setup(this, radius,
                state => stroke.SetResourceReference(Border.BorderBrushProperty, Portal.Key(state.Hover ? "ink4" : "lineStrong")),
                Portal.Metrics.DisabledOpacity);
            MinWidth = narrow ? Portal.Metrics.SelectNarrowMinWidth : Portal.Metrics.SelectMinWidth;
        }

        Content = face;
        AutomationProperties.SetName(this, label);
        ToolTip = capsule ? label : null;
        // Fills the face from the initial selection; a value not found among the options shows
        // empty text.
        Sync();
    }

    private static void Ink(FrameworkElement element) => element.SetResourceReference(TextElement.ForegroundProperty, Portal.Key("ink1"));

    public object? SelectedValue
    {
        get => selected;
        set
        {
            // Assigning an equal value does nothing, so SelectionChanged fires only on a real
            // change.
            if (Equals(selected, value)) return;
            selected = value;
            Sync();
            SelectionChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// The first option whose Value equals the selection wins; no match gives "".
    /// </summary>
    public string SelectedTitle => options.FirstOrDefault(o => Equals(o.Value, selected))?.Title ?? "";

    private void Sync()
    {
        value.Text = SelectedTitle;
        // The title is also published as item status, so screen readers hear the current choice.
        AutomationProperties.SetItemStatus(this, SelectedTitle);
    }

    protected override void OnClick()
    {
        base.OnClick();
        OpenMenu();
    }

    /// <summary>
    /// When Alt is held, WPF reports Key.System and puts the real key in SystemKey, which is why
    /// Alt+Down is tested through SystemKey.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // F4 or Alt+Down opens the list, as on a combo box.
        if (e.Key == Key.F4 || (e.SystemKey == Key.Down && Keyboard.Modifiers == ModifierKeys.Alt))
        {
            OpenMenu();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    public void OpenMenu()
    {
        // Refilling before each opening keeps the checked entry in step with the current
        // selection.
        var choices = Menu();
        Fill(choices);
        choices.PlacementTarget = this;
        choices.IsOpen = true;
    }

    private ContextMenu Menu()
    {
        // The menu is built once and reused.
        if (menu is not null) return menu;
        menu = new ContextMenu
        {
            Placement = PlacementMode.Bottom,
            HorizontalOffset = -(12),
            VerticalOffset = 0
        };
        // Focus moves to the checked entry so arrow keys start from the current choice.
        menu.Opened += (_, _) =>
        {
            foreach (var entry in menu.Items.OfType<MenuItem>())
                if (entry.IsChecked)
                {
                    entry.Focus();
                    return;
                }
        };
        // Assigning it as ContextMenu also lets a right-click open it, and the opening hook
        // refills it on that path too.
        ContextMenu = menu;
        ContextMenuOpening += (_, _) => Fill(menu);
        return menu;
    }

    private void Fill(ContextMenu choices)
    {
        choices.Items.Clear();
        foreach (var option in options)
        {
            // Each entry's action assigns its option's value, which goes through the SelectedValue
            // setter and its change check.
            choices.Items.Add(PortalControls.MenuEntry(option.Title, () => SelectedValue = option.Value, null, false,
                Equals(option.Value, selected), true));
        }
    }

    /// <summary>Closes the list from code.</summary>
    public void CloseMenu()
    {
        // Does nothing if the menu was never created.
        if (menu is not null) menu.IsOpen = false;
    }

    /// <summary>
    /// Reads false before the menu has first been built.
    /// </summary>
    internal bool MenuOpen => menu?.IsOpen ?? false;

    /// <summary>Exposes the select as a combo box with a value and expand/collapse, so screen
    /// readers announce it as a choice rather than a plain button.</summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new SelectPeer(this);

    /// <summary>A combo box peer whose value is the selected option's title.</summary>
    private sealed class SelectPeer : ButtonAutomationPeer, IValueProvider, IExpandCollapseProvider
    {
        public SelectPeer(PortalSelect owner) : base(owner) { }
        private PortalSelect Select => (PortalSelect)Owner;

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.ComboBox;
        protected override string GetClassNameCore() => "ComboBox";

        /// <summary>
        /// The peer answers the Value and ExpandCollapse patterns itself and leaves the rest to the
        /// button peer.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern)
            => pattern is PatternInterface.Value or PatternInterface.ExpandCollapse ? this : base.GetPattern(pattern);

        public string Value => Select.SelectedTitle;
        public bool IsReadOnly => true;
        /// <summary>
        /// The value is read-only to automation; a choice can be made only through the menu.
        /// </summary>
        public void SetValue(string value) => throw new InvalidOperationException("Choose an option from the menu.");

        public ExpandCollapseState ExpandCollapseState => Select.MenuOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        public void Expand() => Select.OpenMenu();
        public void Collapse() => Select.CloseMenu();
    }
}
