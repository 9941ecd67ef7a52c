/*
 * Builds the game list over SFTP. It takes the first existing Steam root under the working
 * directory and adds library paths from libraryfolders.vdf. It then turns every readable
 * appmanifest in each library's steamapps folder into a SteamGame, with paths built from the app
 * id and install directory. A missing root gives an empty list; a missing steamapps folder only
 * skips that library.
 */
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Copy2Deck;

/// <summary>Finds installed Steam games from the Deck's libraryfolders.vdf and appmanifest_*.acf files.</summary>
internal static class SteamGameDiscovery
{
    // Flat lookups only: every "key" "value" pair of a text KeyValues file, nesting ignored.
    private static readonly Regex Pair = new("\"([^\"]*)\"\\s+\"([^\"]*)\"");

    public static List<SteamGame> Discover(SftpClient client)
    {
        var home = client.WorkingDirectory.TrimEnd('/');
        // .local/share/Steam is tried before .steam/steam.
        var root = new[] { home + "/.local/share/Steam", home + "/.steam/steam" }.FirstOrDefault(client.Exists);
        if (root == null) return [];

        var folders = root + "/steamapps/libraryfolders.vdf";
        var libraries = new List<string> { root };
        // The root always counts as a library. The "path" values may repeat it; Distinct below
        // removes those once trailing slashes are trimmed.
        if (client.Exists(folders)) libraries.AddRange(Values(client.ReadAllText(folders), "path"));

        // Every subfolder of userdata counts as a user.
        var users = client.Exists(root + "/userdata")
            ? client.ListDirectory(root + "/userdata").Where(x => x.IsDirectory && x.Name is not "." and not "..").Select(x => x.FullName).ToList()
            : [];

        var games = new List<SteamGame>();
        foreach (var library in libraries.Select(x => x.TrimEnd('/')).Distinct())
        {
            var steamapps = library + "/steamapps";
            if (!client.Exists(steamapps)) continue;
            foreach (var manifest in client.ListDirectory(steamapps).Where(x => !x.IsDirectory && x.Name.StartsWith("appmanifest_") && x.Name.EndsWith(".acf")))
            {
                string text;
                // Only a failed manifest read is skipped; errors listing or checking folders reach
                // the caller.
                try { text = client.ReadAllText(manifest.FullName); }
                catch { continue; }
                // Takes the first value of each key, and a manifest lacking any of the three is
                // skipped.
                var appId = Values(text, "appid").FirstOrDefault();
                var name = Values(text, "name").FirstOrDefault();
                var installDir = Values(text, "installdir").FirstOrDefault();
                if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(installDir)) continue;

                var compatdata = steamapps + "/compatdata/" + appId;
                // For each user, the app's own folder and its screenshots folder under 760 are
                // kept only if they exist.
                var userData = users.SelectMany(user => new[] { user + "/" + appId, user + "/760/remote/" + appId + "/screenshots" })
                    .Where(client.Exists).ToList();
                games.Add(new(name!, appId!, library, steamapps + "/common/" + installDir, compatdata,
                    compatdata + "/pfx/drive_c/users/steamuser", steamapps + "/shadercache/" + appId,
                    steamapps + "/workshop/content/" + appId, userData));
            }
        }
        return games.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> Values(string text, string key) =>
        Pair.Matches(text).Cast<Match>().Where(x => x.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(x => x.Groups[2].Value);
}
