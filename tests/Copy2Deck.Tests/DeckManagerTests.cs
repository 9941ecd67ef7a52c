/*
 * Tests the Deck Manager tab against a real folder on the Deck: browsing and going up, creating,
 * renaming and moving, confirmed deletion, uploads, downloads under each conflict setting, size
 * calculation, the storage overview, quick locations and column sorting. Connected returns a
 * connected Harness with its connect-time messages cleared. Load hands a folder to the deck user
 * and lists it. Entries and Names read the list back in display order from each item's RemoteEntry
 * tag.
 */
using Xunit;

namespace Copy2Deck.Tests;

public sealed class DeckManagerTests
{
    private static Harness Connected()
    {
        var h = new Harness();
        h.Connect();
        h.Messages.Clear();
        return h;
    }

    private static void Load(Harness h, string deck)
    {
        // Ownership goes to the deck user first so the connected session can rename, delete and
        // write inside the tree.
        Harness.Run("chown", "-R deck:deck " + deck);
        h.Call("LoadManagerDirectoryAsync", deck);
    }

    private static RemoteEntry[] Entries(Harness h) => h.Ui(() => h.Field<ListView>("managerList").Items.Cast<ListViewItem>().Select(i => (RemoteEntry)i.Tag).ToArray());

    private static string Names(Harness h) => string.Join(" ", Entries(h).Select(e => e.Name));

    private static void Select(Harness h, params string[] names) => h.Ui(() =>
    {
        // Selects exactly the named entries and deselects every other item.
        foreach (ListViewItem item in h.Field<ListView>("managerList").Items) item.Selected = names.Contains(((RemoteEntry)item.Tag).Name);
    });

    /// <summary>
    /// Registers the text to type into the next TextPromptDialog and confirms it.
    /// </summary>
    private static void Prompt(Harness h, string value) => h.Answer<TextPromptDialog>(d => { Harness.Find<TextBox>(d).Text = value; d.DialogResult = DialogResult.OK; });

    [Fact]
    public void BrowsesCreatesRenamesByNameAndByPathAndDeletesAfterConfirmation()
    {
        using var h = Connected();
        string deck = h.DeckFolder("mgr-ops");
        Directory.CreateDirectory(deck + "/inner");
        File.WriteAllText(deck + "/inner/keep.txt", "keep");
        File.WriteAllText(deck + "/a.txt", "a");
        Harness.Run("ln", "-s inner " + deck + "/link");
        Load(h, deck);
        // Folders come first, so inner leads while the link sorts among the files.
        Assert.Equal("inner a.txt link", Names(h)); // a link to a folder is not followed

        Select(h, "inner");
        h.Call("OpenManagerSelectionAsync");
        Assert.Equal("keep.txt", Names(h));
        h.Call("ManagerGoUpAsync");
        Assert.Equal(deck, h.Ui(() => h.Field<TextBox>("managerPathBox").Text));

        Prompt(h, "Made");
        h.Call("CreateManagerFolderAsync");
        Select(h, "Made");
        Prompt(h, "Renamed");
        h.Call("RenameOrMoveManagerSelectionAsync");
        Select(h, "a.txt");
        // A value that holds a path moves the entry, here into inner as b.txt, while a plain name
        // such as Renamed renames in place.
        Prompt(h, deck + "/inner/b.txt");
        h.Call("RenameOrMoveManagerSelectionAsync");
        Assert.Equal("inner Renamed link", Names(h));
        Assert.Equal("a", File.ReadAllText(deck + "/inner/b.txt"));

        Select(h, "Renamed", "inner");
        // The first delete is answered No and must leave both folders. The second goes ahead and
        // removes both, including the files inside inner.
        h.AnswerMessage(DialogResult.No);
        h.Call("DeleteManagerSelectionAsync");
        Assert.True(Directory.Exists(deck + "/Renamed"));
        h.Call("DeleteManagerSelectionAsync");
        Assert.Equal("link", Names(h));
        // Only the delete confirmations were shown, with no error.
        Assert.All(h.Messages, m => Assert.StartsWith("Delete from Steam Deck:", m));
    }

