/*
 * Stores a recording as raw 16-bit PCM next to a JSON manifest, in its own directory under the
 * storage's recovery root. An archive holds an exclusive ".lock" file for its whole life, so two
 * archives can never work on one directory at once. One constructor starts a new capture, and the
 * other reopens an existing directory after checking every saved checkpoint against the audio
 * file's real length. During capture, audio appends and segment, soft-commit and transcript
 * updates all run under one lock, and most of them rewrite the manifest. Static helpers list,
 * prune and delete archive directories and skip any that are locked or damaged.
 */
using System.IO;
using System.Text.Json;

namespace ValriNor.Core;
public sealed class RecordingArchive : IDisposable
{
    public RecordingArchive(Storage storage, Settings settings, bool translation)
    {
        Manifest = new RecordingManifest
        {
            Settings = settings.Snapshot(), SampleRate = settings.SampleRate, Translation = translation
        };
        DirectoryPath = Path.Combine(storage.RecoveryRoot, Manifest.Id);
        Directory.CreateDirectory(DirectoryPath);
        // The lease is taken before the audio file exists, so a second archive or Delete on this
        // directory fails with an IOException; CreateNew also fails if audio.pcm is already there.
        lease = new FileStream(Path.Combine(DirectoryPath, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            writer = new FileStream(AudioPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 8192, FileOptions.WriteThrough);
            // Writing the first manifest at once makes the directory visible to List even before
            // any audio arrives.
            Checkpoint();
        }
        catch
        {
            // The writer and the lease are released before rethrowing, but the directory and any
            // files already created stay on disk.
            try { writer?.Dispose(); } finally { writer = null; lease.Dispose(); }
            throw;
        }
    }
    public string DirectoryPath { get; }
    public string AudioPath => Path.Combine(DirectoryPath, "audio.pcm");
    public RecordingManifest Manifest { get; }
    /// <summary>
    /// Samples are 16-bit mono, two bytes each: 32000 bytes at 16000 Hz is 1.0 second.
    /// </summary>
    public double Seconds => Manifest.ByteCount / (double)(Manifest.SampleRate * 2);
    private FileStream? writer;
    private readonly FileStream lease;
    private readonly object gate = new();
    /// <summary>
    /// Reopens a recovery directory without opening a writer, so Append on a reopened archive
    /// throws InvalidOperationException.
    /// </summary>
    public RecordingArchive(string directory)
    {
        DirectoryPath = directory;
        lease = new FileStream(Path.Combine(directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            Manifest = JsonSerializer.Deserialize<RecordingManifest>(File.ReadAllText(Path.Combine(directory, "manifest.json"))) ?? throw new InvalidDataException("Invalid recovery manifest.");
            long size = new FileInfo(AudioPath).Length;
            if (Manifest.Settings == null || Manifest.Transcripts == null || Manifest.SegmentEnds == null || Manifest.SoftCommitOffsets == null || !Enum.IsDefined(Manifest.Settings.Engine) || !Enum.IsDefined(Manifest.Settings.Mode) || Manifest.SampleRate != Manifest.Settings.SampleRate) throw new InvalidDataException("The saved recording settings or checkpoints are damaged; it has been preserved.");
            Manifest.Settings.Validate();
            // Segment ends must rise strictly from 0, be even and fit the file: with a 40000-byte
            // file, ends [32000, 48000] fail because 48000 exceeds the size.
            if (size % 2 != 0 || Manifest.SampleRate is not (16000 or 24000) || Manifest.SegmentEnds.Where((x, i) => x <= (i == 0 ? 0 : Manifest.SegmentEnds[i - 1]) || x > size || x % 2 != 0).Any()) throw new InvalidDataException("The recording is incomplete or damaged; it has been preserved.");
            // Transcript keys must point at a sealed segment.
            if (Manifest.Transcripts.Any(x => x.Key < 0 || x.Key >= Manifest.SegmentEnds.Count || x.Value == null)) throw new InvalidDataException("Invalid saved transcript checkpoint; the audio has been preserved.");
            foreach (var (index, offsets) in Manifest.SoftCommitOffsets)
            {
                if (index < 0 || index > Manifest.SegmentEnds.Count) throw new InvalidDataException("Invalid saved soft-commit section.");
                // An index equal to SegmentEnds.Count is the open section after the last seal,
                // bounded by the file size; offsets in a section must rise strictly and stay even.
                long s = index == 0 ? 0 : Manifest.SegmentEnds[index - 1], e = index < Manifest.SegmentEnds.Count ? Manifest.SegmentEnds[index] : size, previous = s;
                if (offsets == null) throw new InvalidDataException("Invalid saved soft-commit offset.");
                foreach (long offset in offsets)
                {
                    if (offset <= previous || offset > e || offset % 2 != 0) throw new InvalidDataException("Invalid saved soft-commit offset.");
                    previous = offset;
                }
            }
            // ByteCount comes from the file's real length, so audio appended after the last
            // checkpoint is kept.
            Manifest.ByteCount = size;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }
    public void Append(byte[] pcm)
    {
        lock (gate)
        {
            if (writer == null) throw new InvalidOperationException("Recording has stopped.");
            // Odd lengths are rejected so the file stays a whole number of samples, which
            // reopening requires.
            if (pcm.Length % 2 != 0) throw new InvalidDataException("PCM frames must be aligned.");
            writer.Write(pcm);
            // ByteCount grows only after the flush returns, and it is not checkpointed here;
            // reopening recomputes it from the file.
            writer.Flush(true);
            Manifest.ByteCount += pcm.Length;
        }
    }
    public void Checkpoint()
    {
        // The gate is reentrant, so methods already holding it can call this.
        lock (gate) Storage.AtomicJson(Path.Combine(DirectoryPath,"manifest.json"), Manifest);
    }
    public SortedDictionary<int, string> TranscriptsSnapshot()
    {
        // The copy is taken under the lock so callers can read it while later commits change the
        // manifest.
        lock (gate) return new SortedDictionary<int, string>(Manifest.Transcripts);
    }
    public void SealSegment(int index, long end)
    {
        lock (gate)
        {
            // ElementAtOrDefault yields 0 for a negative or too-large index instead of throwing,
            // and the range check below then rejects that index.
            long start = index==0?0:Manifest.SegmentEnds.ElementAtOrDefault(index-1);
            if (index < 0 || end <= start || end > Manifest.ByteCount || end % 2 != 0 || index > Manifest.SegmentEnds.Count) throw new InvalidDataException("Invalid recording segment boundary.");
            // Sealing an already sealed index with the same end only checkpoints again, so
            // recovery can replay seals; a different end throws.
            if (index == Manifest.SegmentEnds.Count) Manifest.SegmentEnds.Add(end);
            else if (Manifest.SegmentEnds[index] != end) throw new InvalidDataException("Recording segments changed during recovery.");
            Checkpoint();
        }
    }
    public void RecordSoftCommit(int index, long offset)
    {
        lock (gate)
        {
            if (index < 0 || index > Manifest.SegmentEnds.Count) throw new InvalidDataException("Invalid soft-commit section.");
            // Previous is the section's last offset or else its start: after SegmentEnds [32000]
            // with offsets [40000] for section 1, the next offset must exceed 40000.
            long section = index==0?0:Manifest.SegmentEnds[index-1], previous = Manifest.SoftCommitOffsets.GetValueOrDefault(index)?.LastOrDefault(section) ?? section;
            // The upper bound is the captured length, not the segment end that reopening checks.
            if (offset <= previous || offset > Manifest.ByteCount || offset % 2 != 0) throw new InvalidDataException("Invalid soft-commit offset.");
            var offsets = Manifest.SoftCommitOffsets.GetValueOrDefault(index) ?? [];
            offsets.Add(offset);
            Manifest.SoftCommitOffsets[index]=offsets;
            Checkpoint();
        }
    }
    public void CommitSegment(int index, long end, string transcript)
    {
        lock (gate)
        {
            long start = index == 0 ? 0 : Manifest.SegmentEnds.ElementAtOrDefault(index - 1);
            if (index < 0 || index > Manifest.SegmentEnds.Count || end <= start || end > Manifest.ByteCount || end % 2 != 0 || transcript == null) throw new InvalidDataException("Invalid recording segment boundary.");
            // An existing index with the same end keeps its boundary, and its transcript is
            // overwritten.
            if (index == Manifest.SegmentEnds.Count) Manifest.SegmentEnds.Add(end);
            else if (index >= Manifest.SegmentEnds.Count || Manifest.SegmentEnds[index] != end) throw new InvalidDataException("Recording segments changed during recovery.");
            Manifest.Transcripts[index] = transcript;
            Checkpoint();
        }
    }
    public void FinishCapture()
    {
        // The writer is disposed even if the flush throws, but then CaptureComplete is not set or
        // saved.
        lock (gate) { try { writer?.Flush(true); } finally { writer?.Dispose(); writer = null; } Manifest.CaptureComplete = true; Checkpoint(); }
    }
    public void KeepAfterEmptyResult(DateTimeOffset now)
    {
        lock (gate)
        {
            // Blank transcripts are removed so those segments count as untranscribed; ToArray
            // avoids changing the dictionary while it is being enumerated.
            foreach (int index in Manifest.Transcripts.Where(x => string.IsNullOrWhiteSpace(x.Value)).Select(x => x.Key).ToArray()) Manifest.Transcripts.Remove(index);
            Manifest.KeptAfterEmptyResultAt = now;
            Manifest.TranscriptionComplete = false;
            Manifest.Result = null;
            Checkpoint();
        }
    }
    public void Dispose()
    {
        lock (gate) { try { writer?.Dispose(); } finally { writer = null; lease.Dispose(); } }
    }
    public static IEnumerable<string> List(Storage storage) =>
        Directory.Exists(storage.RecoveryRoot) ? Directory.EnumerateDirectories(storage.RecoveryRoot).Where(x => !Path.GetFileName(x).Contains(".discarded-", StringComparison.Ordinal) && File.Exists(Path.Combine(x, "manifest.json"))).OrderByDescending(x => x) : [];
    public static void PruneCompleted(Storage storage, DateTimeOffset now)
    {
        // The list is materialised before any directory is renamed.
        foreach (string dir in List(storage).ToArray())
        {
            try
            {
                bool delete;
                // Only archives with no error or capture warning go. A cancelled one goes 24 hours
                // after cancellation, even if undelivered. Otherwise one kept after an empty
                // result goes 24 hours after that. Otherwise it must be fully transcribed,
                // delivered and over 24 hours old.
                using (var archive = new RecordingArchive(dir)) delete = archive.Manifest.Error == null && archive.Manifest.CaptureWarning == null && (archive.Manifest.CancelledAt is { } cancelled ? now - cancelled > TimeSpan.FromHours(24) : archive.Manifest.KeptAfterEmptyResultAt is { } kept ? now - kept > TimeSpan.FromHours(24) : archive.Manifest.TranscriptionComplete && archive.Manifest.Delivered && now - archive.Manifest.Created > TimeSpan.FromHours(24));
                if (delete) Delete(dir);
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidDataException) { }
        }
    }
    public static void Delete(string directory)
    {
        string moved=directory+".discarded-"+Guid.NewGuid().ToString("N");
        // Opening and closing the lock throws if an archive holds it, before anything moves.
        using (new FileStream(Path.Combine(directory,".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) { }
        // The rename to a unique name hides the directory from List even if the recursive delete
        // stops partway.
        Directory.Move(directory,moved);
        Directory.Delete(moved,true);
    }
}
