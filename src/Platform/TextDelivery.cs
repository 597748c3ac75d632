using System.Windows.Automation;
using ValriNor.Core;
using WinForms = System.Windows.Forms;

namespace ValriNor.Platform;

/// <summary>
/// Describes the focused field at capture time; Error carries why it could not be used, and the
/// optional fields default to empty or zero when unread.
/// </summary>
public sealed record FocusTarget(nint Window, uint ProcessId, string Identity, string App, AppCategory Category,
    bool Secure, bool Editable, int ActionVersion, string Error,
    string AutomationId = "", string? SelectionSignature = null, string? PrecedingText = null,
    string? FollowingText = null, int SelectionLength = 0, bool Chromium = false, uint FieldProcessId = 0);
/// <summary>
/// Refusal defaults to CopyOnly; After holds the focus seen after delivery when it was read.
/// </summary>
public sealed record DeliveryResult(bool Submitted, string Message, FocusTarget? After = null, DeliveryRefusal Refusal = DeliveryRefusal.CopyOnly);
