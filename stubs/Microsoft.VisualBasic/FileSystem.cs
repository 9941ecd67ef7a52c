// Stand-in for Microsoft.VisualBasic.FileIO.FileSystem (Debian's Mono has no Microsoft.VisualBasic.dll).
// Only the members that Copy2Deck calls: the Recycle Bin is the freedesktop trash
// ($XDG_DATA_HOME/Trash, by default ~/.local/share/Trash), with a .trashinfo file for each item.
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO;

public enum UIOption { OnlyErrorDialogs = 2 }

public enum RecycleOption { SendToRecycleBin = 3 }

public static class FileSystem
{
    /// <summary>
    /// The showUI and recycle arguments are ignored here. The .NET class shows error dialogs for
    /// OnlyErrorDialogs; this stub never shows any.
    /// </summary>
    public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle)
        => MoveToTrash(Path.GetFullPath(directory), (source, target) => Directory.Move(source, target));

    public static void DeleteFile(string file, UIOption showUI, RecycleOption recycle)
        => MoveToTrash(Path.GetFullPath(file), (source, target) => File.Move(source, target));

    static void MoveToTrash(string path, Action<string, string> move)
    {
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg
            : Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".local", "share");
        string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string name = Path.GetFileName(path.TrimEnd('/')), trashName = name;
        for (int number = 2; File.Exists(Path.Combine(files, trashName)) || Directory.Exists(Path.Combine(files, trashName)); number++)
            trashName = name + "." + number;
        string infoPath = Path.Combine(info, trashName + ".trashinfo");
        File.WriteAllText(infoPath, "[Trash Info]\nPath=" + Uri.EscapeUriString(path) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
        try { move(path, Path.Combine(files, trashName)); }
        catch { File.Delete(infoPath); throw; }
    }
}
