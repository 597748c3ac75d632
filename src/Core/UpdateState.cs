/*
 * Tracks one application update through checking, downloading, staging and installation, and
 * decides when a staged installer may run. Callers report progress with BeginCheck, Found,
 * Downloading, Downloaded and Stage, and feed the current workload through SetContext. Before
 * installing, they claim a Ticket with TakeInstallation and confirm it with PrepareInstallation. A
 * generation counter voids any ticket issued before a later Stage, Defer or failure, and Status
 * turns the phase and workload into user-facing text.
 */
namespace ValriNor.Core;

/// Automatic installation belongs to the existing application, outside both
/// completed work and editable settings.
public sealed class UpdateState
{
    /// <summary>
    /// A snapshot of what the user is doing. Settings that are only visible block automatic
    /// installs but not user-initiated ones, while editing settings blocks both.
    /// </summary>
    public readonly record struct Context(
        bool DictationBusy,
        bool PresentationBusy,
        bool SettingsVisible,
        bool SettingsEditing
    )
    {
        public bool ProtectedWork => DictationBusy || PresentationBusy || SettingsEditing;
    }

    public enum Phase
    {
        Idle,
        Checking,
        Available,
        Downloading,
        Downloaded,
        Ready,
        Installing,
        UpToDate,
        Finished,
        Cancelled,
        Failed,
    }

    /// <summary>
    /// Proof of a claimed installation; Generation must still equal the current counter when the
    /// ticket is redeemed.
    /// </summary>
    public readonly record struct Ticket(long Generation, bool UserInitiated);

    /// <summary>
    /// Records whether the running installation was started by the user; CanRelaunch reuses it.
    /// </summary>
    private bool explicitIntent;
    private long generation;
    /// <summary>
    /// The time at which the app last became idle for automatic installs, or null while any
    /// blocking condition holds.
    /// </summary>
    private double? idleSince;

    public Phase Current { get; private set; } = Phase.Idle;
    public string? Version { get; private set; }
    public string? Failure { get; private set; }
    public Context Work { get; private set; }
    public bool AutomaticInstallEnabled { get; private set; }
    public bool HasStagedInstall { get; private set; }
    public bool HasQueuedInstall { get; private set; }
    public bool Installing { get; private set; }

    public bool CanRestart =>
        HasStagedInstall && !Installing && !HasQueuedInstall && !Work.ProtectedWork;

    public bool CanCheck =>
        !HasStagedInstall
        && !Installing
        && Current != Phase.Checking
        && Current != Phase.Downloading
        && !Work.DictationBusy;

    public void SetContext(Context context, bool automatic, double now)
    {
        // Switching automatic installs on or off restarts the idle clock, even if the app was
        // already idle.
        if (AutomaticInstallEnabled != automatic)
        {
            idleSince = null;
        }
        Work = context;
        AutomaticInstallEnabled = automatic;
        UpdateIdle(now);
    }

    private void UpdateIdle(double now)
    {
        if (Work.ProtectedWork || Work.SettingsVisible || !AutomaticInstallEnabled)
        {
            idleSince = null;
            return;
        }
        idleSince ??= now;
    }

    /// <summary>
    /// A user request only needs no protected work. An automatic one also needs 15 units of
    /// unbroken idle time: idle since 100 means eligible from now = 115.
    /// </summary>
    private bool Eligible(bool user, double now)
    {
        if (Work.ProtectedWork)
        {
            return false;
        }
        return user
            || (
                AutomaticInstallEnabled
                && !Work.SettingsVisible
                && idleSince is double started
                && now - started >= 15
            );
    }

    public bool CanRelaunch(double now) => Installing && Eligible(explicitIntent, now);

    /// <summary>
    /// Check and download reports are ignored once an installer is staged or running, so a late
    /// check result cannot overwrite Ready or Installing.
    /// </summary>
    public void BeginCheck()
    {
        if (HasStagedInstall || Installing)
        {
            return;
        }
        Current = Phase.Checking;
        Version = Failure = null;
    }

    public void Found(string version)
    {
        if (HasStagedInstall || Installing)
        {
            return;
        }
        Version = version;
        Current = Phase.Available;
    }

    public void Downloading(string version)
    {
        if (HasStagedInstall || Installing)
        {
            return;
        }
        Version = version;
        Current = Phase.Downloading;
    }

