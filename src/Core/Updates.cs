/*
 * Immutable records for the update feed: a payload with its signature, one installer release with
 * its size, SHA-256, version and validity window, and cached check state.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace ValriNor.Core;

public sealed record UpdateEnvelope(string Payload, string Signature);
public sealed record UpdateRelease(
    string Version,
    string Architecture,
    string InstallerUrl,
    long Size,
    string Sha256,
    int MinimumWindowsBuild,
    DateTimeOffset PublishedAt,
    DateTimeOffset ExpiresAt);
public sealed record UpdateCache(
    UpdateEnvelope? Staged = null,
    string? HighestVersion = null,
    DateTimeOffset? LastCheck = null);
