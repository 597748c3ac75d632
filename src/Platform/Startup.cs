/*
 * Turns launch at sign-in on or off and reports whether it is on, choosing the mechanism on every
 * call by whether the process has a package identity. Unpackaged runs use a value under the
 * current user's Run registry key, while packaged runs use the StartupTask.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValriNor.Platform;

public static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, System.Text.StringBuilder? name);
    public static bool IsPackaged
    {
        get
        {
            // Native call — no WinRT type reference, so this probe cannot
            // assembly-load-fault on packaged or unpackaged builds.
            uint length = 0;
            // The zero-length buffer only asks whether a package name exists, so any result other
            // than this one counts as packaged.
            return GetCurrentPackageFullName(ref length, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
        }
    }

    public static async Task<bool> EnabledAsync()
    {
        if (!IsPackaged)
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key or a value that is not a string both read as disabled.
            return key?.GetValue("ValriNor") is string;
        }
        var task = await Windows.ApplicationModel.StartupTask.GetAsync("ValriNorStartup");
        return task.State is Windows.ApplicationModel.StartupTaskState.Enabled
            or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
    }

    public static async Task SetAsync(bool enabled)
    {
        if (!IsPackaged)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                var path = Environment.ProcessPath ?? throw new InvalidOperationException("The app location could not be determined.");
                // Any process path not ending in ValriNor.exe is refused, so the Run value only
                // ever points at that executable.
                if (!path.EndsWith("ValriNor.exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Launch the installed app to enable startup.");
                // The path is quoted so that spaces in it survive the command line.
                key.SetValue("ValriNor", $"\"{path}\" --background");
            }
            else key.DeleteValue("ValriNor", false);
            return;
        }
        var task = await Windows.ApplicationModel.StartupTask.GetAsync("ValriNorStartup");
        if (enabled)
        {
            var state = await task.RequestEnableAsync();
            // The request can still come back disabled when the user or policy has turned the task
            // off, and that is reported as an error.
            if (state is not (Windows.ApplicationModel.StartupTaskState.Enabled or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy))
                throw new InvalidOperationException("Startup is disabled by Windows or your organization. You can manage it in Windows Settings → Apps → Startup.");
        }
        else task.Disable();
    }
}
