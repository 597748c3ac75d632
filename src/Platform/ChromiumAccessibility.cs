/*
 * Decides whether a child window belongs to the foreground top-level window of a given process,
 * and requests accessibility objects for that window and its Chromium render widgets. A child in
 * the same process must be the window itself, or a descendant whose root is that window; a child
 * in another process passes only through EmbeddedRendererAllowed. Prepare requests the native
 * object model and the client object for each accepted window. It visits at most 63 children, and
 * only while the window stays foreground.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Accessibility;

namespace ValriNor.Platform;

/// <summary>
/// WebView2's accessibility bridge follows the requesting client's integrity. Accept an embedded Chromium
/// renderer only when it is a non-elevated WebView2 child inside the foreground Teams top-level window.
/// Compositor and sibling overlay windows never match.
/// </summary>
internal static class ChromiumAccessibility
{
    private delegate bool ChildWindow(nint window, nint state);

    [DllImport("oleacc.dll")] private static extern int AccessibleObjectFromWindow(
        nint window, uint id, ref Guid iid, out nint accessible);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(
        nint window, ChildWindow callback, nint state);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(
        nint window, StringBuilder name, int maximum);

    /// <summary>
    /// Compares process names, which carry no extension, ignoring case.
    /// </summary>
    internal static bool IsTeams(string app) => app.Equals("teams", StringComparison.OrdinalIgnoreCase) ||
        app.Equals("ms-teams", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Kept free of system calls so each condition is testable: the window must be the child's
    /// root, the child must be a descendant known to be non-elevated (a null result rejects), run
    /// in a process named msedgewebview2 under a Teams process, and carry one of the two Chromium
    /// class names.
    /// </summary>
    internal static bool EmbeddedRendererAllowed(string app, string renderer, string windowClass,
        nint window, nint root, bool descendant, bool? elevated) =>
        window != 0 && root == window && descendant && elevated == false && IsTeams(app) &&
        renderer.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase) &&
        (windowClass == "Chrome_RenderWidgetHostHWND" || windowClass == "Chrome_WidgetWin_1");

    /// <summary>
    /// Rejects unless the window is foreground and owned by pid and the child's process id is
    /// known.
    /// </summary>
    internal static bool OwnsWindow(nint window, uint pid, nint child)
    {
        if (window == 0 || child == 0 || Native.GetForegroundWindow() != window) return false;
        Native.GetWindowThreadProcessId(window, out var windowPid);
        Native.GetWindowThreadProcessId(child, out var childPid);
        if (windowPid != pid || childPid == 0) return false;
        bool descendant = Native.IsChild(window, child);
        nint root = Native.GetAncestor(child, 2/*GA_ROOT*/);
        if (childPid == pid) return child == window || descendant && root == window;
        // Process lookups can fail when a process exits between calls; those failures and Win32
        // errors count as not owned.
        try
        {
            var name = new StringBuilder(128);
            GetClassName(child, name, name.Capacity);
            var app = Process.GetProcessById((int)pid).ProcessName;
            var renderer = Process.GetProcessById((int)childPid).ProcessName;
            return EmbeddedRendererAllowed(app, renderer, name.ToString(), window, root, descendant, Native.Elevated(childPid));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException ||
            e is ArgumentException) { return false; }
    }

    /// <summary>Walk only the target top-level window's descendants while it is foreground.</summary>
    internal static void Prepare(nint window, uint pid)
    {
        if (Native.GetForegroundWindow() != window || Native.Elevated(pid) != false) return;
        Accessible(window);
        // Decremented before each child, so at most 63 children are handled; enumeration also
        // stops as soon as focus moves.
        int remaining = 64;
        EnumChildWindows(window, (child, _) =>
        {
            if (--remaining <= 0 || Native.GetForegroundWindow() != window) return false;
            var name = new StringBuilder(128);
            GetClassName(child, name, name.Capacity);
            if (name.ToString() == "Chrome_RenderWidgetHostHWND") Accessible(child);
            return true;
        }, 0);

        // Each handle passes OwnsWindow first. The native object model is queried as IAccessible
        // and its name read once, then the client object is requested; every returned pointer is
        // released.
        void Accessible(nint handle)
        {
            if (!OwnsWindow(window, pid, handle)) return;
            var iid = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
            AccessibleObjectFromWindow(handle, 0xFFFFFFFC/*OBJID_NATIVEOM*/, ref iid, out var accessible);
            if (accessible != 0)
            {
                object? native = null;
                try
                {
                    native = Marshal.GetObjectForIUnknown(accessible);
                    if (native is IAccessible accessibleObject) _ = accessibleObject.get_accName(0);
                }
                catch (COMException) { }
                finally
                {
                    if (native != null) Marshal.ReleaseComObject(native);
                    Marshal.Release(accessible);
                }
            }
            AccessibleObjectFromWindow(handle, 1/*OBJID_CLIENT*/, ref iid, out accessible);
            if (accessible != 0) Marshal.Release(accessible);
        }
    }
}
