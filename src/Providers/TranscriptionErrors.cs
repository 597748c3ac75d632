using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ValriNor.Providers;

/// <summary>
/// Tells a refusal (the provider declined the key, the account or the content) from a failure
/// that a reconnect or a replay of the saved audio can get past.
/// </summary>
public static class TranscriptionErrors
{
    private static readonly Regex Refused = new(
        @"invalid_api_key|invalid_token|unauthori[sz]ed|forbidden|permission|insufficient_quota|billing|account_deactivated|content_policy|moderation|safety",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>An error event's code and message, joined by a space.</summary>
    public static bool Refusal(string codeAndMessage) => Refused.IsMatch(codeAndMessage);

    /// <summary>True when the exception or any exception inside it is a refusal.</summary>
    public static bool Refusal(Exception ex) => ex switch
    {
        TranscriptionProviderException provider when provider.Refusal => true,
        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(Refusal),
        _ => ex.InnerException is { } inner && Refusal(inner)
    };
}

/// <summary>An error event from the recognition service. It is an IOException so a reconnect may
/// retry it, unless it is a refusal.</summary>
public sealed class TranscriptionProviderException(bool refusal) : IOException(refusal
    ? "The transcription provider refused the request. Check your key or account; the recording is saved."
    : "The transcription provider reported an error. The recording is saved for retry.")
{
    public bool Refusal { get; } = refusal;
}

/// <summary>The run ended before every section had a transcript; the archive keeps the audio.</summary>
public sealed class IncompleteTranscriptionException(Exception inner) : IOException(
    "Transcription stopped before the whole recording was transcribed. The recording is saved; retry from Saved recordings.", inner);
