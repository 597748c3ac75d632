/*
 * Reports network availability to the callback once with the current state on Start, then on each
 * change until Dispose unsubscribes; repeated Start or Dispose calls do nothing.
 */
using System.Net.NetworkInformation;
using System.Text.Json;

namespace ValriNor.Platform;

public sealed class WindowsNetworkPath(Action<bool> changed) : IDisposable {
    private bool started;
    public void Start() {
        if (started) return;
        started = true;
        NetworkChange.NetworkAvailabilityChanged += Available;
        changed(NetworkInterface.GetIsNetworkAvailable());
    }
    private void Available(object? sender, NetworkAvailabilityEventArgs args) => changed(args.IsAvailable);
    public void Dispose() {
        if (!started) return;
        started = false;
        NetworkChange.NetworkAvailabilityChanged -= Available;
    }
}
