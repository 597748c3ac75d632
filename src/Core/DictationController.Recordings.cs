using System.IO;
using ValriNor.Providers;

namespace ValriNor.Core;

public sealed partial class DictationController
{
    /// <summary>Raised whenever the saved recordings change: one is made, delivered, kept, cancelled, retried or discarded.</summary>
    public event Action? RecordingsChanged;

    /// <summary>
    /// A dictation can reach its provider: a saved key for the chosen transcription provider, or a
    /// signed-in account when the account connection is chosen (as StartAsync checks).
    /// </summary>
    public bool ConnectionConfigured => settings.UsePersonalKeys
        ? keys.Get(settings.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai").Length > 0
        : new ExpertiseAccount(keys).SignedIn;

    /// <summary>
    /// The speaking keys were changed from a new profile's hold-to-speak Ctrl + Windows; the hold
    /// switch stays locked until Home's reset puts them back.
    /// </summary>
    public bool HasConfiguredShortcut => settings.ShortcutKeyCustom;

    /// <summary>
    /// Translation shares the dictation keys (double-press, or the number keys during a translation);
    /// the settings hold no separate translation shortcut.
    /// </summary>
    public bool HasSeparateTranslationShortcut => false;

    /// <summary>
    /// After a retry that failed, the saved recordings stay as they are once no recovery or
    /// dictation is running any more, so the page may be rebuilt from them.
    /// </summary>
    public bool HasStableTranscriptionRetryState(string failure) =>
        !string.IsNullOrWhiteSpace(failure) && recovery is null && !HasDictationWork;

    /// <summary>Clears a "Needs attention" status after the user fixed its cause (a saved key), unless work is running.</summary>
    public void ClearStatus()
    {
        if (!IsBusy && State == "Needs attention") SetState("Ready to dictate", "");
    }

    /// <summary>
    /// Applies the current settings to the providers again and, when asked, restarts the keyboard
    /// listener.
    /// </summary>
    public void ApplyAndRestart(bool shortcutRestart = false)
    {
        RetryProviders();
        if (shortcutRestart) Shortcuts.Reconnect();
        Changed?.Invoke();
    }

    /// <summary>
    /// Retries a saved recording through RecoverAsync: the one given, else the recording just
    /// cancelled, else the newest saved one. True when its text is ready.
    /// </summary>
    public async Task<bool> RetryAsync(bool fromKeyboard, string? path = null)
    {
        path ??= CancelledRecordingPath ?? RecordingArchive.List(storage).FirstOrDefault();
        if (path is null) return false;
        // The failure card of this recording, when it is all that is left, goes as a dismiss would
        // take it, so the retry it points to isn't refused behind it.
        if (jobs.Count == 1 && jobs.Values.First() is { ErrorMessage: not null, PendingSince: not null, Cancelled: false } failed &&
            failed.Archive.DirectoryPath == path) { Remove(failed); LastText = outcomeText; }
        // fromKeyboard is the caller's keyboard focus; the result shows on the status line and
        // overlay card either way.
        // The recording is closed again once recovery returns, so the list is refreshed after it.
        try
        {
            if (path == CancelledRecordingPath) await RecoverCancelledAsync();
            else await RecoverAsync(path);
        }
        finally { RecordingsChanged?.Invoke(); }
        return State == "Your text is ready";
    }

    public void DiscardDiagnosticsRecording(string path)
    {
        RecordingArchive.Delete(path);
        if (CancelledRecordingPath == path) CancelledRecordingPath = null;
        RecordingsChanged?.Invoke();
    }

    /// <summary>
    /// Plays a cue ("start", "stop", "cancel") from Sounds/minimal-*.wav beside the program when
    /// sound cues are on. A missing or unplayable file is silent.
    /// </summary>
    private void Sound(string cue)
    {
        if (!settings.SoundCues) return;
        try { playCue(Path.Combine(AppContext.BaseDirectory, "Sounds", "minimal-" + cue + ".wav")); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException) { }
    }

    /// <summary>
    /// Finishes a stopped job: waits for its transcript, cleans it up (the early clean-up's result
    /// when it still holds, else TextPipeline), stores the result with the recording, notes the
    /// outcome and hands the job to the delivery queue. A failure keeps the recording for retry and
    /// shows an error card.
    /// </summary>
    private async Task FinishAsync(Job job, Exception? captureFailure)
    {
        var manifest = job.Archive.Manifest;
        RewriteResult? result = null;
        Exception? failure = null;
        try
        {
            var raw = await job.Transcript!;
            if (captureFailure is not null) throw captureFailure;
            job.Raw = raw;
            // An empty transcript comes back from the pipeline as empty text.
            void Status(string state) { if (DisplaysProgress(job)) SetState(state); }
            result = (job.Early is { } early ? await early.FinalizeAsync(raw, job.Cancellation.Token) : null)
                ?? await pipeline.ProcessAsync(raw, manifest.Settings, job.Target.Category, manifest.Translation, Status, job.Cancellation.Token, true, job.CleanupPrecedingText);
        }
        catch (Exception ex) when (!job.Cancelled) { failure = captureFailure ?? ex; }
        catch (Exception) { }
        finally
        {
            if (job.Early is not null) await job.Early.DisposeAsync();
            job.Processing.Stop();
        }
        // A cancelled job was already taken out by CancelJob; its archive is closed here so the
        // recording can be recovered.
        if (job.Cancelled) { job.Archive.Dispose(); RecordingsChanged?.Invoke(); return; }
        if (failure is not null || result is null)
        {
            manifest.Error = "Dictation failed; retry available";
            try { job.Archive.Checkpoint(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The archive is closed at once so Retry can reopen the recording while the card shows
            // (RetryAsync takes the card away first).
            job.Archive.Dispose();
            job.ErrorMessage = SafeMessage(failure ?? new InvalidOperationException());
            job.Ready = true;
            NoteOutcome(job, null);
            QueueCopy(job, "Open Home to retry it.");
            RecordingsChanged?.Invoke();
            await DrainAsync();
            return;
        }
        job.Text = result.Text;
        job.Note = result.Note;
        manifest.Result = result.Text;
        manifest.RewriteIncomplete = result.RequiresRecovery;
        manifest.Error = result.RequiresRecovery ? "Rewrite provider failed; retry available" : null;
        var empty = string.IsNullOrWhiteSpace(result.Text);
        try
        {
            // An empty transcript of audible speech is kept for 24 hours so it can be retried;
            // silence has nothing to retry.
            if (empty && job.Silence.Statistics(job.AudioSession).AudibleMilliseconds > 0) job.Archive.KeepAfterEmptyResult(DateTimeOffset.UtcNow);
            else job.Archive.Checkpoint();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notice?.Invoke(SafeMessage(ex)); }
        job.Ready = true;
        NoteOutcome(job, job.Text);
        if (empty) BriefNotice?.Invoke(EmptyResultNotice);
        if (result.RequiresRecovery) RecordingsChanged?.Invoke();
        await DrainAsync();
    }
}
