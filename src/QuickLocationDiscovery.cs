/*
 * Builds the list of named remote folders offered as quick locations: fixed places under the SFTP
 * session's starting folder, Steam library folders under whichever Steam root exists, and three
 * folders for each removable volume found under /run/media. Discover assembles every candidate in
 * display order. FindCards supplies the card mounts through Folders, and IsFolder drops any
 * candidate that is not an existing directory. A failed listing or attribute lookup counts as
 * absent rather than raising.
 */
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Copy2Deck;

internal static class QuickLocationDiscovery
{
    public static List<QuickLocation> Discover(SftpClient client)
    {
        // Splitting on '/' and rejoining drops trailing and repeated slashes, so "/home/deck/"
        // becomes "/home/deck" and each appended path gets a single separator.
        var home = "/" + string.Join('/', client.WorkingDirectory.Split('/', StringSplitOptions.RemoveEmptyEntries));
        // The same Steam root as SteamShortcutLibrary: ~/.local/share/Steam, else ~/.steam/steam.
        var steam = new[] { home + "/.local/share/Steam", home + "/.steam/steam" }.FirstOrDefault(x => IsFolder(client, x));
        List<QuickLocation> candidates =
        [
            new("Home", home),
            new("Downloads", home + "/Downloads"),
            .. steam is null ? [] : new QuickLocation[]
            {
                new("Steam Games", steam + "/steamapps/common"),
                new("Compatdata", steam + "/steamapps/compatdata"),
                new("Shader Cache", steam + "/steamapps/shadercache"),
            },
            new("ROMs", home + "/Emulation/roms"),
            new("Emulator Saves", home + "/Emulation/saves"),
        ];
        // Each card adds three candidates after all the home-based ones, in the name order that
        // Folders gives.
        foreach (var card in FindCards(client))
        {
            candidates.Add(new("Storage: " + card.Name, card.FullName));
            candidates.Add(new("ROMs (SD card)", card.FullName + "/Emulation/roms"));
            candidates.Add(new("Emulator Saves (SD card)", card.FullName + "/Emulation/saves"));
        }
        // The filter keeps candidate order, and each check is one attribute request to the Deck.
        return candidates.Where(x => IsFolder(client, x.Path)).ToList();
    }

    // SteamOS mounts cards at /run/media/<name>; some versions at /run/media/<user>/<name>.
    // Symbolic links are skipped: newer SteamOS links /run/media/<device> to the user layout's mount.
    private static IEnumerable<ISftpFile> FindCards(SftpClient client)
    {
        var user = client.ConnectionInfo.Username;
        foreach (var entry in Folders(client, "/run/media"))
        {
            // A folder named after the login user holds the cards of the per-user layout; any
            // other folder is taken as a card itself.
            if (entry.Name == user) foreach (var card in Folders(client, entry.FullName)) yield return card;
            else yield return entry;
        }
    }

    private static List<ISftpFile> Folders(SftpClient client, string path)
    {
        // Dot entries, files and symbolic links are dropped, and any listing error, such as a
        // missing /run/media, yields an empty list.
        try { return client.ListDirectory(path).Where(x => x.Name is not "." and not ".." && x.IsDirectory && !x.IsSymbolicLink).OrderBy(x => x.Name).ToList(); }
        catch (Exception) { return []; }
    }

    private static bool IsFolder(SftpClient client, string path)
    {
        try { return client.GetAttributes(path).IsDirectory; }
        catch (Exception) { return false; }
    }
}