    public void Downloaded(string version)
    {
        if (HasStagedInstall || Installing)
        {
            return;
        }
        Version = version;
        Current = Phase.Downloaded;
    }

    public void Stage(string version, double now)
    {
        // Staging a new installer invalidates older tickets and clears any half-claimed
        // installation.
        generation++;
        HasQueuedInstall = Installing = explicitIntent = false;
        Version = version;
        HasStagedInstall = true;
        Failure = null;
        Current = Phase.Ready;
        idleSince = null;
        UpdateIdle(now);
    }

    public Ticket? TakeInstallation(double now, bool userInitiated = false)
    {
        UpdateIdle(now);
        // Marks the install as queued, so a second caller gets null until PrepareInstallation or
        // Defer clears the flag.
        if (!HasStagedInstall || HasQueuedInstall || Installing || !Eligible(userInitiated, now))
        {
            return null;
        }
        HasQueuedInstall = true;
        return new Ticket(generation, userInitiated);
    }

    public bool PrepareInstallation(Ticket ticket, double now)
    {
        if (ticket.Generation != generation || !HasQueuedInstall)
        {
            return false;
        }
        HasQueuedInstall = false;
        // Eligibility is checked again because the workload may have changed between claiming and
        // preparing. The queue flag is already cleared, so a refused ticket cannot be retried.
        if (!HasStagedInstall || !Eligible(ticket.UserInitiated, now))
        {
            return false;
        }
        Installing = true;
        explicitIntent = ticket.UserInitiated;
        Current = Phase.Installing;
        return true;
    }

    public void Defer(double now)
    {
        generation++;
        HasQueuedInstall = Installing = explicitIntent = false;
        // Keeps the staged installer but starts a fresh idle wait, so an automatic install cannot
        // fire right after a deferral.
        Current = HasStagedInstall ? Phase.Ready : Phase.Cancelled;
        idleSince = null;
        UpdateIdle(now);
    }

    public void Finish(Phase outcome, string? error = null)
    {
        // A plain Finished report only closes an Idle or Checking phase; otherwise it leaves every
        // flag untouched.
        if (outcome == Phase.Finished)
        {
            if (Current == Phase.Idle || Current == Phase.Checking)
            {
                Current = outcome;
            }
            return;
        }
        // Any other outcome discards the staged installer and voids outstanding tickets.
        generation++;
        HasQueuedInstall = Installing = HasStagedInstall = explicitIntent = false;
        Current = outcome;
        Failure = error;
        if (outcome == Phase.UpToDate)
        {
            Version = Failure = null;
        }
    }

    public string Status
    {
        get
        {
            var label = Version is string version ? "Version " + version : "The update";
            // The Ready arms are tried in order, so when dictation is busy and settings are being
            // edited, the dictation message wins. Finished falls through to the default arm.
            return Current switch
            {
                Phase.Idle => "Updates are checked securely in the background.",
                Phase.Checking => "Checking for updates…",
                Phase.Available => label + " is available. Choose Download update.",
                Phase.Downloading => "Downloading " + label.ToLowerInvariant() + "…",
                Phase.Downloaded => label + " is downloaded. Verifying the installer…",
                Phase.Ready when Work.DictationBusy => label
                    + " is ready. Finish dictation before restarting to update.",
                Phase.Ready when Work.PresentationBusy => label
                    + " is ready. Finish with your result or recovery controls before restarting.",
                Phase.Ready when Work.SettingsEditing => label
                    + " is ready. Save or discard your changes before restarting to update.",
                Phase.Ready when Work.SettingsVisible && AutomaticInstallEnabled => label
                    + " is ready. Restart to update, or close this window to install after a short idle period.",
                Phase.Ready when AutomaticInstallEnabled => label
                    + " is ready. It will install after 15 seconds of idle time.",
                Phase.Ready => label + " is ready. Restart to update when you are ready.",
                Phase.Installing => "Installing " + label.ToLowerInvariant() + "…",
                Phase.UpToDate => "You're up to date.",
                Phase.Cancelled => "Update cancelled. You can check again when ready.",
                Phase.Failed => "The update could not complete. " + Failure + " You can try again.",
                _ => "Update check completed.",
            };
        }
    }
}
