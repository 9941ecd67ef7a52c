using Renci.SshNet;

namespace Copy2Deck;

internal static class DeckManager
{
    // Folders first, then the rest, each by name; a symbolic link counts as a file (not followed).
    public static List<RemoteEntry> List(SftpClient client, string path) => client.ListDirectory(path)
        .Where(x => x.Name is not "." and not "..")
        .Select(x => new RemoteEntry(x.Name, x.FullName, x.IsDirectory && !x.IsSymbolicLink, x.Length, x.LastWriteTime))
        .OrderByDescending(x => x.IsDirectory)
        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
}
