using ValriNor.Core;
using ValriNor.Platform;
using ValriNor.Providers;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ValriNor.Views;

/// <summary>
/// Side effects a settings leaf performs on the machine. The panels decide
/// WHAT they do; this owns HOW - where each action opens or what it writes.
/// </summary>
public sealed class UiLeafActions
{
    /// <summary>
    /// Each action is an init-only delegate, so a caller can swap one when constructing this
    /// without touching the panels that invoke it.
    /// </summary>
    public Action<string> OpenUrl { get; init; } = ReleaseInfo.Open;
    /// <summary>
    /// UseShellExecute is required for an ms-settings URI; without it Process.Start looks for an
    /// executable by that name and fails.
    /// </summary>
    public Action OpenMicrophoneSettings { get; init; } = () => Process.Start(
        new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });
    public Func<bool, Task> SetStartup { get; init; } = enabled => Startup.SetAsync(enabled);
    public Func<Task<bool>> GetStartup { get; init; } = Startup.EnabledAsync;

    /// <summary>The import file picker, owned by the window.</summary>
    public Func<Window, string?> ChooseDictionaryFile { get; init; } = owner =>
    {
        // CheckFileExists makes the dialog refuse a typed name that does not exist, so a returned
        // path names an existing file at pick time.
        var dialog = new OpenFileDialog
        {
            Title = "Import dictionary terms",
            Filter = "Text files (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        // ShowDialog returns bool?; only an explicit true counts, so closing or cancelling yields
        // null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    };

    /// <summary>Confirmations. The reset one defaults to Cancel.</summary>
    public Func<string, string, bool> ConfirmReset { get; init; } = (message, title) =>
        MessageBox.Show(
            message, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
        == MessageBoxResult.OK;
    /// <summary>
    /// Unlike the reset confirmation, this one passes no default result.
    /// </summary>
    public Func<string, string, bool> Confirm { get; init; } = (message, title) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
        == MessageBoxResult.Yes;

    /// <summary>Checks a provider key. Swappable.</summary>
    public Func<KeyStore, string, string, Settings, CancellationToken, Task> VerifyProviderKey { get; init; } =
        (keys, provider, value, settings, token) =>
            new ChatClient(keys, null).ValidateKeyAsync(provider, value, settings, token);

    /// <summary>
    /// Each call builds a new capture, so the caller owns the instance it gets.
    /// </summary>
    public Func<IAudioCapture> CreateMicrophone { get; init; } = () => new AudioCapture();

    /// <summary>Ends the app's one process.</summary>
    public Action Shutdown { get; init; } = () => Application.Current.Shutdown();
}
