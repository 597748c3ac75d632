/*
 * Keeps the app's local data as JSON files under one root folder: history, per-entry usage
 * records, usage coverage ranges, settings and provider keys protected with DPAPI. The Storage
 * constructor loads history, then usage (migrating it once from history when no usage file
 * exists), then coverage. Every save goes through Write, which holds a lock, copies aside a file
 * that earlier failed to read, and replaces the target through a temporary file. ClearHistory,
 * RemoveHistory, RestoreHistory, AddUsage and ClearUsage write the file before changing memory.
 * KeyStore reads credentials.json from the same root and saves through Storage.Write.
 */
using ValriNor.Providers;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValriNor.Core;

public sealed class Storage
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    public string Root { get; }
    public string RecoveryRoot => Path.Combine(Root, "Recovery");
    public ObservableCollection<HistoryEntry> History { get; } = [];
    private readonly List<UsageRecord> usage = [];
    public IReadOnlyList<UsageRecord> Usage => usage.AsReadOnly();
    public event Action? UsageChanged;
    /// <summary>
    /// Day-key ranges tagged History (backfilled from past records) or Tally (live counting); a
    /// range with a null To is open, meaning counting is currently on.
    /// </summary>
    private readonly List<UsageCoverageRange> coverage = [];
    public IReadOnlyList<UsageCoverageRange> UsageCoverage => coverage.AsReadOnly();
    public string? UsageWarning { get; private set; }
    private readonly object gate = new();
    /// <summary>
    /// Names of files that failed to read; Write copies such a file aside before replacing it, so
    /// damaged data survives.
    /// </summary>
    private readonly HashSet<string> unreadable = [];
    /// <summary>
    /// Set only by ResetLocalData and never cleared here, so every later Write throws.
    /// </summary>
    private bool resetting;
    public string? Warning { get; private set; }

    public Storage(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Expertise", "Typer");
        Directory.CreateDirectory(Root); Directory.CreateDirectory(RecoveryRoot);
        // An entry missing any required field marks history.json unreadable, so the next history
        // save first keeps a copy of the original.
        foreach (var h in Read<List<HistoryEntry>>("history.json") ?? [])
            if (h is not null && h.Id is not null && h.Text is not null && h.Raw is not null && h.Mode is not null && h.Engine is not null) History.Add(h);
            else { unreadable.Add("history.json"); Warning = "Some saved history could not be read. The existing file has been preserved."; }
        // Without usage.json, usage is migrated from history once; settings that are missing or
        // unreadable count as statistics enabled.
        var hadUsageFile = File.Exists(Path.Combine(Root, "usage.json"));
        Settings? savedSettings = null;
        if (hadUsageFile) usage.AddRange((Read<List<UsageRecord>>("usage.json") ?? []).Where(x => x is not null));
        else
        {
            savedSettings = Read<Settings>("settings.json");
            if (savedSettings?.KeepUsageStatistics ?? true)
                usage.AddRange(History.Select(UsageRecord.From).OfType<UsageRecord>().DistinctBy(x => x.Id));
            // Writing usage.json even when it is empty marks the migration as done for later
            // starts.
            try { Write("usage.json", usage); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Warning = UsageWarning = "Usage totals could not be saved. Existing records are unchanged."; }
        }
        LoadCoverage(!hadUsageFile, savedSettings);
    }

    private void LoadCoverage(bool migratedNow, Settings? saved)
    {
        var coverageExists = File.Exists(Path.Combine(Root, "usage-coverage.json"));
        var read = coverageExists ? Read<UsageCoverageFile>("usage-coverage.json") : null;
        // A coverage file that is missing, unreadable or fails UsageDays.IsValid falls through to
        // rebuilding.
        if (read?.Coverage is { } ranges && UsageDays.IsValid(ranges))
        {
            coverage.AddRange(ranges);
            return;
        }
        if (coverageExists)
        {
            unreadable.Add("usage-coverage.json");
            UsageWarning = "Usage statistics couldn't be read. A copy was kept and counting started again.";
        }

        // Day keys are compared with ordinal string order throughout this class, here to find the
        // earliest and latest active days.
        var active = usage.Where(x => !string.IsNullOrWhiteSpace(x.Id) && x.Words > 0)
            .Select(x => UsageDays.Key(x.Date)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // Backfill happens only when no coverage file existed, so a damaged file restarts counting
        // with no History range.
        if (!coverageExists && active.Length > 0)
        {
            var today = UsageDays.Key(DateTime.Today);
            var first = active[0];
            // History holds at most 500 entries, so at the cap older ones may have been dropped
            // and the first day is passed through UsageDays.Shift before it starts the range.
            if (migratedNow && History.Count >= 500) first = UsageDays.Shift(first, 1);
            // If history saving was off when migrating, the range ends at the last active day
            // rather than today. Either end is capped at today.
            var to = migratedNow && saved?.SaveHistory == false ? active[^1] : today;
            if (string.CompareOrdinal(to, today) > 0) to = today;
            if (string.CompareOrdinal(first, to) <= 0)
                coverage.Add(new UsageCoverageRange(first, to, UsageCoverageRange.History));
        }
        // Saving even an empty list creates the file, so the backfill branch does not run again on
        // later starts.
        PersistCoverage();
    }

    private void PersistCoverage()
    {
        try { Write("usage-coverage.json", new UsageCoverageFile { Coverage = [.. coverage] }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { UsageWarning = "Usage statistics couldn't be saved. Counts since the last save may be lost when the app quits."; }
    }

    /// <summary>
    /// Enabling reopens the last Tally range if it ends today or later, otherwise opens a new one
    /// from today (or from a later stored end). Disabling closes the open range at today, but never
    /// before its From. Example: a range opened and closed the same day becomes From = To = today.
    /// </summary>
    public void SetUsageStatistics(bool enabled)
    {
        lock (gate)
        {
            var today = UsageDays.Key(DateTime.Today);
            var openIndex = coverage.FindLastIndex(x => x.To is null);
            if (enabled)
            {
                if (openIndex >= 0) return;
                var last = coverage.LastOrDefault();
                if (last?.Source == UsageCoverageRange.Tally && last.To is { } lastDay && string.CompareOrdinal(lastDay, today) >= 0)
                    coverage[^1] = last with { To = null };
                else
                {
                    var from = last?.To is { } end && string.CompareOrdinal(end, today) > 0 ? end : today;
                    coverage.Add(new UsageCoverageRange(from, null, UsageCoverageRange.Tally));
                }
            }
            else
            {
                if (openIndex < 0) return;
                var current = coverage[openIndex];
                coverage[openIndex] = current with { To = string.CompareOrdinal(today, current.From) >= 0 ? today : current.From };
            }
        }
        // Saving and the event happen after the lock is released. Write takes the same lock again.
        PersistCoverage(); UsageChanged?.Invoke();
    }

    /// <summary>
    /// Returns default both for a missing file and for one that fails to read. Only the failure
    /// marks the file unreadable and sets Warning.
    /// </summary>
    public T? Read<T>(string file)
    {
        var path = Path.Combine(Root, file); if (!File.Exists(path)) return default;
        try
        { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        { unreadable.Add(file); Warning = $"Could not read {file}. The existing file has been preserved."; return default; }
    }

    /// <summary>
    /// The copy gets a random suffix, so repeated failures never overwrite an earlier copy. The
    /// file leaves the unreadable set only after AtomicJson succeeds.
    /// </summary>
    public void Write<T>(string file, T value) { lock (gate) { if (resetting) throw new InvalidOperationException("Typer is resetting; local data cannot be saved."); var path = Path.Combine(Root, file); if (unreadable.Contains(file) && File.Exists(path)) File.Copy(path, path + ".unreadable-" + Guid.NewGuid().ToString("N")); AtomicJson(path, value); unreadable.Remove(file); } }
    public Settings ReadSettings()
    {
        var settings = Read<Settings>("settings.json");
        if (settings is null)
        {
            var credentials = Read<Dictionary<string, string>>("credentials.json");
            // A credentials file that exists but cannot be read still counts as having
            // credentials.
            var hasCredentials = credentials is null
                ? File.Exists(Path.Combine(Root, "credentials.json"))
                : new[] { "openai", "anthropic", "assemblyai", "typesafe" }.Any(credentials.ContainsKey);
            var profile = Settings.NewProfile(hasCredentials);
            profile.OnboardingComplete = HasPreviousUse(profile);
            // If settings.json exists but read as null, it is left in place and the new profile is
            // only returned.
            if (!File.Exists(Path.Combine(Root, "settings.json")))
                try { Write("settings.json", profile); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Warning = "Could not save the connection choice. Existing keys and recordings have been preserved."; }
            return profile;
        }
        // Settings that fail validation yield defaults without writing, so the file is kept until
        // the next save copies it aside.
        try { settings.Validate(); }
        catch (InvalidDataException)
        { unreadable.Add("settings.json"); Warning = "The saved settings are damaged. Defaults are available; the existing file has been preserved."; return new(); }
        // A one-time upgrade: it never clears an OnboardingComplete already set, and version 1
        // stops it from running again.
        if (settings.SetupFlowVersion < 1)
        {
            settings.OnboardingComplete |= HasPreviousUse(settings);
            settings.SetupFlowVersion = 1;
            try { Write("settings.json", settings); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Warning = "Could not save the setup upgrade. Your existing settings and recordings are preserved."; }
        }
        return settings;
    }

    /// <summary>
    /// Checks in order: any history text, then any delivered recording with a result, then a stored
    /// key for the provider that the settings select.
    /// </summary>
    private bool HasPreviousUse(Settings settings)
    {
        if (History.Any(item => !string.IsNullOrWhiteSpace(item.Text)))
            return true;
        foreach (var recording in RecordingArchive.List(this))
            try
            { using var archive = new RecordingArchive(recording); if (archive.Manifest.Delivered && !string.IsNullOrWhiteSpace(archive.Manifest.Result)) return true; }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException) { }
        var credentials = Read<Dictionary<string, string>>("credentials.json");
        var activeProvider = settings.UsePersonalKeys
            ? settings.Engine == RecognitionEngine.AssemblyAI ? "assemblyai" : "openai"
            : ExpertiseAccount.DevelopmentBuild ? "expertise-account-dev" : "expertise-account";
        return credentials?.TryGetValue(activeProvider, out var value) == true && !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// The temp name is unique and created with CreateNew. Data is flushed to disk before File.Move
    /// replaces the target, so readers see the old file or the complete new one. The finally block
    /// removes the temp file if the move did not happen.
    /// </summary>
    public static void AtomicJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { JsonSerializer.Serialize(stream, value, Json); stream.Flush(true); }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Newest entries go first, and the list is trimmed to 500 before the whole list is written.
    /// </summary>
    public void AddHistory(HistoryEntry item)
    {
        History.Insert(0, item);
        while (History.Count > 500) History.RemoveAt(History.Count - 1);
        Write("history.json", History.ToArray());
    }

    /// <summary>
    /// Deletes the whole root, including credentials and recordings kept under it. A missing root
    /// is ignored.
    /// </summary>
    public void ResetLocalData()
    {
        lock (gate)
        {
            resetting = true;
            try { Directory.Delete(Root, true); } catch (DirectoryNotFoundException) { }
            History.Clear(); usage.Clear(); coverage.Clear();
        }
    }

    public void ClearHistory()
    {
        Write("history.json", Array.Empty<HistoryEntry>());
        History.Clear();
    }

    /// <summary>
    /// Returns the first match and its position for RestoreHistory, but removes every entry with
    /// that id. Returns null when none matched, after writing the unchanged list.
    /// </summary>
    public (HistoryEntry Item, int Index)? RemoveHistory(string id)
    {
        var index = -1;
        for (var i = 0; i < History.Count; i++) if (History[i].Id == id) { index = i; break; }
        var remaining = History.Where(x => x.Id != id).ToArray(); Write("history.json", remaining);
        var removed = index >= 0 ? History[index] : null;
        foreach (var item in History.Where(x => x.Id == id).ToArray()) History.Remove(item);
        return removed is null ? null : (removed, index);
    }

    /// <summary>
    /// Does nothing if the id is already present. The index is clamped: with 3 entries, index 7
    /// inserts at 3.
    /// </summary>
    public void RestoreHistory(HistoryEntry item, int index)
    {
        if (History.Any(x => x.Id == item.Id)) return;
        var merged = History.ToList();
        index = Math.Clamp(index, 0, merged.Count);
        merged.Insert(index, item);
        Write("history.json", merged.Take(500).ToArray());
        History.Insert(index, item);
        while (History.Count > 500) History.RemoveAt(History.Count - 1);
    }

    /// <summary>
    /// Records that From rejects, or whose Id is already counted, are ignored, so adding the same
    /// entry twice counts once.
    /// </summary>
    public void AddUsage(HistoryEntry entry)
    {
        var record = UsageRecord.From(entry); if (record is null || usage.Any(x => x.Id == record.Id)) return;
        Write("usage.json", usage.Append(record).ToArray());
        usage.Add(record); UsageChanged?.Invoke();
    }

    /// <summary>
    /// If counting was on, a fresh open Tally range starting today replaces all old ranges.
    /// </summary>
    public void ClearUsage()
    {
        Write("usage.json", Array.Empty<UsageRecord>());
        usage.Clear();
        lock (gate)
        {
            var keepTallying = coverage.Any(x => x.To is null);
            coverage.Clear();
            if (keepTallying) coverage.Add(new UsageCoverageRange(UsageDays.Key(DateTime.Today), null, UsageCoverageRange.Tally));
        }
        PersistCoverage(); UsageChanged?.Invoke();
    }

    public void RecordUiFailure(Exception error)
    {
        // Errors are swallowed, including the InvalidOperationException that Write throws during a
        // reset.
        try { Write("last-ui-error.json", new { at = DateTimeOffset.UtcNow, type = error.GetType().FullName, hResult = error.HResult, stack = error.StackTrace }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }
}

/// <summary>
/// Each value is encrypted with DPAPI for the current user plus a fixed entropy and stored as
/// base64. Both methods read the whole file and hold the lock throughout.
/// </summary>
public sealed class KeyStore(Storage storage)
{
    /// <summary>
    /// Changing these bytes would make every stored key fail to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = "ValriNor.Keys.v1"u8.ToArray();
    private readonly object gate = new();
    private Dictionary<string, string> Read() { lock (gate) { var path = Path.Combine(storage.Root, "credentials.json"); return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? throw new InvalidDataException("The key store is unreadable; it has been preserved.") : []; } }
    public string Get(string provider)
    {
        lock (gate)
        {
            var credentials = Read();
            // An unknown provider yields an empty string. A value that cannot be decoded or
            // unprotected becomes an InvalidOperationException.
            if (!credentials.TryGetValue(provider, out var encoded)) return "";
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encoded), Entropy, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { throw new InvalidOperationException($"Your {provider} key could not be unlocked. Save it again in Settings → Account."); }
        }
    }
    public void Set(string provider, string value)
    {
        lock (gate)
        {
            var credentials = Read();
            // A value that is empty after trimming deletes the provider's entry instead of storing
            // it.
            value = value.Trim(); if (value.Length == 0) credentials.Remove(provider);
            else credentials[provider] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
            storage.Write("credentials.json", credentials);
        }
    }
}

/// <summary>
/// Persisted state of one recording. HasPreviousUse in Storage reads Delivered and Result to decide
/// whether the app was used before. Id defaults to a random GUID without dashes, and Created
/// defaults to the current UTC time.
/// </summary>
public sealed class RecordingManifest
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public int SampleRate { get; set; }
    public long ByteCount { get; set; }
    public Settings Settings { get; set; } = new();
    public bool CaptureComplete { get; set; }
    public bool TranscriptionComplete { get; set; }
    public bool Delivered { get; set; }
    public bool Translation { get; set; }
    public bool RewriteIncomplete { get; set; }
    public string? Result { get; set; }
    public string? Error { get; set; }
    public string? CaptureWarning { get; set; }
    public DateTimeOffset? KeptAfterEmptyResultAt { get; set; }
    public DateTimeOffset? CancelledAt { get; set; }
    public SortedDictionary<int, string> Transcripts { get; set; } = [];
    public List<long> SegmentEnds { get; set; } = [];
    public SortedDictionary<int, List<long>> SoftCommitOffsets { get; set; } = [];
}
