/*
 * Captures mono 16-bit audio at a given rate from a chosen capture endpoint, or from the default
 * multimedia one when the id is empty. Each recorded buffer is copied and raised as Chunk.
 * ConfigurationChanged fires when recording stops, when the default capture device changes while
 * following the default, or when the bound endpoint is removed or changes state or properties.
 * IsCurrent lets the owner decide whether to rebuild the input.
 */
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ValriNor.Platform;

internal sealed class WasapiAudioInput : IAudioInput, IAsyncDisposable {
    private readonly string selected;
    private readonly MMDeviceEnumerator devices = new();
    private readonly MMDevice? device;
    private readonly WasapiRecorder recorder;
    private readonly MMDeviceNotificationClient? notifications;
    private readonly string endpointId = "";
    /// <summary>
    /// Serialized mix format at construction, compared byte for byte later to detect a format
    /// change.
    /// </summary>
    private readonly byte[] format = Array.Empty<byte>();
    /// <summary>
    /// Continuations run asynchronously so StopAsync never resumes on the recorder's stop callback.
    /// </summary>
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string EndpointId => endpointId;
    public event Action<byte[]>? Chunk;
    public event Action? ConfigurationChanged;
    public WasapiAudioInput(string id, int rate) {
        selected = id;
        try {
            device = Resolve();
            endpointId = device.ID;
            format = ReadFormat(device);
            recorder = new WasapiRecorderBuilder().WithDevice(device).WithFormat(new WaveFormat(rate, 16, 1)).Build();
            // Copies each buffer so subscribers keep valid data after the handler returns.
            recorder.DataAvailable += (bytes, _, _, _) => Chunk?.Invoke(bytes.ToArray());
            recorder.RecordingStopped += (_, _) => { stopped.TrySetResult(); ConfigurationChanged?.Invoke(); };
            notifications = devices.CreateNotificationClient(false);
            notifications.DefaultDeviceChanged += (_, change) => {
                if (selected.Length == 0 && change.Flow == DataFlow.Capture && change.Role == Role.Multimedia) ConfigurationChanged?.Invoke();
            };
            notifications.DeviceRemoved += (_, args) => Changed(args.DeviceId);
            notifications.DeviceStateChanged += (_, args) => Changed(args.DeviceId);
            notifications.PropertyValueChanged += (_, args) => Changed(args.DeviceId);
        } catch {
            notifications?.Dispose();
            recorder?.Dispose();
            device?.Dispose();
            devices.Dispose();
            throw;
        }
    }
    private void Changed(string id) {
        if (id == endpointId) ConfigurationChanged?.Invoke();
    }
    private MMDevice Resolve() => selected.Length == 0
        ? devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
        : devices.GetDevice(selected);
    private static byte[] ReadFormat(MMDevice endpoint) {
        using var client = endpoint.CreateAudioClient();
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        client.MixFormat.Serialize(writer);
        return memory.ToArray();
    }
    public bool IsCurrent {
        get {
            // A stopped recorder is never current, whatever the device state.
            if (recorder.CaptureState is not (CaptureState.Starting or CaptureState.Capturing)) return false;
            // Resolving again catches a moved default device, not only a changed endpoint.
            using var current = Resolve();
            return current.State == DeviceState.Active && current.ID == endpointId && ReadFormat(current).SequenceEqual(format);
        }
    }
    public void Start() => recorder.StartRecording();
    public async Task StopAsync() {
        // The completion source is set once, so after a stop later waits end immediately.
        if (recorder.CaptureState == CaptureState.Stopped) return;
        recorder.StopRecording();
        // Throws TimeoutException if the stop event does not arrive within five seconds.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync() {
        // Notifications are dropped first so no change events fire during teardown.
        notifications?.Dispose();
        try {
            await recorder.DisposeAsync().ConfigureAwait(false);
        } finally {
            device?.Dispose();
            devices.Dispose();
        }
    }
}