    [Fact]
    public void UploadsAFileAndAFolderAndDownloadsByTheConflictSetting()
    {
        using var h = Connected();
        string deck = h.DeckFolder("mgr-xfer"), local = h.LocalFolder("mgr-up"), pc = h.LocalFolder("mgr-down");
        Directory.CreateDirectory(deck + "/inner");
        Load(h, deck);
        File.WriteAllText(local + "/rom.gba", "rom");
        Directory.CreateDirectory(local + "/Saves/slot");
        File.WriteAllText(local + "/Saves/slot/1.sav", "one");

        // A null target puts rom.gba in the folder being shown.
        h.Call("StartManagerUploadAsync", local + "/rom.gba", null, true);
        h.Call("StartManagerUploadAsync", local + "/Saves", deck + "/inner", false); // dropped on the folder
        Assert.Equal("rom", File.ReadAllText(deck + "/rom.gba"));
        Assert.Equal("one", File.ReadAllText(deck + "/inner/Saves/slot/1.sav"));
        Assert.Equal("inner rom.gba", Names(h));

        // Both dragged to This PC, where a changed rom.gba exists: Skip, Ask (No), then Overwrite.
        File.WriteAllText(pc + "/rom.gba", "mine");
        var entries = Entries(h);
        // After the Skip pass has downloaded the inner tree, the Ask pass meets two existing
        // files, 1.sav and rom.gba, which is why two No answers are queued. Overwrite then
        // replaces rom.gba without asking.
        foreach (var (conflict, expected) in new[] { (2, "mine"), (3, "mine"), (1, "rom") })
        {
            if (conflict == 3) { h.AnswerMessage(DialogResult.No); h.AnswerMessage(DialogResult.No); }
            h.Ui(() => h.Field<ComboBox>("conflictBox").SelectedIndex = conflict);
            h.Call("DownloadEntriesToLocalAsync", entries, pc);
            Assert.Equal(expected, File.ReadAllText(pc + "/rom.gba"));
        }
        Assert.Equal("one", File.ReadAllText(pc + "/inner/Saves/slot/1.sav"));
        string[] asked = [.. new[] { "/inner/Saves/slot/1.sav", "/rom.gba" }.Select(f => "File already exists: Replace " + pc + f + "?")];
        // Entries lists inner before rom.gba, so the file under inner is asked about first.
        Assert.Equal(asked, h.Messages.Where(m => !m.StartsWith("Copy complete:")));
    }

    [Fact]
    public void CalculatesSizesListsTheLargestFoldersFirstAndShowsTheStorageOverview()
    {
        using var h = Connected();
        string deck = h.DeckFolder("mgr-size");
        foreach (var (folder, bytes) in new[] { ("Alpha", 300000), ("Beta", 100000) })
        {
            Directory.CreateDirectory(deck + "/" + folder);
            File.WriteAllBytes(deck + "/" + folder + "/data", new byte[bytes]);
        }
        File.WriteAllBytes(deck + "/a.bin", new byte[5000]);
        Load(h, deck);

        // Beta holds 100000 bytes and a.bin 5000; the range leaves room for folder overhead in
        // Beta's total.
        Select(h, "Beta", "a.bin");
        h.Call("CalculateManagerSelectionSizeAsync");
        long beta = Entries(h).Single(e => e.Name == "Beta").Size;
        Assert.InRange(beta, 100000, 120000);
        // The status shows the sum over the selected entries, formatted by the form's own
        // FormatBytes.
        Assert.Equal("Selected size: " + h.Call("FormatBytes", beta + 5000), h.Ui(() => h.Field<Label>("managerStatus").Text));

        h.Call("AnalyzeManagerFolderSizesAsync");
        // Analysis re-sorts largest first: Alpha (300000 bytes), Beta (100000), then a.bin (5000).
        Assert.Equal("Alpha Beta a.bin", Names(h));
        Assert.InRange(Entries(h)[0].Size, 300000, 320000);

        string report = "";
        h.Answer<StorageOverviewDialog>(d => { report = Harness.Find<TextBox>(d).Text; d.DialogResult = DialogResult.OK; });
        h.Call("ShowStorageOverviewAsync");
        foreach (string volume in new[] { "Home", "Storage: mmcblk0p1" })
            Assert.Matches("(?m)^" + volume + @": [\d.]+ [KMGT]?B free of [\d.]+ [KMGT]?B\r$", report);
        foreach (string category in new[] { "Downloads", "Steam Games", "Compatdata", "Shader Cache", "ROMs", "Emulator Saves", "ROMs (SD card)", "Emulator Saves (SD card)" })
            Assert.Matches("(?m)^" + System.Text.RegularExpressions.Regex.Escape(category) + @": [1-9][\d.]* [KMGT]?B\r$", report);
        Assert.Empty(h.Messages);
    }

