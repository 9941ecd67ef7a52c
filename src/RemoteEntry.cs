/*
 * An immutable record of one remote item's listing details.
 */
namespace Copy2Deck;

internal sealed record RemoteEntry(string Name, string Path, bool IsDirectory, long Size, DateTime Modified);
