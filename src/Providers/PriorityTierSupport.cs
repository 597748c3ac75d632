/*
 * Keeps a process-wide, lock-guarded table of host and model pairs whose request configuration was
 * rejected, each entry lasting 30 minutes. Configuration hashes the full request setup into a
 * fingerprint, Accepts consults the table, and MarkRejected records a fingerprint. Rejects
 * classifies a response body as a rejection of one named field. An entry blocks only the identical
 * fingerprint, and an expired or differing entry is removed on the next Accepts, so changing the
 * key, URL, model or priority flag allows a new attempt.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValriNor.Providers;

/// <summary>Remembers for a limited time which host and model rejected a given request configuration.</summary>
internal static class PriorityTierSupport
{
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by lowercase host, port and model, ignoring scheme and path.
    /// </summary>
    private static readonly Dictionary<string, Entry> Rejected = new(StringComparer.Ordinal);
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private sealed record Entry(DateTimeOffset Until, string Configuration);

    private static string Key(Uri url, string model)
    {
        // Default ports are made explicit so that an implicit and an explicit :443 share a key; a
        // default port on any scheme other than https becomes 80.
        var port = url.IsDefaultPort ? url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80 : url.Port;
        return $"{url.Host.ToLowerInvariant()}:{port}|{model}";
    }

    internal static string Configuration(Uri url, string model, string apiKey, bool priority)
    {
        // The NUL separator keeps adjacent fields from running together, and only the hash is
        // stored, not the API key. Unlike Key, the full URI including its path is part of the
        // fingerprint.
        var value = string.Join('\0', [url.AbsoluteUri, model, priority, apiKey]);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    internal static bool Accepts(Uri url, string model, string configuration, DateTimeOffset? now = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;
        lock (Gate)
        {
            var key = Key(url, model);
            if (!Rejected.TryGetValue(key, out var entry)) return true;
            // A differing configuration also clears the entry, so a later MarkRejected for the old
            // fingerprint is needed to block again.
            if (entry.Until <= current || !entry.Configuration.Equals(configuration, StringComparison.Ordinal))
            {
                Rejected.Remove(key);
                return true;
            }
            return false;
        }
    }

    internal static void MarkRejected(Uri url, string model, string configuration, DateTimeOffset? now = null)
    {
        var current = now ?? DateTimeOffset.UtcNow;
        // Overwrites any existing entry, restarting the 30-minute window.
        lock (Gate) Rejected[Key(url, model)] = new Entry(current.Add(Lifetime), configuration);
    }

    /// <summary>Classifies only one parameter named in a canonical 400 rejection.</summary>
    internal static bool Rejects(string field, int status, ReadOnlySpan<byte> body)
    {
        // Only a 400 status can count as a rejection.
        if (status != 400) return false;
        try
        {
            using var doc = JsonDocument.Parse(body.ToArray());
            if (!doc.RootElement.TryGetProperty("error", out var error) || error.ValueKind != JsonValueKind.Object) return false;
            var param = error.TryGetProperty("param", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            var code = error.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() ?? "" : "";
            var canonical = string.Equals(code, "unsupported_parameter", StringComparison.OrdinalIgnoreCase) || string.Equals(code, "unsupported_value", StringComparison.OrdinalIgnoreCase) || message.Contains("not supported", StringComparison.OrdinalIgnoreCase) || message.Contains("unsupported", StringComparison.OrdinalIgnoreCase);
            // When param is present it must equal the field exactly, and either the code or the
            // message must mark the parameter as unsupported.
            if (param is not null) return param.Equals(field, StringComparison.Ordinal) && canonical;
            // Some providers omit param but still name the exact, quoted field in the canonical message.
            return string.Equals(code, "unsupported_parameter", StringComparison.OrdinalIgnoreCase) &&
                (message.Contains("'" + field + "'", StringComparison.Ordinal) || message.Contains("\"" + field + "\"", StringComparison.Ordinal));
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Empties the table for every host and model.
    /// </summary>
    internal static void Reset() { lock (Gate) Rejected.Clear(); }
}
