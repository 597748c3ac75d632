using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>
/// A16: screen-reader role for a named region that visually labels a container
/// (the four Bindings groups) without changing its layout — DataGrid accepts only
/// a grid peer, whose Grouping role reads odd, so the label element gets this.
/// </summary>
internal sealed class NamedGroupPeer : FrameworkElementAutomationPeer
{
    /// <summary>
    /// The control type is fixed at construction, so one peer class can serve any role the owner
    /// asks for.
    /// </summary>
    private readonly AutomationControlType _type;
    public NamedGroupPeer(FrameworkElement owner, AutomationControlType type) : base(owner)
        => _type = type;
    protected override AutomationControlType GetAutomationControlTypeCore() => _type;
    /// <summary>
    /// Reporting a control element keeps the region in the screen reader's control view, not just
    /// the raw tree.
    /// </summary>
    protected override bool IsControlElementCore() => true;
}
