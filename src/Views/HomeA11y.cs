using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValriNor.Views;

/// <summary>
/// Gives a face's visual child its own accessibility identity: a role, a name and an
/// optional automation id, announced as a group unless told otherwise.
/// A one-child Grid inherits the child's size and pointer behaviour, and the child's
/// own stretch and margin are handed up to this wrapper — a plain face that
/// stretched would fill the face's whole arrange slot and move its pressable
/// region off the painted shape.
/// </summary>
internal sealed class HomeA11y : Grid
{
    public HomeA11y() { }

    public HomeA11y(UIElement child, string name, string? id = null, AutomationControlType type = AutomationControlType.Group, bool hideChildren = false)
    {
        Children.Add(child);
        Type = type;
        HideChildren = hideChildren;
        AutomationProperties.SetName(this, name);
        if (id != null) AutomationProperties.SetAutomationId(this, id);
        if (child is FrameworkElement element)
        {
            // The child's margin moves up to the wrapper so the spacing is applied once, outside
            // the accessible bounds, and the child fills the wrapper exactly.
            Margin = element.Margin;
            element.Margin = new(0);
            HorizontalAlignment = element.HorizontalAlignment;
            VerticalAlignment = element.VerticalAlignment;
        }
    }

    public AutomationControlType Type { get; init; } = AutomationControlType.Group;
    /// <summary>Some faces are visual compositions whose internals are noise to a screen reader.</summary>
    public bool HideChildren { get; init; }
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>
    /// True when node sits anywhere below ancestor. Text elements such as a Run have no visual
    /// parent, so their logical parent is followed instead.
    /// </summary>
    public static bool IsDescendant(DependencyObject node, DependencyObject ancestor)
    {
        for (var up = Parent(node); up != null; up = Parent(up))
            if (ReferenceEquals(up, ancestor)) return true;
        return false;

        static DependencyObject? Parent(DependencyObject child) =>
            child is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
    }

    /// <summary>The role and membership are the whole content of this wrapper.</summary>
    private sealed class Peer(HomeA11y owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => owner.Type;
        /// <summary>
        /// A null child list makes the wrapper a leaf in the automation tree, so only its own name
        /// and role are announced.
        /// </summary>
        protected override List<AutomationPeer>? GetChildrenCore() => owner.HideChildren ? null : base.GetChildrenCore();
        /// <summary>
        /// Forcing a control element keeps the wrapper in the control view even when it has no
        /// interactive content.
        /// </summary>
        protected override bool IsControlElementCore() => true;
    }
}
