using System.Globalization;
using System.Text;

namespace ValriNor.Core;

/// <summary>
/// Joins the pieces a transcription arrives in, counts its characters as a reader sees them, and
/// works out the silence added before a section's final commit.
/// </summary>
public static class TranscriptText
{
    /// <summary>
    /// Text elements other than white space, so a surrogate pair or a letter with its combining
    /// marks counts once and "hello wor" counts 8.
    /// </summary>
    public static int Characters(string text)
    {
        int count = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext()) if (!string.IsNullOrWhiteSpace(elements.GetTextElement())) count++;
        return count;
    }

    static bool Han(char c) => !char.IsSurrogate(c) && TextUnicode.IsHan(new Rune(c));
    static bool FullWidth(char c) => "。，、！？；：）」』”".Contains(c);

    /// <summary>
    /// Joins the pieces in order, leaving out empty ones. One space goes between two pieces unless
    /// the seam already has whitespace, follows full-width punctuation or joins Chinese to Chinese.
    /// </summary>
    public static string JoinPieces(IEnumerable<string?> pieces)
    {
        var builder = new StringBuilder();
        foreach (var piece in pieces)
        {
            if (string.IsNullOrWhiteSpace(piece)) continue;
            if (builder.Length > 0 && !char.IsWhiteSpace(builder[^1]) && !char.IsWhiteSpace(piece[0])
                && !FullWidth(builder[^1]) && !(Han(builder[^1]) && (Han(piece[0]) || FullWidth(piece[0]))))
                builder.Append(' ');
            builder.Append(piece);
        }
        return builder.ToString().Trim();
    }

    /// <summary>Joins whole sections: each is trimmed first, so only the seam rule spaces them.</summary>
    public static string Join(IEnumerable<string> sections) => JoinPieces(sections.Select(s => s.Trim()));

    /// <summary>The text of the leading items that already have their final, joined.</summary>
    public static string StablePrefix(IEnumerable<string> finals) => JoinPieces(finals);

    /// <summary>
    /// Bytes of zero PCM16 sent after a section so the provider hears its last word end: half a
    /// second of trailing silence, less what the section already ends with. With includeOpen the
    /// whole commit is also made at least 0.1 s long, the least audio a commit may hold.
    /// </summary>
    public static int Padding(int sampleRate, int section, long unpaddedBytes, int silentSamples, bool includeOpen)
    {
        long samples = Math.Max(0, sampleRate / 2 - silentSamples);
        if (includeOpen) samples = Math.Max(samples, sampleRate / 10 - unpaddedBytes / 2);
        return (int)samples * 2;
    }
}
