/*
 * Reads, edits and rewrites Steam's binary shortcuts.vdf over an SFTP connection to list, add or
 * remove Non-Steam library entries. FindUsers locates numeric profile directories under the first
 * Steam root found in the remote working directory, and Read parses a profile's file into a tree
 * of KvValue records. Add and Remove change the root's child list in place, then Save serializes
 * the tree with Write and swaps it in through a temp file after taking a timestamped backup.
 */
using System.Text;
using Renci.SshNet;

namespace Copy2Deck;

/// <summary>
/// Reads and writes Steam's Non-Steam shortcuts file.
/// </summary>
internal static class SteamShortcutLibrary
{
    /// <summary>
    /// Lists entries with a non-blank appname and exe across all profiles; a profile whose file
    /// fails to parse is skipped so the others still appear, and a missing appid becomes 0.
    /// </summary>
    public static List<NonSteamGame> Discover(SftpClient client)
    {
        var result = new List<NonSteamGame>();
        foreach (var user in FindUsers(client))
        {
            var path = ShortcutPath(user.Path);
            if (!SafeExists(client, path)) continue;
            try
            {
                var root = Read(client, path);
                // Only nested objects (type 0) at the top level are shortcut entries.
                foreach (var value in Children(root).Where(x => x.Type == 0))
                {
                    var fields = Children(value);
                    var name = StringValue(fields, "appname");
                    var exe = Unquote(StringValue(fields, "exe"));
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(exe))
                        result.Add(new(name, exe, Unquote(StringValue(fields, "StartDir")), StringValue(fields, "LaunchOptions"), user.Id, (uint)IntValue(fields, "appid")));
                }
            }
            catch
            {
            }
        }
        // Sorting by name and then user id puts the same game from two profiles next to each
        // other.
        return result.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.SteamUserId).ToList();
    }

    /// <summary>
    /// Targets the profile with the latest Modified time and returns its id with the backup path;
    /// throws when there is no profile or when the executable is already listed.
    /// </summary>
    public static (string SteamUserId, string Backup) Add(SftpClient client, string name, string executable)
    {
        var users = FindUsers(client);
        if (users.Count == 0)
            throw new InvalidOperationException("No Steam user profile was found. Sign in to Steam on this Deck once, then try again.");
        var user = users.OrderByDescending(x => x.Modified).First();
        var path = ShortcutPath(user.Path);
        // When the file is absent, an empty root stands in and Save creates the config directory.
        var root = client.Exists(path) ? Read(client, path) : new KvValue(0, "shortcuts", new List<KvValue>());
        var shortcuts = Children(root);
        var exe = Quote(executable);
        // The duplicate check compares only the exe path, case-insensitively, against the unquoted
        // argument; a different name for the same file is still refused.
        if (shortcuts.Where(x => x.Type == 0).Any(x => string.Equals(Unquote(StringValue(Children(x), "exe")), executable, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("This file is already in this Steam user's Non-Steam library.");

        // One more than the highest numeric entry name, with non-numeric names counted as -1:
        // entries "0", "1", "3" give 4, and an empty list gives 0.
        var nextIndex = shortcuts.Where(x => x.Type == 0).Select(x => int.TryParse(x.Name, out var n) ? n : -1).DefaultIfEmpty(-1).Max() + 1;
        // Hashes the quoted exe with the name, the same strings stored in the entry below.
        var appId = ComputeAppId(exe, name);
        var entry = new List<KvValue>
        {
            new(2, "appid", unchecked((int)appId)),
            new(1, "appname", name),
            new(1, "exe", exe),
            new(1, "StartDir", Quote(RemoteParent(executable))),
            new(1, "icon", ""),
            new(1, "ShortcutPath", ""),
            new(1, "LaunchOptions", ""),
            new(2, "IsHidden", 0),
            new(2, "AllowDesktopConfig", 1),
            new(2, "AllowOverlay", 1),
            new(2, "OpenVR", 0),
            new(2, "Devkit", 0),
            new(1, "DevkitGameID", ""),
            new(2, "DevkitOverrideAppID", 0),
            new(2, "LastPlayTime", 0),
            new(1, "FlatpakAppID", ""),
            new(0, "tags", new List<KvValue>())
        };
        shortcuts.Add(new(0, nextIndex.ToString(), entry));
        var backup = Save(client, user, root);
        return (user.Id, backup);
    }

    /// <summary>
    /// Finds the entry by a non-zero appid, or by exact appname plus case-insensitive exe, removes
    /// it, renumbers the rest and returns the backup path.
    /// </summary>
    public static string Remove(SftpClient client, NonSteamGame game)
    {
        var user = FindUsers(client).FirstOrDefault(x => x.Id == game.SteamUserId)
            ?? throw new InvalidOperationException("The Steam user profile for this shortcut was not found.");
        var path = ShortcutPath(user.Path);
        if (!SafeExists(client, path)) throw new FileNotFoundException("This Steam user's shortcut library was not found.", path);
        var root = Read(client, path);
        var shortcuts = Children(root);
        var match = shortcuts.FirstOrDefault(x => x.Type == 0 && (game.AppId != 0 && IntValue(Children(x), "appid") == unchecked((int)game.AppId) ||
            StringValue(Children(x), "appname").Equals(game.Name, StringComparison.Ordinal) &&
            Unquote(StringValue(Children(x), "exe")).Equals(game.Executable, StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidOperationException("The selected shortcut is no longer present in Steam. Scan the list again.");
        shortcuts.Remove(match);
        var remaining = shortcuts.Where(x => x.Type == 0).ToList();
        // Renumbering keeps entry names contiguous: with entries 0, 1, 2 and 1 removed, the
        // remaining two become 0 and 1 in their existing order.
        for (var i = 0; i < remaining.Count; i++)
        {
            // Record equality compares the Value list by reference, so each entry is found at its
            // own slot; records are immutable, so a renamed copy replaces it there.
            var oldIndex = shortcuts.IndexOf(remaining[i]);
            shortcuts[oldIndex] = remaining[i] with { Name = i.ToString() };
        }
        return Save(client, user, root);
    }

    /// <summary>
    /// Steps run in order: ensure the config directory, back up any existing file, upload to a temp
    /// file, delete the original, then rename the temp file into place. The backup path is returned
    /// even when there was nothing to copy.
    /// </summary>
    private static string Save(SftpClient client, SteamUser user, KvValue root)
    {
        var path = ShortcutPath(user.Path);
        var configDir = user.Path + "/config";
        if (!SafeExists(client, configDir)) client.CreateDirectory(configDir);
        // The timestamp has one-second resolution, so two saves in the same second overwrite one
        // backup.
        var backup = path + ".copy2deck-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".bak";
        if (SafeExists(client, path)) CopyFile(client, path, backup);
        var temp = path + ".copy2deck.tmp";
        using (var stream = new MemoryStream(Write(root))) client.UploadFile(stream, temp, true);
        if (SafeExists(client, path)) client.DeleteFile(path);
        client.RenameFile(temp, path);
        return backup;
    }

    /// <summary>
    /// Only numeric, non-symlink userdata directories count. Modified comes from localconfig.vdf's
    /// write time, or from the directory's own time if that read fails. Any listing error yields an
    /// empty list.
    /// </summary>
    private static List<SteamUser> FindUsers(SftpClient client)
    {
        var home = Normalize(client.WorkingDirectory);
        var steam = new[] { home + "/.local/share/Steam", home + "/.steam/steam" }.FirstOrDefault(x => SafeExists(client, x));
        if (steam == null || !SafeExists(client, steam + "/userdata")) return [];
        try
        {
            return client.ListDirectory(steam + "/userdata")
                .Where(x => x.IsDirectory && !x.IsSymbolicLink && long.TryParse(x.Name, out _))
                .Select(x => new SteamUser(x.Name, x.FullName, LastModified(client, x.FullName + "/config/localconfig.vdf", x.LastWriteTimeUtc)))
                .ToList();
        }
        catch { return []; }
    }

    private static string ShortcutPath(string userPath) => userPath + "/config/shortcuts.vdf";

    /// <summary>
    /// A non-object value gives a fresh empty list, so adding to it does not change the tree.
    /// </summary>
    private static List<KvValue> Children(KvValue value) =>
        value.Value as List<KvValue> ?? [];

    /// <summary>
    /// Takes the first case-insensitive name match; a missing or non-string value gives "".
    /// </summary>
    private static string StringValue(List<KvValue> values, string name) =>
        values.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value as string ?? "";

    /// <summary>
    /// Only values stored as int (type 2) are read; anything else gives 0.
    /// </summary>
    private static int IntValue(List<KvValue> values, string name) =>
        values.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value is int value ? value : 0;

    /// <summary>
    /// Any SFTP error is treated as "does not exist".
    /// </summary>
    private static bool SafeExists(SftpClient client, string path)
    {
        try { return client.Exists(path); }
        catch { return false; }
    }

    private static DateTime LastModified(SftpClient client, string path, DateTime fallback)
    {
        try { return client.GetAttributes(path).LastWriteTimeUtc; }
        catch { return fallback; }
    }

    /// <summary>
    /// Converts backslashes, drops empty segments and forces one leading slash: "a\\b//c/" becomes
    /// "/a/b/c", and "" becomes "/".
    /// </summary>
    private static string Normalize(string path) => "/" + string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Stripping existing quotes first keeps an already quoted value from being double-quoted.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Trim('"') + "\"";
    private static string Unquote(string value) => value.Trim().Trim('"');

    /// <summary>
    /// "/home/deck/g.sh" gives "/home/deck"; a file directly under root, "/g.sh", gives "/".
    /// </summary>
    private static string RemoteParent(string path)
    {
        var normalized = Normalize(path);
        var index = normalized.LastIndexOf('/');
        return index <= 0 ? "/" : normalized[..index];
    }

    private static void CopyFile(SftpClient client, string source, string destination)
    {
        using var input = client.OpenRead(source);
        client.UploadFile(input, destination, true);
    }

    /// <summary>
    /// Buffers the whole remote file before parsing; an empty file, or one starting with the end
    /// marker, raises InvalidDataException.
    /// </summary>
    private static KvValue Read(SftpClient client, string path)
    {
        using var input = client.OpenRead(path);
        using var memory = new MemoryStream();
        input.CopyTo(memory);
        memory.Position = 0;
        using var reader = new BinaryReader(memory, Encoding.UTF8, leaveOpen: false);
        return ReadValue(reader) ?? throw new InvalidDataException("Steam shortcuts file is empty or invalid.");
    }

    /// <summary>
    /// Each value is a type byte, a NUL-terminated name and a payload; byte 8 closes the current
    /// object, and end of stream also ends it silently.
    /// </summary>
    private static KvValue? ReadValue(BinaryReader reader)
    {
        if (reader.BaseStream.Position >= reader.BaseStream.Length) return null;
        var type = reader.ReadByte();
        if (type == 8) return null;
        var name = ReadCString(reader);
        object value = type switch
        {
            0 => ReadChildren(reader),
            1 => ReadCString(reader),
            2 => reader.ReadInt32(),
            3 => reader.ReadSingle(),
            4 => reader.ReadUInt32(),
            5 => ReadWideString(reader),
            6 => reader.ReadUInt32(),
            7 => reader.ReadUInt64(),
            _ => throw new InvalidDataException($"Unsupported Steam shortcut value type {type}.")
        };
        return new KvValue(type, name, value);
    }

    private static List<KvValue> ReadChildren(BinaryReader reader)
    {
        var children = new List<KvValue>();
        while (ReadValue(reader) is { } child) children.Add(child);
        return children;
    }

    /// <summary>
    /// Reads bytes up to a NUL; a missing terminator makes ReadByte throw at end of stream.
    /// </summary>
    private static string ReadCString(BinaryReader reader)
    {
        using var memory = new MemoryStream();
        byte b;
        while ((b = reader.ReadByte()) != 0) memory.WriteByte(b);
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>
    /// Reads UTF-16 code units up to a zero unit.
    /// </summary>
    private static string ReadWideString(BinaryReader reader)
    {
        var chars = new List<char>();
        ushort s;
        while ((s = reader.ReadUInt16()) != 0) chars.Add((char)s);
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Appends one more end marker after the root object's own closing marker.
    /// </summary>
    private static byte[] Write(KvValue root)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8, leaveOpen: true);
        WriteValue(writer, root);
        writer.Write((byte)8);
        writer.Flush();
        return memory.ToArray();
    }

    private static void WriteValue(BinaryWriter writer, KvValue value)
    {
        // Type is a byte, so exactly one byte is written.
        writer.Write(value.Type);
        WriteCString(writer, value.Name);
        switch (value.Type)
        {
            case 0:
                foreach (var child in Children(value)) WriteValue(writer, child);
                writer.Write((byte)8);
                break;
            case 1:
                WriteCString(writer, value.Value as string ?? "");
                break;
            case 2:
                // A Value of the wrong runtime type is written as zero instead of failing.
                writer.Write(value.Value is int i ? i : 0);
                break;
            case 3:
                writer.Write(value.Value is float f ? f : 0f);
                break;
            case 4:
            case 6:
                writer.Write(value.Value is uint u ? u : 0U);
                break;
            case 5:
                var wide = value.Value as string ?? "";
                // Each char is written as one little-endian UTF-16 code unit, matching
                // ReadWideString.
                foreach (var ch in wide) writer.Write((ushort)ch);
                writer.Write((ushort)0);
                break;
            case 7:
                writer.Write(value.Value is ulong ul ? ul : 0UL);
                break;
            default:
                throw new InvalidDataException($"Unsupported Steam shortcut value type {value.Type}.");
        }
    }

    private static void WriteCString(BinaryWriter writer, string value)
    {
        // Writes raw bytes plus a NUL, because BinaryWriter.Write(string) would add a length
        // prefix.
        writer.Write(Encoding.UTF8.GetBytes(value));
        writer.Write((byte)0);
    }

    /// <summary>
    /// Reflected CRC-32 with the standard polynomial 0xEDB88320 over UTF-8 of exe then name. -(crc
    /// &amp; 1) is all ones when the low bit is set and zero otherwise, so the polynomial is
    /// applied only then. Forcing the top bit makes the result at least 0x80000000 and never 0, so
    /// Remove's appid match stays active for added entries.
    /// </summary>
    private static uint ComputeAppId(string executable, string name)
    {
        var bytes = Encoding.UTF8.GetBytes(executable + name);
        var crc = 0xffffffffu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc >> 1) ^ (0xedb88320u & unchecked((uint)-(int)(crc & 1)));
        }
        return (crc ^ 0xffffffffu) | 0x80000000u;
    }

    /// <summary>
    /// Value holds a List&lt;KvValue&gt; for type 0, a string for 1 and 5, an int for 2, a float
    /// for 3, a uint for 4 and 6, and a ulong for 7.
    /// </summary>
    private sealed record KvValue(byte Type, string Name, object? Value);

    private sealed record SteamUser(string Id, string Path, DateTime Modified);
}
