namespace ValriNor.Core;

/// The text a dictation ends with after clean-up, rewrite or translation, a note on how it was made,
/// whether a chat model produced it, and whether a failed provider left it for a retry.
public sealed record RewriteResult(string Text, string Note, bool UsedModel, bool RequiresRecovery = false);
