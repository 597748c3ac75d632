namespace ValriNor.Core;

/// The verifier's JSON reply: whether the candidate keeps the transcript's meaning, and the span to
/// correct when it doesn't.
public readonly record struct VerificationProbe(bool verified, string? corrected);
