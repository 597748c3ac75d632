/*
 * Checks a signed update feed, downloads the installer it names, and keeps the verified installer
 * on disk until an install callback runs it. StartAsync, CheckAsync, DownloadAsync, RestartAsync
 * and the install path in Tick all run through Own, so only one operation is in flight at a time,
 * and RunAsync turns expected failures into a State.Finish result. The feed envelope must pass an
 * RSA-PSS check before its release is used. The installer's exact size, SHA-256 and publisher
 * signature are checked after download, again at startup and again just before install. The staged
 * envelope, last check time and highest verified version are kept in update-state.json, so they
 * survive restarts.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValriNor.Platform;
using ValriNor.Providers;

namespace ValriNor.Core;

public sealed class AppUpdater : IAsyncDisposable {
 static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
 /// <summary>
 /// Monotonic seconds from Stopwatch, so the timing passed to State does not move when the wall
 /// clock changes.
 /// </summary>
 static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

 readonly Storage storage;
 readonly ReleaseInfo release;
 readonly Func<Settings> settings;
 readonly Func<UpdateState.Context> context;
 readonly HttpClient http;
 /// <summary>
 /// True only when the client was created here, so DisposeAsync disposes only a client this class
 /// owns.
 /// </summary>
 readonly bool ownsHttp;
 readonly Func<string, string, string, Task> verifySignature;
 readonly string installedVersion;
 readonly string architecture;
 readonly int windowsBuild;
 readonly CancellationTokenSource lifetime = new();
 /// <summary>
 /// Has one slot, so installer checks from startup, download and install never run at the same
 /// time.
 /// </summary>
 readonly SemaphoreSlim verification = new(1);
 /// <summary>
 /// In-memory copy of update-state.json; every change here is followed by storage.Write.
 /// </summary>
 UpdateCache cache;
 /// <summary>
 /// Holds the envelope and its verified release; DownloadAsync and InstallCoreAsync need both to be
 /// set.
 /// </summary>
 UpdateEnvelope? stagedEnvelope;
 UpdateRelease? available;
 Task? operation;
 /// <summary>
 /// Set only while RunAsync is running, and linked to lifetime; CancelDownload cancels it.
 /// </summary>
 CancellationTokenSource? requestCancellation;
 bool disposed;

 public UpdateState State { get; } = new();
 public event Action? Changed;
 /// <summary>
 /// Gets the installer path and returns false to defer the install.
 /// </summary>
 public Func<string, Task<bool>>? Install { get; set; }

 public AppUpdater(Storage storage, ReleaseInfo release, Func<Settings> settings, Func<UpdateState.Context> context,
  HttpClient? http = null, Func<string, string, string, Task>? verifySignature = null, string? installedVersion = null,
  string? architecture = null, int? windowsBuild = null) {
  this.storage = storage;
  this.release = release;
  this.settings = settings;
  this.context = context;
  this.http = http ?? Endpoints.CreateClient();
  ownsHttp = http is null;
  this.verifySignature = verifySignature ?? WindowsSignature.VerifyAsync;
  this.installedVersion = installedVersion ?? ReleaseInfo.Version;
  this.architecture = architecture
                   ?? (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture
                    == System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64");
  this.windowsBuild = windowsBuild ?? Environment.OSVersion.Version.Build;
  // A missing state file starts with an empty cache.
  cache = storage.Read<UpdateCache>("update-state.json") ?? new UpdateCache(null, null, null);
  RefreshContext();
 }

 public bool IsConfigured => release.ValidUpdateConfiguration();
 public bool Busy => operation is { IsCompleted: false };
 public bool CanCheck => IsConfigured && !Busy && State.CanCheck;
 public bool CanDownload => IsConfigured && !Busy && State.Current == UpdateState.Phase.Available;
 public bool CanRestart => IsConfigured && !Busy && State.CanRestart;

 public string Status => IsConfigured
  ? State.Status
  : "Automatic updates are not configured for this build. Install a published release to receive them.";

 string CacheRoot => Path.Combine(storage.Root, "Updates");

 public static Version ParseVersion(string? value) {
  if (string.IsNullOrWhiteSpace(value)
   || !Regex.IsMatch(value, @"^\d{1,5}\.\d{1,5}\.\d{1,5}\.\d{1,5}$")
   || !Version.TryParse(value, out var parsed)
   || new[]{ parsed.Major, parsed.Minor, parsed.Build, parsed.Revision }.Any(x => x > 65535))
   throw new InvalidDataException("The update has an invalid version.");
  return parsed;
 }

 public static UpdateRelease VerifyEnvelope(UpdateEnvelope envelope, ReleaseInfo config, DateTimeOffset now) {
  // Length caps apply to the base64 text before anything is decoded: 64 KiB for the payload and
  // 4096 characters for the signature.
  if (string.IsNullOrWhiteSpace(envelope.Payload) || string.IsNullOrWhiteSpace(envelope.Signature)
   || envelope.Payload.Length > 64 * 1024 || envelope.Signature.Length > 4096)
   throw new InvalidDataException("The update feed is too large.");
  var payload = Convert.FromBase64String(envelope.Payload);
  var signature = Convert.FromBase64String(envelope.Signature);
  using var rsa = RSA.Create();
  rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(config.UpdatePublicKey), out var read);
  // The public key must be used in full by the import, with no trailing bytes, and be at least
  // 3072 bits. The signature is RSA-PSS over SHA-256.
  if (read != Convert.FromBase64String(config.UpdatePublicKey).Length || rsa.KeySize < 3072
   || !rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
   throw new InvalidDataException("The update feed signature could not be verified.");
  var release = JsonSerializer.Deserialize<UpdateRelease>(payload, Json)
   ?? throw new InvalidDataException("The update feed contains no release.");
  // Both calls are used only because they throw on bad values; their results are discarded.
  ParseVersion(release.Version); ReleaseInfo.PublicUri(release.InstallerUrl);
  // Size must be 1 byte to 512 MiB (536870912 = 512×1024×1024) and the hash must be 64 hex digits.
  // Publish time may be up to five minutes ahead to allow for clock skew, and expiry must come
  // after both now and the publish time.
  if (release.Architecture is not ("x64" or "arm64") || release.Size <= 0L
   || release.Size > 536870912L || string.IsNullOrWhiteSpace(release.Sha256)
   || !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$") || release.MinimumWindowsBuild < 26100
   || release.PublishedAt > now.AddMinutes(5) || release.ExpiresAt <= now || release.ExpiresAt <= release.PublishedAt)
   throw new InvalidDataException("The update feed contains an invalid or expired release.");
  return release;
 }

 /// <summary>
 /// Blocks rollback. A release equal to the highest verified one still passes, so the same release
 /// can be offered again.
 /// </summary>
 void ValidateTarget(UpdateRelease value) {
  if (value.Architecture != architecture) throw new InvalidDataException("The update is for a different Windows architecture.");
  if (value.MinimumWindowsBuild > windowsBuild) throw new InvalidDataException("This update needs a newer Windows version.");
  if (ParseVersion(value.Version) <= ParseVersion(installedVersion)) throw new InvalidDataException("This update is not newer than the installed app.");
  var highest = cache.HighestVersion;
  if (highest is not null && ParseVersion(value.Version) < ParseVersion(highest))
   throw new InvalidDataException("The feed offered an older release than one already verified.");
 }

 string InstallerPath(UpdateRelease value)
  => Path.Combine(CacheRoot, value.Version + "-" + value.Architecture + "-" + value.Sha256.ToUpperInvariant() + ".exe");

 public void RefreshContext() {
  var current = settings();
  // Automatic mode is true only when both automatic checking and automatic downloading are on.
  State.SetContext(context(), current.AutomaticallyCheckForUpdates && current.AutomaticallyDownloadUpdates, Now);
 }

 void Notify() { if (!disposed) Changed?.Invoke(); }

 /// <summary>
 /// While busy, returns the running task, so a second request joins the first instead of starting
 /// another.
 /// </summary>
 Task Own(Func<Task> action) {
  if (disposed) return Task.CompletedTask;
  if (Busy) return operation!;
  operation = RunAsync(action);
  return operation;
 }

 async Task RunAsync(Func<Task> action) {
  // Linked to lifetime, so disposal also cancels request-scoped work.
  requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  // Cancellation caused by disposal ends silently, any other cancellation becomes Cancelled, and
  // the listed exceptions become Failed. Only InvalidDataException messages are shown to the user.
  // Other exception types propagate.
  try { await action(); }
  catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
  catch (OperationCanceledException) { State.Finish(UpdateState.Phase.Cancelled); }
  catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or IOException or CryptographicException or FormatException
   or JsonException or InvalidOperationException or System.ComponentModel.Win32Exception) {
   State.Finish(UpdateState.Phase.Failed, exception is InvalidDataException ? exception.Message : "Check your connection and try again.");
  } finally { requestCancellation?.Dispose(); requestCancellation = null; Notify(); }
 }

 /// <summary>
 /// Restores a staged release from the cache and checks the envelope again at the current time, so
 /// an expired staged release fails here.
 /// </summary>
 public Task StartAsync() => Own(async () => {
  if (!IsConfigured) return;
  var staged = cache.Staged;
  if (staged is null) return;
  var candidate = VerifyEnvelope(staged, release, DateTimeOffset.UtcNow);
  if (ParseVersion(candidate.Version) <= ParseVersion(installedVersion)) {
   // The installed app has caught up with the staged release, so it is dropped.
   cache = cache with { Staged = null }; storage.Write("update-state.json", cache); return;
  }
  ValidateTarget(candidate);
  await VerifyInstallerAsync(InstallerPath(candidate), candidate, lifetime.Token);
  available = candidate; stagedEnvelope = staged; State.Stage(candidate.Version, Now); Notify();
 });

 public Task CheckAsync(bool userInitiated = true) => Own(async () => {
  RefreshContext();
  if (!IsConfigured || !State.CanCheck || (!userInitiated && !settings().AutomaticallyCheckForUpdates)) return;
  // LastCheck is saved before the request, so a failed check still spaces out Tick's hourly
  // retries.
  State.BeginCheck(); cache = cache with { LastCheck = DateTimeOffset.UtcNow }; storage.Write("update-state.json", cache); Notify();
  using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, requestCancellation!.Token);
  // Combines the 30-second timeout with disposal and user cancellation. A timeout is not a
  // lifetime cancel, so it ends as Cancelled.
  deadline.CancelAfter(TimeSpan.FromSeconds(30));
  var feed = release.UpdateFeedUrl.Replace("{architecture}", architecture, StringComparison.Ordinal);
  // Reads only the headers first, so ReadBoundedAsync can cap the size of the body.
  using var response = await http.GetAsync(ReleaseInfo.PublicUri(feed), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
  response.EnsureSuccessStatusCode();
  var envelope = JsonSerializer.Deserialize<UpdateEnvelope>(await ReadBoundedAsync(response, 64 * 1024, deadline.Token), Json)
   ?? throw new InvalidDataException("The update feed is empty.");
  var candidate = VerifyEnvelope(envelope, release, DateTimeOffset.UtcNow);
  cache = cache with { LastCheck = DateTimeOffset.UtcNow };
  if (ParseVersion(candidate.Version) <= ParseVersion(installedVersion)) {
   State.Finish(UpdateState.Phase.UpToDate); storage.Write("update-state.json", cache); return;
  }
  ValidateTarget(candidate);
  available = candidate; stagedEnvelope = envelope;
  // HighestVersion is recorded only after ValidateTarget passes.
  cache = cache with { HighestVersion = candidate.Version };
  storage.Write("update-state.json", cache); State.Found(candidate.Version); Notify();
  // An automatic download runs inside the same Own operation, so Busy stays true throughout.
  if (settings().AutomaticallyDownloadUpdates) await DownloadCoreAsync(candidate, envelope);
 });

 public void CancelDownload() {
  // Includes Downloaded because installer verification still runs in that phase.
  if (State.Current is UpdateState.Phase.Checking or UpdateState.Phase.Downloading
      or UpdateState.Phase.Downloaded)
   requestCancellation?.Cancel();
 }

 public Task DownloadAsync() => Own(async () => {
  if (available is not null && stagedEnvelope is not null && State.Current == UpdateState.Phase.Available)
   await DownloadCoreAsync(available, stagedEnvelope);
 });

 /// <summary>
 /// Writes to a .partial file, counts bytes against the signed size, verifies the file, then
 /// renames it into place. The finally removes the partial file on any failure; after a successful
 /// move it no longer exists.
 /// </summary>
 async Task DownloadCoreAsync(UpdateRelease candidate, UpdateEnvelope envelope) {
  State.Downloading(candidate.Version); Notify();
  Directory.CreateDirectory(CacheRoot);
  var path = InstallerPath(candidate);
  var partial = path + ".partial";
  using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, requestCancellation!.Token);
  try {
   deadline.CancelAfter(TimeSpan.FromMinutes(10));
   using (var response = await http.GetAsync(
    ReleaseInfo.PublicUri(candidate.InstallerUrl), HttpCompletionOption.ResponseHeadersRead, deadline.Token)) {
    response.EnsureSuccessStatusCode();
    // ContentLength is optional; when it is given, a mismatch fails before any bytes are read.
    if (response.Content.Headers.ContentLength is { } length && length != candidate.Size)
     throw new InvalidDataException("The update's download size did not match its signed feed.");
    using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 32 * 1024,
                                       FileOptions.Asynchronous | FileOptions.WriteThrough)) {
     using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
     var buffer = new byte[32 * 1024]; long count = 0L; int read;
     while ((read = await input.ReadAsync(buffer, deadline.Token)) > 0) {
      count += read;
      // Stops as soon as the data passes the signed size instead of reading the whole body.
      if (count > candidate.Size) throw new InvalidDataException("The update exceeded its signed size.");
      await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
     }
     if (count != candidate.Size) throw new InvalidDataException("The update download was incomplete.");
     // Flush(true) also pushes the data through to the disk.
     await output.FlushAsync(deadline.Token); output.Flush(true);
    }
   }
   State.Downloaded(candidate.Version); Notify();
   await VerifyInstallerAsync(partial, candidate, deadline.Token);
   // Adds a Zone.Identifier stream with ZoneId=3, marking the file as coming from the internet
   // zone.
   File.WriteAllText(partial + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\nHostUrl=" + ReleaseInfo.PublicUri(candidate.InstallerUrl).AbsoluteUri + "\r\n");
   File.Move(partial, path, true);
   // The envelope is saved only after the verified file is in place, so StartAsync always finds
   // both together.
   cache = cache with { Staged = envelope }; storage.Write("update-state.json", cache);
   State.Stage(candidate.Version, Now); Notify();
  } finally { if (File.Exists(partial)) File.Delete(partial); }
 }

 /// <summary>
 /// Checks size, hash and the publisher signature in that order. The signature callback takes no
 /// token, so cancellation is checked again after it returns.
 /// </summary>
 async Task VerifyInstallerAsync(string path, UpdateRelease candidate, CancellationToken token) {
  await verification.WaitAsync(token);
  try {
   using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 32 * 1024, FileOptions.Asynchronous);
   if (input.Length != candidate.Size) throw new InvalidDataException("The saved update's size changed.");
   var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, token));
   if (!hash.Equals(candidate.Sha256, StringComparison.OrdinalIgnoreCase))
    throw new InvalidDataException("The update's hash did not match its signed feed.");
   await verifySignature(path, release.PublisherSubject, candidate.Version);
   token.ThrowIfCancellationRequested();
  } finally { verification.Release(); }
 }

 /// <summary>
 /// Throws as soon as the total would pass the limit. With a 65536 limit, 60000 bytes buffered plus
 /// a read of 8192 gives 68192, which throws.
 /// </summary>
 static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int limit, CancellationToken token) {
  await using var input = await response.Content.ReadAsStreamAsync(token);
  using var output = new MemoryStream(); var buffer = new byte[8192]; int read;
  while ((read = await input.ReadAsync(buffer, token)) > 0) {
   if (output.Length + read > limit) throw new InvalidDataException("The update feed is too large.");
   output.Write(buffer, 0, read);
  }
  return output.ToArray();
 }

 /// <summary>
 /// Called periodically. A due install takes priority over a check. A null LastCheck counts as
 /// MinValue, so the first check is due right away. CheckAsync is started without awaiting.
 /// </summary>
 public void Tick() {
  if (disposed || Busy || !IsConfigured) return;
  RefreshContext(); Notify();
  if (Install is not null && State.TakeInstallation(Now) is { } ticket) { Own(() => InstallCoreAsync(ticket)); return; }
  if (settings().AutomaticallyCheckForUpdates && !State.HasStagedInstall
   && DateTimeOffset.UtcNow - (cache.LastCheck ?? DateTimeOffset.MinValue) >= TimeSpan.FromHours(1))
   CheckAsync(false);
 }

 public Task RestartAsync() => Own(async () => {
  RefreshContext();
  // Passes true so TakeInstallation treats this as a user request.
  if (State.TakeInstallation(Now, true) is { } ticket) await InstallCoreAsync(ticket);
 });

 public bool RecheckInstallation() { RefreshContext(); return State.CanRelaunch(Now); }

 async Task InstallCoreAsync(UpdateState.Ticket ticket) {
  // Yield lets Own store the operation and the caller return before the install steps run.
  await Task.Yield();
  RefreshContext();
  if (!State.PrepareInstallation(ticket, Now) || available is null || stagedEnvelope is null || Install is null) return;
  Notify();
  try {
   var candidate = VerifyEnvelope(stagedEnvelope, release, DateTimeOffset.UtcNow);
   ValidateTarget(candidate);
   var path = InstallerPath(candidate);
   // Holding the file open with FileShare.Read blocks writes and deletes from verification until
   // install.
   await using var gate = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
   await VerifyInstallerAsync(path, candidate, lifetime.Token);
   RefreshContext();
   // Defers if the context no longer allows relaunch or if Install declines.
   if (!State.CanRelaunch(Now) || !await Install(path)) State.Defer(Now);
  } catch { State.Defer(Now); throw; }
 }

 public async ValueTask DisposeAsync() {
  if (disposed) return;
  // Setting disposed first stops Own and Notify before the running operation is cancelled and
  // awaited.
  disposed = true; lifetime.Cancel();
  if (operation is not null) try { await operation; } catch (OperationCanceledException) { }
  if (ownsHttp) http.Dispose();
  lifetime.Dispose(); verification.Dispose();
 }
}
