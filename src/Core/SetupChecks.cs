/*
 * Each check stores a text key made from the settings it passed with. A check holds only while the
 * current settings give the same key, and the interrupt methods clear it outright.
 */
namespace ValriNor.Core;

/// <summary>Has each part of the setup been shown to work. Any settings change that could break a part forgets it.</summary>
public sealed class SetupChecks
{
    private string? microphone;
    private string? shortcut;
    private string? practicedMicrophone;
    private string? practicedShortcut;

    public int ShortcutVersion { get; private set; }

    /// <summary>
    /// Practice covered both parts, so interrupting either one forgets it too.
    /// </summary>
    public void InterruptMicrophone() { microphone = null; practicedMicrophone = practicedShortcut = null; }

    public void InterruptShortcut()
    {
        // Counts interruptions, so it changes even when the shortcut settings stay the same.
        ShortcutVersion++;
        shortcut = null;
        practicedMicrophone = practicedShortcut = null;
    }

    private static string Shortcut(Settings cfg) => cfg.ShortcutLabel + "|" + cfg.HoldToTalkOnly;
    private static string Microphone(Settings cfg) => cfg.MicrophoneId + "|" + cfg.SampleRate;

    public void HeardSound(Settings cfg) => microphone = Microphone(cfg);

    public void UsedShortcut(Settings cfg) => shortcut = Shortcut(cfg);

    public void TypedPractice(Settings cfg)
    {
        practicedMicrophone = Microphone(cfg);
        practicedShortcut = Shortcut(cfg);
    }

    /// <summary>
    /// Only practicedMicrophone needs a null check. TypedPractice sets both practice keys and every
    /// interrupt clears both, so they are null together.
    /// </summary>
    public bool PracticePassed(Settings cfg) => practicedMicrophone != null && practicedMicrophone == Microphone(cfg) && practicedShortcut == Shortcut(cfg);

    public bool MicrophonePassed(Settings cfg) => microphone != null && microphone == Microphone(cfg);

    public bool ShortcutPassed(Settings cfg) => shortcut != null && shortcut == Shortcut(cfg);

    public bool Ready(Settings cfg) => MicrophonePassed(cfg) && ShortcutPassed(cfg) && PracticePassed(cfg);
}
