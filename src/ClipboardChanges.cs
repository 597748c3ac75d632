using System.Collections.Generic;

namespace ValriNor;

/// <summary>
/// WPF consumers observe clipboard changes on different runs of the Windows message loop. Track outgoing
/// writes for every consumer so each one can distinguish its own cleanup from an independent copy.
/// </summary>
public static class ClipboardChanges
{
    /// <summary>
    /// Holds the last 8 sequence numbers this process wrote. An older own write then reads as a
    /// foreign copy.
    /// </summary>
    private static readonly Queue<uint> recent = new();
    private static readonly object gate = new();

    /// <summary>
    /// Callers pass the clipboard sequence number that follows their own write.
    /// </summary>
    public static void Own(uint sequence)
    {
        lock (gate)
        {
            recent.Enqueue(sequence);
            while (recent.Count > 8) recent.Dequeue();
        }
    }

    public static bool IsOwn(uint sequence)
    {
        // A duplicate sequence simply stays listed until 8 newer writes push it out.
        lock (gate) return recent.Contains(sequence);
    }
}