    [Fact]
    public void FindsTheStandInsQuickLocationsAndOpensEach()
    {
        using var h = Connected();
        string steam = "/home/deck/.local/share/Steam/steamapps/", sd = "/run/media/mmcblk0p1";
        // The expected entries pair each item's text with its Path, in Discover's order: home
        // places, Steam folders, then the card and its two folders.
        var places = h.Ui(() => h.Field<ListBox>("managerQuickLocations").Items.Cast<QuickLocation>().ToArray());
        Assert.Equal(["Home=/home/deck", "Downloads=/home/deck/Downloads", "Steam Games=" + steam + "common", "Compatdata=" + steam + "compatdata",
            "Shader Cache=" + steam + "shadercache", "ROMs=/home/deck/Emulation/roms", "Emulator Saves=/home/deck/Emulation/saves",
            "Storage: mmcblk0p1=" + sd, "ROMs (SD card)=" + sd + "/Emulation/roms", "Emulator Saves (SD card)=" + sd + "/Emulation/saves"],
            places.Select(p => p + "=" + p.Path));
        // In reverse, the first pick is the SD card's saves folder rather than Home, so each wait
        // needs the list to navigate.
        foreach (var place in places.Reverse())
        {
            h.Ui(() => h.Field<ListBox>("managerQuickLocations").SelectedItem = place);
            // Navigation is asynchronous, so the path box is polled for up to ten seconds, and the
            // place name labels a failure.
            Assert.True(SpinWait.SpinUntil(() => h.Ui(() => h.Field<TextBox>("managerPathBox").Text) == place.Path, 10000), place.Name);
        }
    }

    [Fact]
    public void SortsByEachColumnBothWaysKeepingFoldersFirstExceptByType()
    {
        using var h = Connected();
        string deck = h.DeckFolder("mgr-sort");
        foreach (var (name, year) in new[] { ("b-dir", 2005), ("A-dir", 2015) })
            Directory.SetLastWriteTime(Directory.CreateDirectory(deck + "/" + name).FullName, new DateTime(year, 1, 1));
        // Modified ascending gives the folders by year, 2005 then 2015, and the files by 2001,
        // 2010 then 2020.
        foreach (var (name, bytes, year) in new[] { ("c.txt", 3, 2020), ("B.bin", 5000, 2001), ("a.txt", 10, 2010) })
        {
            File.WriteAllBytes(deck + "/" + name, new byte[bytes]);
            File.SetLastWriteTime(deck + "/" + name, new DateTime(year, 1, 1));
        }
        Load(h, deck);

        // Name, Type, Size, Modified, each clicked twice: a new column sorts ascending first; Name is already ascending.
        string[] expected = ["b-dir A-dir c.txt B.bin a.txt", "A-dir b-dir a.txt B.bin c.txt",
            "A-dir b-dir a.txt B.bin c.txt", "c.txt B.bin a.txt b-dir A-dir",
            "A-dir b-dir c.txt a.txt B.bin", "b-dir A-dir B.bin a.txt c.txt",
            "b-dir A-dir B.bin a.txt c.txt", "A-dir b-dir c.txt a.txt B.bin"];
        for (int i = 0; i < expected.Length; i++)
        {
            // Size ascending keeps the folders first and orders the files c.txt (3 B), a.txt (10
            // B), B.bin (5000 B). Descending reverses within each group, while Type descending
            // puts the folders after the files.
            h.Call("SortManagerList", i / 2, false);
            Assert.Equal(expected[i], Names(h));
        }
    }
}
