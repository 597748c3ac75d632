/*
 * Finds another local, active capture endpoint to fall back to when one fails. Find runs FindAsync
 * synchronously under a two-second timeout. FindAsync walks the audio-capture devices and maps
 * each to an endpoint id through its device instance id, then checks the local-machine container
 * flag. It then reads state and form factor through NAudio and lets Eligible decide, returning the
 * first match or null.
 */
using Windows.Devices.Enumeration;

namespace ValriNor.Platform;

static class  MicrophoneFallback
{
    const string LocalMachine = "System.Devices.InLocalMachineContainer";
    const string Instance = "System.Devices.DeviceInstanceId";

    /// <summary>
    /// A null localMachine or formFactor fails, and a null failing id excludes nothing.
    /// </summary>
    internal static bool Eligible(string id, string? failing, bool enabled, bool? localMachine, uint? formFactor)
        => enabled && localMachine == true && formFactor == 4 && id.Length > 0
           && !id.Equals(failing, StringComparison.OrdinalIgnoreCase);

    internal static string? Find(string? failing)
    {
        // GetResult rethrows the original exception, so the filter sees it directly; exception
        // types not listed still propagate.
        try { using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2)); return FindAsync(failing, cancel.Token).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is OperationCanceledException or System.Runtime.InteropServices.COMException
                                    or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        { return null; }
    }

    static async Task<string?> FindAsync(string? failing, CancellationToken token)
    {
        var candidates = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture).AsTask(token).ConfigureAwait(false);
        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        if (string.IsNullOrEmpty(failing))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Multimedia);
            // With no failing id given, the current default multimedia capture endpoint is the one
            // excluded.
            failing = defaultDevice.ID;
        }
        foreach (var candidate in candidates.Take(128))
        {
            token.ThrowIfCancellationRequested();
            if (!candidate.IsEnabled) continue;
            var enriched = await DeviceInformation.CreateFromIdAsync(candidate.Id, [Instance]).AsTask(token).ConfigureAwait(false);
            if (enriched.Properties.GetValueOrDefault(Instance) is not string deviceInterface ||
                !deviceInterface.StartsWith(@"SWD\MMDEVAPI\", StringComparison.OrdinalIgnoreCase)) continue;
            // Example: an instance id SWD\MMDEVAPI\xyz yields the endpoint id xyz that GetDevice
            // accepts.
            var id = deviceInterface[@"SWD\MMDEVAPI\".Length..];
            if (id.Equals(failing, StringComparison.OrdinalIgnoreCase)) continue;
            var meta = await DeviceInformation.CreateFromIdAsync(deviceInterface, [LocalMachine], DeviceInformationKind.Device).AsTask(token).ConfigureAwait(false);
            if (meta.Properties.GetValueOrDefault(LocalMachine) is not true) continue;
            using var device = enumerator.GetDevice(id);
            uint formFactorValue = 0;
            uint? formFactor = device.Properties.TryGetValue(NAudio.CoreAudioApi.PropertyKeys.PKEY_AudioEndpoint_FormFactor, out formFactorValue) ? formFactorValue : null;
            // Local-machine is passed as true because the container check above has already
            // skipped other devices.
            if (Eligible(id, failing, device.State == NAudio.CoreAudioApi.DeviceState.Active, true, formFactor)) return id;
        }
        return null;
    }
}
