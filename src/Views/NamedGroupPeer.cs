using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ValriNor.Views;

/// <summary>
/// Screen-reader role for a named custom element, such as the dictionary grid and its
/// chips, history rows, segmented tracks and the Home insights regions: it reports the
/// control type the owner passes in, without changing its layout.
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
