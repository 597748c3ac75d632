/*
 * Declares option enums for control size, hub and pill kinds and height modes, plus a refresh
 * interface.
 */
using System.Windows;

namespace ValriNor.Views;

public enum ControlSize
{
    Regular,
    Small
}

public enum HubKind
{
    Primary,
    Secondary,
    Ghost,
    Danger
}

public enum PillKind
{
    Green,
    Soft,
    Ghost,
    Danger
}

public enum WholeHeight
{
    None,
    Round,
    Floor
}

public interface IPortalRefresh
{
    void Refresh();
}
