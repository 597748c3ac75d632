/*
 * Runs each dictation from shortcut press to inserted text. Every recording becomes a Job keyed by
 * an increasing order number. Microphone chunks are appended to an on-disk archive and written
 * into a bounded channel that the transcriber reads. Start, stop, warm-capture closing and
 * cancelled stops take turns on the transition semaphore. A 250 ms dispatcher timer enforces
 * silence and length limits, drains finished jobs through the DeliveryOrder policy, and retries
 * insertion when the user returns to the original app. Jobs that cannot be typed become copy
 * cards, shown one at a time. Capture level, notice, interruption and failure callbacks and
 * transcription progress are marshalled to the dispatcher before they touch controller state.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows.Threading;
using ValriNor.Platform;
using ValriNor.Providers;
using Native = ValriNor.Platform.Native;

namespace ValriNor.Core;

public sealed partial class DictationController : IAsyncDisposable
{
    /// <summary>
    /// Per-recording state that lives from StartAsync until Complete, CancelJob or disposal removes
    /// it from the jobs map. Order is the key in that map and decides delivery order.
    /// </summary>
    sealed class Job(RecordingArchive archive, FocusTarget target, long order)
    {
        public RecordingArchive Archive = archive;
        public FocusTarget Target = target;
        public long Order = order;
        /// <summary>
        /// Compared with Setup.ShortcutVersion in ReportDelivery: PracticeDelivered fires only if
        /// the setup shortcut has not changed since this job started.
        /// </summary>
        public int SetupShortcutVersion;
        /// <summary>
        /// ShortcutPress and StopPress hold the shortcutPress numbers that started and stopped this
        /// job. CancelShortcutGesture matches them to find the job the cancelled press belongs to.
        /// </summary>
        public int ShortcutPress;
        public int StopPress;
        /// <summary>
        /// Cancelled by CancelJob, by disposal, and by StopAsync when FinishCapture fails. Its
        /// token is handed to the transcriber, early cleanup and every InsertAsync for this job.
        /// </summary>
        public CancellationTokenSource Cancellation = new();
        /// <summary>
        /// Holds at most 500 chunks for a single writer (CaptureChunk) and a single reader (the
        /// transcriber). CaptureChunk uses TryWrite, which returns false when the channel is full
        /// or completed rather than waiting.
        /// </summary>
        public Channel<byte[]> Audio = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(500) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
        /// <summary>
        /// Set by StartAsync to the transcriber run. StopCancelledAsync awaits it before disposing
        /// the archive.
        /// </summary>
        public Task<string>? Transcript;
        /// <summary>
        /// Completed by FinishAndReleaseAsync after FinishAsync returns. CancelJob stores it in
        /// cancelledCapture so recovery of a cancelled job waits for processing to end.
        /// </summary>
        public Task? Finishing;
        public IAudioCapture? Capture;
        /// <summary>
        /// Each handler is kept so ReleaseCaptureAsync can unsubscribe exactly the delegates that
        /// StartAsync subscribed.
        /// </summary>
        public Action<byte[]>? CaptureChunk;
        public Action<float>? CaptureLevel;
        public Action<string>? CaptureInterrupted;
        public Action<string>? CaptureNotice;
        public Action<Exception>? CaptureFailed;
        public string? Text, Raw, Note, CleanupPrecedingText;
        /// <summary>
        /// Ready means the result is available. Delivering is true while InsertAsync runs, and
        /// CancelJob then leaves archive disposal to the inserting code. Overtaken is set by
        /// NoteInsertion when a later job was inserted first.
        /// </summary>
        public bool Ready, Delivered, Cancelled, Delivering, Overtaken;
        public string? CardReason, ErrorMessage;
        public TranscriptionRunState TranscriptionState = new();
        /// <summary>
        /// When non-null, the job waits as a copy card instead of being inserted automatically.
        /// DrainAsync skips it, and ShowNextCard and TickAsync look for it.
        /// </summary>
        public DateTimeOffset? PendingSince;
        /// <summary>
        /// Clipboard sequence number recorded when the card was queued. It seeds the ReturnDelivery
        /// watcher.
        /// </summary>
        public uint PendingClipboard;
        public ReturnDelivery? Return;
        /// <summary>
        /// Started in StopAsync. Its elapsed milliseconds are saved in the history entry as
        /// processing time.
        /// </summary>
        public Stopwatch Processing = new();
        public EarlyCleanupCoordinator? Early;
        /// <summary>
        /// Passed with every silence-monitor call and to NoteTranscript, tying each observation to
        /// this job's recording.
        /// </summary>
        public readonly Guid AudioSession = Guid.NewGuid();
        public readonly AudioSilenceMonitor Silence = new();
        /// <summary>
        /// Audio-clock time, set once before Capture.Start and again after it succeeds. TickAsync
        /// measures recording length from the second value.
        /// </summary>
        public double CaptureStartedAt;
        /// <summary>
        /// Last length warning shown. A warning is raised again only when RecordingLimits returns
        /// different text.
        /// </summary>
        public string? LimitNotice;
    }

    /// <summary>
    /// Turns an exception into user-facing text. Cancellations get a fixed message saying
    /// recordings are kept. HTTP, I/O, invalid-operation and access errors show their own Message.
    /// Anything else gets generic text rather than its message.
    /// </summary>
    static string SafeMessage(Exception error) => error switch
    {
        OperationCanceledException => "The operation was interrupted. Saved recordings remain available.",
        HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException => error.Message,
        _ => "Something went wrong. Your recording has been preserved; retry from Saved recordings."
    };

    /// <summary>
    /// Captured during construction, so the controller must be built on the UI thread whose
    /// dispatcher should run RunAction, the timer and the marshalled callbacks.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    private readonly Storage storage;
    private readonly KeyStore keys;
    private readonly Transcriber transcriber;
    private readonly TextPipeline pipeline;

    private readonly ITextDelivery delivery;
    private readonly Func<IAudioCapture> captureFactory;
    /// <summary>
    /// Sorted by order, so every scan of jobs.Values (DrainAsync, ShowNextCard, Copied) visits jobs
    /// in the order they were started.
    /// </summary>
    private readonly SortedDictionary<long, Job> jobs = [];
    private readonly Func<uint> foregroundProcess, clipboardSequence;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Tasks started through Track. ForgetAsync removes each one when it ends, and DisposeCoreAsync
    /// waits until the set is empty.
    /// </summary>
    private readonly HashSet<Task> operations = [];
    /// <summary>
    /// transition allows one start, stop or capture handover at a time. deliveryQueue is taken with
    /// a zero timeout in DrainAsync, so an overlapping drain returns at once instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim transition = new(1, 1), deliveryQueue = new(1, 1);
    /// <summary>
    /// The job whose microphone is capturing. StopAsync and CancelJob clear it before releasing the
    /// capture, so late level or transcript callbacks, which compare against it, are ignored.
    /// </summary>
    private volatile Job? active;
    /// <summary>
    /// A stopped but still open capture kept by ReleaseCaptureAsync. The next StartAsync takes it
    /// instead of creating one.
    /// </summary>
    private IAudioCapture? warmCapture;
    /// <summary>
    /// pendingJobs mirrors the number of entries in jobs. shortcutStartVersion is bumped by Cancel,
    /// the cancel gesture and interruptions, which voids queued shortcut starts. shortcutPress
    /// numbers presses. startingPress is the press behind the current focus capture.
    /// </summary>
    private int pendingJobs, shortcutStartVersion, shortcutPress, startingPress;
    /// <summary>
    /// recovery is non-null while RecoverCoreAsync runs. starting is non-null while StartAsync
    /// waits for the focus target. Both are cancelled by Cancel.
    /// </summary>
    private CancellationTokenSource? recovery, starting;
    private bool disposed;
    /// <summary>
    /// True while TickAsync is inserting a card back into its app. It stops the next tick from
    /// starting a second attempt.
    /// </summary>
    private bool returning;
    private Task? shutdown;
    /// <summary>
    /// Task that RecoverCancelledAsync awaits before reopening a cancelled job's archive: either
    /// that job's StopCancelledAsync or its Finishing task.
    /// </summary>
    private Task cancelledCapture = Task.CompletedTask;
    /// <summary>
    /// sequence is the last order handed out. outcomeOrder is the order of the job whose result is
    /// held in outcomeText.
    /// </summary>
    private long sequence, outcomeOrder;
    /// <summary>
    /// Value LastText falls back to after a completion, cancellation or dismissed error. It starts
    /// as the first history entry's text.
    /// </summary>
    private string? outcomeText;
    /// <summary>
    /// Recomputed in every SetState. It is read by the shortcut service through CanPasteLastNow and
    /// by the PasteLast delivery predicate.
    /// </summary>
    private volatile bool pasteLastAvailable;
    private readonly DeliveryOrder orderPolicy;
    private readonly Func<double> audioClock;

    public SetupChecks Setup { get; } = new();
    public Settings Settings => settings;
    private Settings settings;
    public string State { get; private set; } = "Ready to dictate";
    public string Preview { get; private set; } = "";
    public bool IsRecording => active is not null;
    public double RecordingSeconds => active?.Archive.Seconds ?? 0;
    /// <summary>
    /// True while any tracked task, such as a finishing transcription or a warm-up, has not
    /// finished.
    /// </summary>
    public bool HasBackgroundOperations => operations.Any(task => !task.IsCompleted);
    private readonly Action<string> playCue;
    private System.Media.SoundPlayer? activeSound;

    public bool Updating { get; set; }
    public bool AccountChanging { get; set; }
    /// <summary>
    /// True while something can be cancelled or dismissed: a recording, any job still in the map, a
    /// recovery, a focus capture, or an error or ready card on screen.
    /// </summary>
    public bool CanDismiss => active is not null || Volatile.Read(ref pendingJobs) > 0 || recovery is not null || starting is not null || State is "Needs attention" or "Your text is ready";
    /// <summary>
    /// Counts only work that is still producing text. Jobs that are ready but undelivered, or
    /// cancelled, do not count.
    /// </summary>
    public bool HasDictationWork => starting is not null || recovery is not null || active is not null || jobs.Values.Any(x => !x.Ready && !x.Cancelled);
    public bool IsBusy => AccountChanging || HasDictationWork;
    public string? LastText { get; private set; }
    public float Level { get; private set; }
    public event Action? Changed;
    public event Action<string>? Notice;
    public event Action<string>? BriefNotice;
    public static string EmptyResultNotice => ProductDesign.Copy("emptyResultNotice");
    public event Action<FocusTarget, string>? Delivered;
    public event Action<FocusTarget, string>? PracticeDelivered;
    public ShortcutService Shortcuts { get; }

    /// <summary>
    /// Every optional dependency falls back to the real implementation, so tests can replace audio,
    /// delivery, clocks and cues. The constructor subscribes to all shortcut events and starts the
    /// 250 ms timer.
    /// </summary>
    public DictationController(Storage storage, KeyStore keys, Settings settings, ITextDelivery? delivery = null, Func<IAudioCapture>? captureFactory = null, Transcriber? transcriber = null, double recoveringWaitSeconds = 8, Func<uint>? foregroundProcess = null, Func<uint>? clipboardSequence = null, Func<double>? audioClock = null, Action<string>? playCue = null)
    {
        this.storage = storage;
        this.keys = keys;
        this.settings = settings;
        storage.SetUsageStatistics(settings.KeepUsageStatistics);
        // Default audio clock is Now: stopwatch ticks divided by frequency, giving seconds as a
        // double.
        this.audioClock = audioClock ?? (() => Now);
        this.playCue = playCue ?? PlayNativeCue;
        this.delivery = delivery ?? new TextDelivery();
        this.captureFactory = captureFactory ?? (() => new AudioCapture());
        // Default foreground process id comes from the foreground window's owning process via the
        // Windows API.
        this.foregroundProcess = foregroundProcess ?? (() => { _ = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out var pid); return pid; });
        this.clipboardSequence = clipboardSequence ?? Native.GetClipboardSequenceNumber;
        this.transcriber = transcriber ?? new(keys);
        orderPolicy = new(recoveringWaitSeconds);
        pipeline = new(new ChatClient(keys, null), keys, null);
        outcomeText = storage.History.FirstOrDefault()?.Text;
        LastText = outcomeText;
        pasteLastAvailable = !string.IsNullOrWhiteSpace(LastText);
        // The service receives delegates rather than values, so it always reads the current
        // settings and state.
        Shortcuts = new(() => this.settings, () => IsRecording, () => CanDismiss, CanPasteLastNow, () => TranslationSlots);
        // The version is read when the press is handled, but compared again when the dispatcher
        // runs the action. Example: the press sees version 3; a Cancel bumps it to 4 before the
        // action runs; the comparison fails and no recording starts.
        Shortcuts.Start += translate => { var version = shortcutStartVersion; var press = ++shortcutPress; RunAction(() => version == shortcutStartVersion ? StartAsync(translate, version, press) : Task.CompletedTask); };
        // Stamps the press number on the active job, so a cancel gesture on this same press can
        // find the job after it has left active.
        Shortcuts.Stop += () => { var press = ++shortcutPress; if (active is not null) active.StopPress = press; RunAction(StopAsync); };
        Shortcuts.Cancel += Cancel;
        Shortcuts.CancelGesture += CancelShortcutGesture;
        // A setup key going down also consumes a press number, so a later cancel gesture cannot
        // match an older job's press.
        Shortcuts.SetupKeyChanged += down => { if (down) shortcutPress++; };
        // An interrupted shortcut voids pending starts, disarms every return watcher and aborts a
        // focus capture in progress. If the key was being held, it also stops the recording.
        Shortcuts.Interrupted += held => { shortcutStartVersion++; Setup.InterruptShortcut(); foreach (var job in jobs.Values) { job.Return?.Disarm(); RefreshReturnReason(job); } starting?.Cancel(); if (held) RunAction(StopAsync); Changed?.Invoke(); };
        Shortcuts.TextKeyPressed += pid => { foreach (var job in jobs.Values) { job.Return?.KeyPressed(pid); RefreshReturnReason(job); } };
        Shortcuts.PasteLast += () => RunAction(PasteLastAsync);
        Shortcuts.SwitchTranslation += slot => SelectTranslationFavorite(slot);
        Shortcuts.Error += message => { SetState("Needs attention", null); Notice?.Invoke(message); };
        // Each tick's TickAsync is tracked, so its exceptions reach Report and disposal can wait
        // for it.
        timer = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Track(TickAsync()), dispatcher);
        timer.Start();
    }

    /// <summary>
    /// Registers the task and attaches ForgetAsync, then returns the same task so callers can still
    /// await it.
    /// </summary>
    private Task Track(Task operation)
    {
        operations.Add(operation);
        _ = ForgetAsync(operation);
        return operation;
    }

    /// <summary>
    /// Observes a tracked task so its failure is never unobserved. Cancellation is silent, other
    /// errors are reported unless disposing, and the task always leaves the set.
    /// </summary>
    private async Task ForgetAsync(Task operation)
    {
        try
        {
            await operation;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!disposed) Report(ex);
        }
        finally
        {
            operations.Remove(operation);
        }
    }

    /// <summary>
    /// Queues the action on the dispatcher and only creates it there, so a call arriving after
    /// disposal starts nothing.
    /// </summary>
    private void RunAction(Func<Task> action) => dispatcher.InvokeAsync(() =>
    {
        if (!disposed) Track(action());
    });

    private bool CanPasteLastNow() => Shortcuts.SetupMode == ShortcutSetupMode.None && pasteLastAvailable;

    public void StartFromUi() => RunAction(() => StartAsync(false));

    /// <summary>
    /// Non-zero only while the active recording is a translation; it is then the number of
    /// favourite languages.
    /// </summary>
    public int TranslationSlots => active is not null && active.Archive.Manifest is { Translation: true } ? settings.TranslationFavorites.Count : 0;

    /// <summary>
    /// Slots are 1-based. Slot 2 with three favourites selects favorites[1]. Outside a translation
    /// recording, or out of range, nothing changes and it returns false.
    /// </summary>
    public bool SelectTranslationFavorite(int slot)
    {
        var favorites = settings.TranslationFavorites;
        if (TranslationSlots == 0 || slot < 1 || slot > favorites.Count) return false;
        SetTranslationLanguage(favorites[slot - 1]);
        return true;
    }

    /// <summary>
    /// Unknown codes are ignored. Otherwise a validated copy of the settings is written to disk
    /// before it replaces the current settings. An active translation recording also gets the
    /// language in its manifest. A failed checkpoint only raises a notice; the new language still
    /// applies.
    /// </summary>
    public void SetTranslationLanguage(string code)
    {
        var target = TranslationLanguage.All.FirstOrDefault(x => x.Code == code);
        if (target is null) return;
        var updated = settings.Snapshot();
        updated.TranslationLanguage = target.Code;
        updated.Validate();
        storage.Write("settings.json", updated);
        settings = updated;
        var current = active;
        if (current?.Archive.Manifest is { Translation: true })
        {
            current.Archive.Manifest.Settings.TranslationLanguage = target.Code;
            try { current.Archive.Checkpoint(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Notice?.Invoke("The new translation language applies, but Windows could not save it with the recording."); }
            SetState("Recording · translate to " + target.Native);
        }
        else Changed?.Invoke();
    }

    public void StopFromUi() => RunAction(StopAsync);

    /// <summary>
    /// Validates and persists before anything changes. The transcriber's warm state is always reset
    /// and the shortcut service always restarted.
    /// </summary>
    public void UpdateSettings(Settings value)
    {
        value.Validate();
        storage.Write("settings.json", value);
        // The warm microphone must close when warming is turned off or the device or sample rate
        // changed. Otherwise the next recording would reuse a capture opened with old parameters.
        var captureChanged = !value.KeepMicWarm || value.MicrophoneId != settings.MicrophoneId || value.SampleRate != settings.SampleRate;
        if (value.KeepUsageStatistics != settings.KeepUsageStatistics) storage.SetUsageStatistics(value.KeepUsageStatistics);
        // Changing the shortcut or hold-to-talk mode interrupts an ongoing shortcut setup check.
        if (value.ShortcutLabel != settings.ShortcutLabel || value.HoldToTalkOnly != settings.HoldToTalkOnly) Setup.InterruptShortcut();
        settings = value;
        if (captureChanged) Track(CloseWarmCaptureAsync());
        Track(transcriber.ResetWarmAsync());
        Shortcuts.Reset();
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs under transition so it cannot interleave with StartAsync, which takes warmCapture under
    /// the same semaphore.
    /// </summary>
    private async Task CloseWarmCaptureAsync()
    {
        await transition.WaitAsync();
        try
        {
            var capture = warmCapture;
            warmCapture = null;
            if (capture is not null) await capture.DisposeAsync();
        }
        finally
        {
            transition.Release();
        }
    }

    /// <summary>
    /// Stops and detaches the job's capture. Returns at once when the job has no capture, so a
    /// second call is harmless.
    /// </summary>
    private async Task ReleaseCaptureAsync(Job job, bool allowWarm = true)
    {
        if (job.Capture is not { } capture)
        {
            return;
        }

        // The capture is kept warm only when allowed, when not disposing or updating, and when the
        // setting is on. The current microphone and sample rate must also still match what this
        // recording used.
        var keepWarm = allowWarm && !disposed && !Updating && settings.KeepMicWarm &&
            settings.MicrophoneId == job.Archive.Manifest.Settings.MicrophoneId &&
            settings.SampleRate == job.Archive.Manifest.Settings.SampleRate;
        var stopped = false;
        try
        {
            await capture.StopAsync(keepWarm);
            stopped = true;
        }
        finally
        {
            // These run even when StopAsync throws. The handlers were assigned before the capture
            // was subscribed, so removing them detaches exactly this job.
            capture.Chunk -= job.CaptureChunk!;
            capture.Level -= job.CaptureLevel!;
            capture.Interrupted -= job.CaptureInterrupted!;
            capture.Notice -= job.CaptureNotice!;
            capture.Failed -= job.CaptureFailed!;
            job.Capture = null;
            // A capture whose stop failed is disposed rather than kept warm. The stop exception
            // still propagates after this block.
            if (keepWarm && stopped)
            {
                warmCapture = capture;
            }
            else
            {
                await capture.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Every state change also recomputes paste-last availability. It needs some last text, an idle
    /// controller, no job still waiting for automatic delivery, and a state other than "Needs
    /// attention".
    /// </summary>
    private void SetState(string state, string? preview = null)
    {
        State = state;
        if (preview is not null) Preview = preview;
        pasteLastAvailable = string.IsNullOrWhiteSpace(LastText) is false && IsBusy is false && !jobs.Values.Any(j => j.Delivered is false && j.Cancelled is false && j.PendingSince is null) && State != "Needs attention";
        Changed?.Invoke();
    }

    /// <summary>
    /// Only a job at least as new as the last noted one may set the outcome. With outcomeOrder 6, a
    /// late result from job 5 is ignored.
    /// </summary>
    private void NoteOutcome(Job job, string? text)
    {
        if (job.Order < outcomeOrder) return;
        outcomeOrder = job.Order;
        outcomeText = string.IsNullOrWhiteSpace(text) ? null : text;
    }

    private void Report(Exception error)
    {
        SetState("Needs attention");
        Notice?.Invoke(SafeMessage(error));
    }

    /// <summary>
    /// The active job shows progress. When nothing is recording, only the most recently started job
    /// does, so an older job finishing late does not overwrite the preview.
    /// </summary>
    private bool DisplaysProgress(Job job) => job.Cancelled is false && (ReferenceEquals(active, job) || (active is null && job.Order == sequence));

    public bool SetupRequired { get; set; }
    public bool SetupPracticeActive { get; set; }
    /// <summary>
    /// Public entry: no shortcut version, so the stale-press check is skipped, and press 0.
    /// </summary>
    public Task StartAsync(bool translation = false) => StartAsync(translation, null, 0);

    private async Task StartAsync(bool translation, int? shortcutVersion, int press)
    {
        if (SetupRequired && !SetupPracticeActive)
        {
            Notice?.Invoke("Finish setup to start speaking.");
            return;
        }

        await transition.WaitAsync();
        try
        {
            // A shortcut press whose version was bumped after it was read is dropped here. This
            // repeats the check in RunAction, because the semaphore wait may have let a Cancel
            // run.
            if (disposed || Updating || shortcutVersion is { } version && version != shortcutStartVersion) return;
            if (AccountChanging) { Notice?.Invoke("Finish or cancel account sign-in before dictating."); return; }
            if (Shortcuts.ChoosingShortcut || Shortcuts.SetupMode != ShortcutSetupMode.None) { Notice?.Invoke("Finish this setup check before starting a dictation."); return; }
            if (recovery is not null) throw new InvalidOperationException("Finish or cancel recovery before recording.");
            // A second start while recording never opens another capture. A translation press
            // turns the current recording into a translation, cancelling early cleanup and
            // checkpointing the change. A plain press does nothing.
            if (active is not null)
            {
                if (translation)
                {
                    active.Early?.Cancel();
                    active.Archive.Manifest.Translation = true;
                    active.Archive.Checkpoint();
                    SetState("Recording · translate to " + TranslationLanguage.Find(active.Archive.Manifest.Settings.TranslationLanguage).Native);
                }
                return;
            }
            CancelledRecordingPath = null;
            // Snapshot, so settings changed during the recording do not alter how this recording
            // is processed.
            var recordingSettings = settings.Snapshot();
            var connection = recordingSettings.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai";
            // Without personal keys the account connection is used. It requires sign-in and forces
            // the live engine with no warm connection and the alternate flag off.
            if (!recordingSettings.UsePersonalKeys)
            {
                if (!new ExpertiseAccount(keys).SignedIn)
                {
                    Notice?.Invoke("Sign in to Expertise in Settings → Account before dictating.");
                    return;
                }
                recordingSettings.Engine = RecognitionEngine.OpenAILive;
                recordingSettings.UseJev = false;
                recordingSettings.KeepConnectionWarm = false;
            }
            else if (keys.Get(connection).Length == 0)
            {
                Notice?.Invoke("Add your " + connection + " API key in Settings → Account before dictating.");
                return;
            }

            // Process ids of jobs still waiting for automatic delivery. If the new target is in
            // one of these apps, CleanupPrecedingText is left null instead of the field's
            // preceding text.
            var finishingAppsAtStart = jobs.Values
                .Where(j => j.Cancelled is false && j.Delivered is false && j.PendingSince is null)
                .Select(j => j.Target.ProcessId)
                .ToHashSet();
            // Published so Cancel and the cancel gesture can abort the focus capture. The finally
            // block clears it on every path.
            starting = new(); startingPress = press;
            FocusTarget target;
            try { target = await delivery.CaptureAsync(Shortcuts.ActionVersion, starting.Token); }
            catch (OperationCanceledException) { SetState("Ready to dictate", ""); return; }
            finally { starting.Dispose(); starting = null; }
            // During setup, only the practice box inside this process is an accepted target.
            if (SetupRequired && (!SetupPracticeActive || target.ProcessId != (uint)Environment.ProcessId || target.AutomationId != "TyperOnboardingPractice"))
            {
                Notice?.Invoke("Click the practice box in setup before holding your speaking keys.");
                return;
            }
            // At most four unfinished jobs. The fifth start throws, and Track routes that error to
            // Report.
            if (jobs.Values.Count(job => job.Ready is false && job.Cancelled is false) >= 4) throw new InvalidOperationException("Finish one of the pending dictations before starting another.");

            if (target.Secure) { Notice?.Invoke("Dictation is unavailable in password fields. Select another text field first."); return; }
            // A new dictation disarms every return watcher, so cards fall back to the copy reason.
            foreach (var pending in jobs.Values) { pending.Return?.Disarm(); RefreshReturnReason(pending); }
            var archive = new RecordingArchive(storage, recordingSettings, translation);
            // ++sequence gives the new job the highest order, which becomes its key and delivery
            // rank.
            var job = new Job(archive, target, ++sequence) { SetupShortcutVersion = Setup.ShortcutVersion, ShortcutPress = press };
            job.CleanupPrecedingText = finishingAppsAtStart.Contains(target.ProcessId) ? null : target.PrecedingText;
            job.CaptureStartedAt = audioClock();
            job.Silence.Reset(job.AudioSession, job.CaptureStartedAt);
            jobs.Add(job.Order, job);
            Interlocked.Increment(ref pendingJobs);
            active = job;
            // Early cleanup runs only for plain dictation in the model modes, Full or Light. It
            // rewrites stable text while the user is still speaking.
            if (!translation && recordingSettings.Mode is RewriteMode.Full or RewriteMode.Light)
                job.Early = new(archive.Manifest.Settings, target.Category, (text, fast, preceding, token) => pipeline.ProcessAsync(text, archive.Manifest.Settings, target.Category, false, _ => { }, token, fast, preceding, fast), job.Cancellation.Token, job.CleanupPrecedingText);
            // Three callbacks, each marshalled to the dispatcher. Partial text feeds the silence
            // monitor and the preview. Stable text feeds early cleanup, only for this active,
            // uncancelled, non-translation job. State text updates the status while the job
            // displays progress.
            job.Transcript = transcriber.RunAsync(archive, job.Audio.Reader, text => dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(active, job)) job.Silence.NoteTranscript(text, job.AudioSession, audioClock());
                if (DisplaysProgress(job)) SetState(IsRecording ? "Recording" : "Transcribing…", text);
            }), job.Cancellation.Token, text => dispatcher.BeginInvoke(() =>
            {
                if (ReferenceEquals(active, job) && job.Cancelled is false && !job.Archive.Manifest.Translation) job.Early?.StableTextArrived(text);
            }), state => dispatcher.BeginInvoke(() => { if (DisplaysProgress(job)) SetState(state); }), job.TranscriptionState);
            // A warm capture is taken over and the field cleared, so no two jobs share it.
            job.Capture = warmCapture ?? captureFactory();
            warmCapture = null;
            // Audio is archived before it is queued, so the file is complete even if queueing
            // fails. When TryWrite fails, the channel is completed with an error and a stop for
            // this job only is scheduled.
            job.CaptureChunk = pcm =>
            {
                archive.Append(pcm);
                job.Silence.Observe(pcm, recordingSettings.SampleRate, job.AudioSession, audioClock());
                if (!job.Audio.Writer.TryWrite(pcm))
                {
                    job.Audio.Writer.TryComplete(new IOException("The connection fell behind. The complete recording is saved."));
                    _ = dispatcher.BeginInvoke(() => RunAction(() => StopAsync(job)));
                }
            };
            job.CaptureLevel = level => dispatcher.BeginInvoke(() => { if (ReferenceEquals(active, job)) { Level = level; Changed?.Invoke(); } });
            // Records the interruption in the manifest. If the checkpoint cannot be saved, the
            // recording is stopped rather than continued without that record.
            job.CaptureInterrupted = message => dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(active, job)) return;
                archive.Manifest.CaptureWarning = message;
                try
                {
                    archive.Checkpoint();
                    Notice?.Invoke(message);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    archive.Manifest.Error = "Microphone interruption checkpoint failed";
                    RunAction(() => StopAsync(job));
                    Notice?.Invoke(message + " The recording stopped because Windows could not save the interruption checkpoint.");
                }
            });
            job.CaptureNotice = message => dispatcher.BeginInvoke(() => { if (ReferenceEquals(active, job)) Notice?.Invoke(message); });
            // A capture failure marks the manifest and stops this job. Processing continues on the
            // audio captured so far.
            job.CaptureFailed = ex => dispatcher.BeginInvoke(() =>
            {
                if (!ReferenceEquals(active, job)) return;
                archive.Manifest.CaptureWarning = "The microphone was interrupted. Captured audio has been saved.";
                archive.Manifest.Error = "Microphone interrupted";
                RunAction(() => StopAsync(job));
                Notice?.Invoke(archive.Manifest.CaptureWarning);
            });
            // Subscribed before Start, so no chunk produced at start-up is missed.
            job.Capture.Chunk += job.CaptureChunk;
            job.Capture.Level += job.CaptureLevel;
            job.Capture.Interrupted += job.CaptureInterrupted;
            job.Capture.Notice += job.CaptureNotice;
            job.Capture.Failed += job.CaptureFailed;
            try
            {
                job.Capture.Start(recordingSettings.MicrophoneId, recordingSettings.SampleRate);
                // Reset after Start, so recording limits count from when the microphone actually
                // opened.
                job.CaptureStartedAt = audioClock();
                Sound("start");
                SetState(translation ? "Recording · translate to " + TranslationLanguage.Find(recordingSettings.TranslationLanguage).Native : "Recording", "");
            }
            catch
            {
                active = null;
                job.Cancelled = true;
                job.Cancellation.Cancel();
                _ = job.Audio.Writer.TryComplete();
                archive.Manifest.Error = "Microphone could not start";
                await StopCancelledAsync(job, true, false);
                Remove(job);
                throw;
            }
        }
        finally
        {
            transition.Release();
        }
    }

    /// <summary>
    /// Null stops whatever is recording. The private overload with a job stops only if that job is
    /// still active, so stale silence or failure stops do not end a newer recording.
    /// </summary>
    public Task StopAsync() => StopAsync(null);
    private async Task StopAsync(Job? expected)
    {
        await transition.WaitAsync();
        Job? job;
        Exception? captureFailure = null;
        TaskCompletionSource completion;
        try
        {
            job = active;
            if (job is null || expected is not null && !ReferenceEquals(job, expected)) return;
            // Its task becomes job.Finishing, letting cancellation and recovery wait for the whole
            // finishing step.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            job.Finishing = completion.Task;
            active = null;
            Level = 0;
            SetState("Transcribing…");
            try
            {
                // A capture that fails to stop only adds a warning. The audio already captured is
                // still processed.
                await ReleaseCaptureAsync(job);
            }
            catch (Exception)
            {
                job.Archive.Manifest.Error = "Microphone interruption";
                job.Archive.Manifest.CaptureWarning = "The microphone stopped unexpectedly. Processing captured audio.";
                Notice?.Invoke(job.Archive.Manifest.CaptureWarning);
            }
            finally
            {
                if (!job.Cancelled) Sound("stop");
                // If the archive cannot be finalised, the job is cancelled and the error is passed
                // into the channel, so the transcriber's read ends with that failure.
                try { job.Archive.FinishCapture(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    captureFailure = ex;
                    job.Cancellation.Cancel();
                }
                finally
                {
                    // Completing the writer ends the transcriber's input on every path, with or
                    // without an error.
                    job.Audio.Writer.TryComplete(captureFailure);
                    job.Processing.Start();
                }
            }
        }
        finally
        {
            transition.Release();
        }
        // Finishing runs outside the semaphore, so a new recording can start while this one is
        // still transcribed and delivered.
        Track(FinishAndReleaseAsync(job, captureFailure, completion));
    }

    /// <summary>
    /// Completes Finishing after FinishAsync ends, whether it succeeded or threw.
    /// </summary>
    private async Task FinishAndReleaseAsync(Job job, Exception? captureFailure, TaskCompletionSource completion) { try { await FinishAsync(job, captureFailure); } finally { completion.TrySetResult(); } }

    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
    /// <summary>
    /// Snapshot of the fields DeliveryOrder uses to decide whether a job may insert now.
    /// </summary>
    private DeliveryOrder.Entry Entry(Job job) => new(job.Order, job.Target.ProcessId, job.Ready, job.PendingSince is not null, job.TranscriptionState.IsRecovering, job.Overtaken);

    /// <summary>
    /// Records the insertion with the order policy. Any older job still waiting for automatic
    /// delivery is marked Overtaken.
    /// </summary>
    private void NoteInsertion(Job job, FocusTarget? after = null)
    {
        orderPolicy.Inserted(job.Target.ProcessId, job.Order);
        if (after is not null && after.ActionVersion == job.Target.ActionVersion)
        {
            // A final delivery into the same editor moves everything queued behind it. Preserve the
            // exact caret instead of asking the user to guess how their paragraphs were arranged.
            foreach (var later in jobs.Values.Where(j => j.Order > job.Order && j.Cancelled is false && j.Delivered is false && j.Target.ActionVersion == after.ActionVersion && TextDelivery.SameIdentity(j.Target, after)))
                later.Target = later.Target with { SelectionSignature = after.SelectionSignature };
        }
        // Jobs already shown as cards are excluded, because they are no longer waiting in line.
        foreach (var skipped in jobs.Values.Where(j => j.Order < job.Order && j.Delivered is false && j.Cancelled is false && j.PendingSince is null))
            skipped.Overtaken = true;
    }

    /// <summary>
    /// Cards wait while recording, or while the newest job is still transcribing. Otherwise the
    /// lowest-order card is shown: an error card as "Needs attention" with its reason, or the text
    /// with its reason.
    /// </summary>
    private void ShowNextCard()
    {
        if (active is not null || jobs.Values.Any(j => j.Order == sequence && j.Ready is false && j.Cancelled is false)) return;
        var job = jobs.Values.FirstOrDefault(x => x.PendingSince is not null && x.Delivered is false && x.Cancelled is false);
        if (job is null) return;
        if (job.ErrorMessage is not null) { SetState("Needs attention", ""); Notice?.Invoke(job.ErrorMessage + " " + job.CardReason); return; }
        LastText = job.Text;
        SetState("Your text is ready", job.Text);
        if (job.CardReason is not null) Notice?.Invoke(job.CardReason);
    }

    /// <summary>
    /// Turns the job into a copy card. With onReturn a ReturnDelivery watcher is created, which
    /// TickAsync polls to insert the text when the user returns to the target app.
    /// </summary>
    private void QueueCopy(Job job, string reason, bool onReturn = false)
    {
        job.PendingSince = DateTimeOffset.UtcNow;
        job.PendingClipboard = clipboardSequence();
        job.Return = onReturn ? new(job.Target.ProcessId, job.PendingClipboard, Now) : null;
        job.CardReason = reason;
        ShowNextCard();
    }

    /// <summary>
    /// Once a watcher is disarmed, the card's reason becomes the plain copy-and-paste instruction.
    /// </summary>
    private static void RefreshReturnReason(Job job)
    {
        if (job.Return is { Armed: false })
            job.CardReason = "Copy this text and paste it where you want.";
    }

    /// <summary>
    /// Walks jobs in order and inserts each ready one the order policy allows. Empty text completes
    /// without inserting. A job whose app already received a later dictation becomes a card
    /// instead.
    /// </summary>
    private async Task DrainAsync()
    {
        if (!await deliveryQueue.WaitAsync(0)) return;
        try
        {
            foreach (var job in jobs.Values.ToArray())
            {
                if (job.Delivered || job.Cancelled || job.PendingSince is not null || job.Ready is false) continue;
                if (!orderPolicy.CanInsert(Entry(job), jobs.Values.Where(j => j.Delivered is false && j.Cancelled is false).Select(Entry), Now)) continue;
                if (string.IsNullOrWhiteSpace(job.Text)) { Complete(job); continue; }
                if (orderPolicy.InsertedLater(job.Target.ProcessId, job.Order)) { QueueCopy(job, "Your next dictation went first while this one was reconnecting. Copy this text and paste it where you want."); continue; }
                job.Delivering = true;
                try
                {
                    var result = await delivery.InsertAsync(job.Target, job.Text!, job.Archive.Manifest.Settings.RestoreClipboard, () => Shortcuts.ActionVersion, job.Cancellation.Token, job.Archive.Manifest.Settings);
                    // A refusal from another application queues a card with a return watcher.
                    // Other refusals queue a plain copy card.
                    if (result.Submitted) { NoteInsertion(job, result.After); Complete(job); ReportDelivery(job); continue; }
                    if (job.Cancelled is false) QueueCopy(job, result.Message, result.Refusal == DeliveryRefusal.OtherApplication);
                }
                finally { job.Delivering = false; if (job.Cancelled) job.Archive.Dispose(); }
            }
            ShowNextCard();
        }
        catch (OperationCanceledException) { }
        finally { deliveryQueue.Release(); }
    }

    /// <summary>
    /// Decrements pendingJobs only when the key was actually present, so removing twice keeps the
    /// count correct.
    /// </summary>
    private void Remove(Job job)
    {
        orderPolicy.Removed(job.Order);
        if (jobs.Remove(job.Order)) Interlocked.Decrement(ref pendingJobs);
    }

    /// <summary>
    /// Marks the job delivered, checkpoints the manifest, and adds usage and history entries when
    /// those settings are on. The archive is always disposed and the job removed. Save failures
    /// become a notice that the text will not be typed again.
    /// </summary>
    private void Complete(Job job)
    {
        job.Delivered = true;
        LastText = outcomeText;
        job.Archive.Manifest.Delivered = true;
        Exception? savingFailure = null;
        try
        {
            job.Archive.Checkpoint();
            if (!string.IsNullOrEmpty(job.Text))
            {
                var entry = new HistoryEntry(job.Archive.Manifest.Id, DateTimeOffset.Now, job.Raw ?? "", job.Text,
                    job.Archive.Manifest.Translation ? "Translate → " + TranslationLanguage.Find(job.Archive.Manifest.Settings.TranslationLanguage).Native : job.Archive.Manifest.Settings.Mode.ToString(),
                    job.Archive.Manifest.Settings.Engine.ToString(), job.Target.App, job.Archive.Seconds, job.Processing.ElapsedMilliseconds, job.Note ?? "");
                // A usage-statistics failure is kept aside, so the history entry is still written.
                try { if (settings.KeepUsageStatistics) storage.AddUsage(entry); }
                catch (Exception usageFailure) when (usageFailure is IOException or UnauthorizedAccessException) { savingFailure = usageFailure; }
                if (settings.SaveHistory) storage.AddHistory(entry);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { savingFailure = ex; }
        finally
        {
            job.Archive.Dispose();
            Remove(job);
            RecordingsChanged?.Invoke();
        }
        // Returns to idle only when nothing is recording and no job is still producing text.
        if (active is null && !jobs.Values.Any(j => j.Ready is false && j.Cancelled is false)) SetState("Ready to dictate", "");
        ShowNextCard();
        if (savingFailure is not null) Notice?.Invoke("Your text was already delivered. Typer could not save all local records; it will not type the text again. " + SafeMessage(savingFailure));
    }

    public void RetryProviders() => Track(transcriber.ResetWarmAsync());

    public void HandleNetworkAvailability(bool available) => Track(transcriber.SetNetworkAvailableAsync(available));

    /// <summary>
    /// After wake, providers are reset, shortcuts reconnected, and every return watcher disarmed.
    /// </summary>
    public void HandleSystemWake()
    {
        RetryProviders();
        Shortcuts.Reconnect();
        foreach (var job in jobs.Values)
        {
            job.Return?.Disarm();
            RefreshReturnReason(job);
        }
    }

    /// <summary>
    /// PracticeDelivered fires only when the setup shortcut is unchanged since the job started.
    /// </summary>
    private void ReportDelivery(Job job)
    {
        Delivered?.Invoke(job.Target, job.Text!);
        if (job.SetupShortcutVersion == Setup.ShortcutVersion) PracticeDelivered?.Invoke(job.Target, job.Text!);
    }

    /// <summary>
    /// Runs every 250 ms. It warms the transcriber when idle, stops recordings on silence or length
    /// limits, drains ready jobs, then tries the first card's return delivery if its watcher says
    /// the user is back.
    /// </summary>
    private async Task TickAsync()
    {
        if (!disposed && !Updating && !IsBusy) await transcriber.WarmUpAsync(settings);
        var recording = active;
        if (recording is not null)
        {
            var now = audioClock();
            // A stop names this recording, so it cannot end a newer one started before it runs.
            if (recording.Silence.ShouldFinish(recording.AudioSession, now) || RecordingLimits.Reached(now - recording.CaptureStartedAt, recording.Archive.Seconds)) RunAction(() => StopAsync(recording));
            else if (RecordingLimits.Warning(recording.Archive.Seconds) is { } notice && notice != recording.LimitNotice)
            {
                recording.LimitNotice = notice;
                Notice?.Invoke(notice);
            }
        }
        await DrainAsync();
        // Return delivery never overlaps another return attempt or a recording.
        if (returning || IsRecording) return;
        var pending = jobs.Values.FirstOrDefault(x => x.PendingSince is not null && x.Delivered is false && x.Cancelled is false);
        // Only a non-error card with an armed watcher qualifies, and only while no later job has
        // been inserted into the same app.
        if (pending?.ErrorMessage is null && pending?.Return is { Armed: true } returnWatch && orderPolicy.InsertedLater(pending.Target.ProcessId, pending.Order) is false)
        {
            // The watcher decides readiness from the foreground process, the clipboard sequence
            // and time. The controller's own clipboard changes are excluded through
            // ClipboardChanges.IsOwn.
            if (returnWatch.Ready(foregroundProcess(), clipboardSequence(), Now, ClipboardChanges.IsOwn) is false) { RefreshReturnReason(pending); return; }
            returning = true; pending.Delivering = true; var began = Now;
            try
            {
                var target = pending.Target with { ActionVersion = Shortcuts.ActionVersion };
                // The version predicate returns -1 once the watcher disarms or a later job reaches
                // the app, so the insert no longer sees the current action version.
                var result = await delivery.InsertAsync(target, pending.Text!, pending.Archive.Manifest.Settings.RestoreClipboard, () => returnWatch.Armed && orderPolicy.InsertedLater(pending.Target.ProcessId, pending.Order) is false ? Shortcuts.ActionVersion : -1, pending.Cancellation.Token, pending.Archive.Manifest.Settings);
                returnWatch.Attempted(result.Submitted, result.Refusal == DeliveryRefusal.CopyOnly, began, Now, clipboardSequence());
                RefreshReturnReason(pending);
                if (result.Submitted) { NoteInsertion(pending, result.After); Complete(pending); ReportDelivery(pending); await DrainAsync(); }
            }
            catch (OperationCanceledException) when (pending.Cancelled) { }
            catch (Exception ex) { returnWatch.Disarm(); Report(ex); }
            finally { returning = false; pending.Delivering = false; if (pending.Cancelled) pending.Archive.Dispose(); }
        }
    }

    public string? CancelledRecordingPath { get; private set; }
    /// <summary>
    /// Waits for the cancelled job's stop or finishing task before reading its archive. The path is
    /// cleared only if no newer cancellation replaced it meanwhile.
    /// </summary>
    public async Task RecoverCancelledAsync()
    {
        var path = CancelledRecordingPath;
        if (path is null) return;
        await cancelledCapture;
        await RecoverAsync(path);
        if (CancelledRecordingPath == path) CancelledRecordingPath = null;
    }

    /// <summary>
    /// Cancels the first thing found, in this order: a focus capture, a recovery, the active
    /// recording, the newest job if it is still unfinished, the first card, then any unfinished
    /// job.
    /// </summary>
    public void Cancel()
    {
        shortcutStartVersion++;
        if (starting is not null) { starting.Cancel(); return; }
        if (recovery is not null)
        {
            recovery.Cancel();
            SetState("Cancelling recovery…");
            return;
        }
        var job = !ReferenceEquals(active, null)
            ? active
            : (jobs.GetValueOrDefault(sequence) is { PendingSince: null, Cancelled: false, Delivered: false } current ? current : null)
                ?? jobs.Values.FirstOrDefault(x => x.PendingSince is not null && x.Delivered is false && x.Cancelled is false)
                ?? jobs.Values.FirstOrDefault(x => x.Delivered is false && x.Cancelled is false);
        if (job is null)
        {
            SetState("Ready to dictate", "");
            return;
        }
        CancelJob(job);
    }

    /// <summary>
    /// A job counts as manually cancelled if it is recording or not yet ready. Only that case
    /// stamps CancelledAt, offers recovery and shows the brief notice.
    /// </summary>
    private void CancelJob(Job job)
    {
        var manuallyCancelled = ReferenceEquals(active, job) || !job.Ready;
        if (manuallyCancelled)
        {
            job.Archive.Manifest.CancelledAt = DateTimeOffset.UtcNow;
            try { job.Archive.Checkpoint(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Report(ex); }
        }
        job.Cancelled = true;
        job.Return?.Disarm();
        job.Early?.Cancel();
        job.Cancellation.Cancel();
        _ = job.Audio.Writer.TryComplete();
        Remove(job);
        Sound("cancel");
        // If audio was captured, the outcome is cleared when this job is the newest, so LastText
        // does not show text from an older job.
        if (job.Archive.Manifest.ByteCount > 0) NoteOutcome(job, null);
        LastText = outcomeText;
        if (ReferenceEquals(active, job))
        {
            active = null;
            // Stopping the capture is tracked and remembered, so recovery waits until the archive
            // is finalised.
            cancelledCapture = Track(StopCancelledAsync(job));
        }
        else
        {
            cancelledCapture = job.Finishing ?? Task.CompletedTask;
            // A ready job that is not being inserted has no further owner, so its archive is
            // disposed here.
            if (job.Ready && job.Delivering is false) { job.Archive.Dispose(); RecordingsChanged?.Invoke(); }
        }
        CancelledRecordingPath = manuallyCancelled ? job.Archive.DirectoryPath : null;
        SetState("Ready to dictate", "");
        if (manuallyCancelled) BriefNotice?.Invoke("Recording cancelled. You can recover it for 24 hours.");
        Track(DrainAsync());
    }

    /// <summary>
    /// Cancels only work tied to the latest press: the focus capture it began, the recording it
    /// started, or the job it stopped. Press 0 means no press has happened, so nothing is
    /// cancelled.
    /// </summary>
    public void CancelShortcutGesture()
    {
        shortcutStartVersion++;
        if (shortcutPress == 0) return;
        if (starting is not null && startingPress == shortcutPress) starting.Cancel();
        var job = (active?.ShortcutPress == shortcutPress ? active : null) ?? jobs.Values.FirstOrDefault(j => j.StopPress == shortcutPress && j.Delivered is false && j.Cancelled is false);
        if (job is not null) CancelJob(job);
    }

    /// <summary>
    /// Releases the capture and finalises the archive, under the semaphore unless the caller holds
    /// it. Outside the semaphore it waits for the transcript and early cleanup, swallowing their
    /// errors, then disposes the archive.
    /// </summary>
    private async Task StopCancelledAsync(Job job, bool transitionHeld = false, bool allowWarm = true)
    {
        if (!transitionHeld) await transition.WaitAsync();
        try
        {
            try
            {
                await ReleaseCaptureAsync(job, allowWarm);
                job.Archive.FinishCapture();
            }
            catch (Exception ex) { if (!disposed) Report(ex); }
        }
        finally
        {
            if (!transitionHeld) transition.Release();
            try
            {
                if (job.Transcript is not null)
                    try { await job.Transcript; }
                    catch (Exception) { }
                if (job.Early is not null) await job.Early.DisposeAsync();
            }
            finally { job.Archive.Dispose(); RecordingsChanged?.Invoke(); }
        }
    }

    /// <summary>
    /// Called when the user copies a card's text. An error card is dropped without saving, while a
    /// normal card completes as if delivered. With no card, the current LastText becomes the
    /// outcome at the latest order.
    /// </summary>
    public void Copied()
    {
        var job = jobs.Values.FirstOrDefault(x => x.PendingSince is not null && x.Delivered is false && x.Cancelled is false);
        if (job is not null) { job.Return?.Disarm(); if (job.ErrorMessage is not null) { Remove(job); LastText = outcomeText; SetState("Ready to dictate", ""); } else Complete(job); }
        else { outcomeText = LastText; outcomeOrder = sequence; SetState("Ready to dictate", ""); }
        Track(DrainAsync());
    }
    public Task PasteLastAsync() => Track(PasteLastCoreAsync());
    /// <summary>
    /// Availability is checked again after capturing the focus target, because state may change
    /// during the await. A refused paste shows the text as a card only when nothing else is busy.
    /// </summary>
    private async Task PasteLastCoreAsync()
    {
        if (disposed || Updating || !pasteLastAvailable || string.IsNullOrWhiteSpace(LastText)) return;
        var text = LastText;
        var target = await delivery.CaptureAsync(Shortcuts.ActionVersion);
        if (!pasteLastAvailable) return;
        var result = await delivery.InsertAsync(target, text, settings.RestoreClipboard, () => pasteLastAvailable ? Shortcuts.ActionVersion : -1, default, settings);
        if (!result.Submitted && !IsBusy) { SetState("Your text is ready", text); Notice?.Invoke(result.Message); }
    }
    public Task RecoverAsync(string path) => Track(RecoverCoreAsync(path));
    /// <summary>
    /// Refuses to run while any dictation is in progress. A saved result without a pending rewrite
    /// is shown directly. Otherwise the audio is transcribed again and, when not empty, cleaned
    /// with the recording's own settings and saved back to the manifest.
    /// </summary>
    private async Task RecoverCoreAsync(string path)
    {
        if (disposed || Updating) return;
        if (IsBusy || Volatile.Read(ref pendingJobs) > 0) throw new InvalidOperationException("Finish or cancel the current dictation before recovering saved audio.");
        using var archive = new RecordingArchive(path);
        using var cancellation = new CancellationTokenSource();
        var replayStarted = false;
        var emptyResult = false;
        recovery = cancellation;
        try
        {
            SetState("Recovering saved recording…", "");
            archive.Manifest.CancelledAt = null;
            archive.Checkpoint();
            if (archive.Manifest.RewriteIncomplete is false && string.IsNullOrWhiteSpace(archive.Manifest.Result) is false)
            {
                LastText = archive.Manifest.Result;
                SetState("Your text is ready", LastText);
                return;
            }
            // A recording made with the other connection mode is rejected, and its audio is kept.
            if (archive.Manifest.Settings.UsePersonalKeys != settings.UsePersonalKeys)
                throw new InvalidOperationException("This recording uses a different connection. Select its original connection in Settings → Account before retrying. Your audio has been kept.");
            archive.Manifest.KeptAfterEmptyResultAt = null;
            archive.Manifest.CancelledAt = null;
            archive.Checkpoint();
            replayStarted = true;
            var raw = await transcriber.RecoverAsync(archive, text => dispatcher.BeginInvoke(() => { if (ReferenceEquals(recovery, cancellation) && !cancellation.IsCancellationRequested) SetState("Recovering saved recording…", text); }), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // An empty transcript keeps the archive, marked with the time of the empty result, and
            // shows the empty-result notice once recovery ends.
            if (string.IsNullOrWhiteSpace(raw))
            {
                archive.KeepAfterEmptyResult(DateTimeOffset.UtcNow);
                LastText = null;
                emptyResult = true;
                SetState("Ready to dictate", "");
            }
            else
            {
                var cleaned = await pipeline.ProcessAsync(raw, archive.Manifest.Settings, AppCategory.Other, archive.Manifest.Translation, state => SetState(state), cancellation.Token, true, null, true);
                archive.Manifest.Result = cleaned.Text;
                archive.Manifest.RewriteIncomplete = cleaned.RequiresRecovery;
                archive.Manifest.Error = cleaned.RequiresRecovery ? "Rewrite provider failed; retry available" : null;
                archive.Checkpoint();
                LastText = cleaned.Text; SetState("Your text is ready", cleaned.Text);
            }
        }
        catch (OperationCanceledException) { SetState("Recovery cancelled. Your audio is saved.", ""); return; }
        catch (Exception) { if (replayStarted) { archive.Manifest.Error = "Recovery failed; retry available"; try { archive.Checkpoint(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } throw; }
        finally
        {
            recovery = null;
            // Recomputes paste-last availability now that recovery no longer counts as busy.
            SetState(State);
            if (emptyResult) BriefNotice?.Invoke(EmptyResultNotice);
        }
    }

    /// <summary>
    /// The first call starts disposal. Later calls return the same task.
    /// </summary>
    public ValueTask DisposeAsync() => new(shutdown ??= DisposeCoreAsync());
    /// <summary>
    /// Stops input sources first, then cancels every job under the semaphore. It waits for all
    /// tracked tasks, disposes the transcriber, and finally disposes archives while holding
    /// deliveryQueue so no drain is inserting.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        if (disposed) return;

        disposed = true;
        timer.Stop();
        Shortcuts.Dispose();
        starting?.Cancel();
        recovery?.Cancel();
        Sound("cancel");
        await transition.WaitAsync();
        try
        {
            var capture = warmCapture;
            warmCapture = null;
            if (capture is not null)
                try { await capture.DisposeAsync(); }
                catch (Exception) { }
            foreach (var job in jobs.Values.ToArray())
            {
                job.Cancelled = true;
                job.Cancellation.Cancel();
                _ = job.Audio.Writer.TryComplete();
            }
            if (active is { } current)
            {
                active = null;
                Track(StopCancelledAsync(current));
            }
        }
        finally { transition.Release(); }
        // Repeats until the set is empty, because tasks that finish can still start and track new
        // ones.
        while (operations.Count > 0)
        {
            try { await Task.WhenAll(operations.ToArray()); }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            operations.RemoveWhere(operation => operation.IsCompleted);
        }

        await transcriber.DisposeAsync();

        await deliveryQueue.WaitAsync();
        try
        {
            foreach (var job in jobs.Values.ToArray())
            {
                job.Archive.Dispose();
                Remove(job);
            }
        }
        finally
        {
            deliveryQueue.Release();
        }
    }

    /// <summary>
    /// A null path stops and releases the current player. Otherwise a new player for that file
    /// starts playing asynchronously.
    /// </summary>
    private void PlayNativeCue(string? path)
    {
        if (path is null)
        {
            activeSound?.Stop();
            activeSound?.Dispose();
            activeSound = null;
            return;
        }
        activeSound = new(path);
        activeSound.Play();
    }
}
