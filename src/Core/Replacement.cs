/*
 * Declares an immutable pair of strings, From and To.
 */
namespace ValriNor.Core
{
    public sealed record Replacement(string From, string To);
}
