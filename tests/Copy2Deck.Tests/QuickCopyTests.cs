/*
 * Drives the Quick Copy tab against the Deck the harness connects to, then reads the results back
 * from the Deck folders with ordinary file calls. Each test connects, makes fresh folders, and
 * fills localBox and remoteBox through Copy. It then checks the files, the debug log and the
 * message boxes the harness recorded. The tests cover a plain copy, smart skipping, the high-speed
 * batch, cancelling, and refused paths.
 */
using Xunit;

namespace Copy2Deck.Tests;

public sealed class QuickCopyTests
{
    // Fills Quick Copy as the user does, presses Start (StartTransferAsync) and returns the debug log.
    private static string Copy(Harness harness, string local, string remote)
    {
        harness.Ui(() =>
        {
            harness.Field<TextBox>("localBox").Text = local;
            harness.Field<TextBox>("remoteBox").Text = remote;
        });
        harness.Call("StartTransferAsync");
        return harness.Ui(() => { harness.Call("FlushPendingLogs"); return harness.Field<RichTextBox>("debugLog").Text; });
    }

    // Same folders and byte-identical files under both roots.
    private static void AssertSameTree(string local, string deck)
    {
        // Each entry loses its root prefix, so both trees compare as relative paths like
        // /slot1/deep/save.dat. Entries are sorted because enumeration order is not fixed, and
        // folders count too, so the empty folder must exist on the Deck.
        string[] Tree(string root) => Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(p => p[root.Length..]).OrderBy(p => p).ToArray();
        Assert.Equal(Tree(local), Tree(deck));
        // Each local file maps to its Deck twin by swapping the local prefix for the Deck root.
        foreach (string file in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(deck + file[local.Length..]));
    }

    [Fact]
    public void CopiesAFileAndAFolderTreeByteIdenticalWhileTheDeckStaysAwake()
    {
        using var harness = new Harness();
        harness.Connect();
        string deck = harness.DeckFolder("qc-tree"), local = harness.LocalFolder("Saves");
        Directory.CreateDirectory(Path.Combine(local, "slot1", "deep"));
        Directory.CreateDirectory(Path.Combine(local, "empty"));
        File.WriteAllBytes(Path.Combine(local, "top.bin"), [0, 1, 2, 255]);
        File.WriteAllText(Path.Combine(local, "slot1", "deep", "save.dat"), "level 7");
        string single = Path.Combine(harness.LocalFolder("single"), "rom.gba");
        // Each byte is (i * 7) mod 256, so the content varies; i = 37 gives 259, stored as 3.
        File.WriteAllBytes(single, Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());

        Copy(harness, single, deck);
        // The folder arrives as a Saves subfolder of the target, while the single file lands
        // directly in it as rom.gba.
        string log = Copy(harness, local, deck + "/");

        Assert.Equal(File.ReadAllBytes(single), File.ReadAllBytes(Path.Combine(deck, "rom.gba")));
        AssertSameTree(local, Path.Combine(deck, "Saves"));
        // One completion box for each of the two copies.
        Assert.Equal(2, harness.Messages.Count(m => m.StartsWith("Copy complete:")));
        Assert.Contains("Steam Deck sleep prevention active", log);
        Assert.Contains("Steam Deck sleep prevention released", log);
    }

    [Fact]
    public void SmartModeSkipsUnchangedFilesAndReplacesAChangedOne()
    {
        using var harness = new Harness();
        harness.Connect();
        string deck = harness.DeckFolder("qc-smart"), local = harness.LocalFolder("Roms");
        File.WriteAllText(Path.Combine(local, "same.txt"), "unchanged");
        File.WriteAllText(Path.Combine(local, "changed.txt"), "old");
        Copy(harness, local, deck);
        // The new text differs in length as well as in content from the copy already on the Deck.
        File.WriteAllText(Path.Combine(local, "changed.txt"), "new and longer");

        string log = Copy(harness, local, deck); // Smart mode is the default

        Assert.Contains("Skipped existing: " + deck + "/Roms/same.txt", log);
        // The last message is the second copy's summary: changed.txt uploaded and same.txt
        // skipped.
        Assert.Contains("Uploaded: 1\nSkipped: 1", harness.Messages.Last());
        Assert.Equal("new and longer", File.ReadAllText(Path.Combine(deck, "Roms", "changed.txt")));
    }

    [Fact]
    public void ABatchOfEightFilesAndEightMegabytesTakesTheHighSpeedPath()
    {
        using var harness = new Harness();
        harness.Connect();
        string deck = harness.DeckFolder("qc-fast"), local = harness.LocalFolder("Batch");
        Directory.CreateDirectory(Path.Combine(local, "sub"));
        Directory.CreateDirectory(Path.Combine(local, "empty"));
        // Eight files of 1 MiB each, 8 MiB in all; f0, f2, f4 and f6 go into sub and the odd ones
        // stay at the top.
        for (int i = 0; i < 8; i++)
            File.WriteAllBytes(Path.Combine(local, i % 2 == 0 ? "sub" : "", $"f{i}.bin"), Enumerable.Repeat((byte)i, 1024 * 1024).ToArray());

        string log = Copy(harness, local, deck);

        Assert.Contains("High-speed mode selected", log);
        Assert.Contains("High-speed transfer complete", log);
        AssertSameTree(local, Path.Combine(deck, "Batch"));
    }

    [Fact]
    public void CancelStopsTheFileThatIsUploading()
    {
        using var harness = new Harness();
        harness.Connect();
        string deck = harness.DeckFolder("qc-cancel"), local = Path.Combine(harness.LocalFolder("Big"), "big.bin");
        // 400L << 20 is 419,430,400 bytes, large enough that the upload is still running when
        // Cancel is pressed.
        using (var file = File.Create(local)) file.SetLength(400L << 20);
        // Copy runs on a pool thread because Call blocks until the transfer ends, and this thread
        // must stay free to press Cancel.
        var copy = Task.Run(() => Copy(harness, local, deck));
        string arrived = Path.Combine(deck, "big.bin");
        // Up to 60 seconds for the Deck file to gain bytes, so that Cancel lands mid-upload.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(arrived) && new FileInfo(arrived).Length > 0, 60000));
        harness.Ui(() =>
        {
            // Index 1 is Quick Copy, so Cancel is on the page that is showing when it is clicked.
            harness.Field<TabControl>("mainTabs").SelectedIndex = 1;
            harness.Field<Button>("cancelButton").PerformClick();
        });

        string log = copy.Result;
        Thread.Sleep(1000);
        Assert.Contains("Transfer cancelled by user.", log);
        Assert.DoesNotContain("Transfer completed", log);
        Assert.DoesNotContain(harness.Messages, m => m.StartsWith("Copy complete:"));
        Assert.Equal("Copy cancelled", harness.Ui(() => harness.Field<Label>("progressLabel").Text));
        // The partial file must be shorter than the source, so the upload stopped early.
        Assert.True(new FileInfo(arrived).Length < new FileInfo(local).Length);
    }

    [Fact]
    public void StartRefusesAMissingLocalPathAndARelativeDeckPath()
    {
        using var harness = new Harness();
        harness.Connect();
        string deck = harness.DeckFolder("qc-paths");
        string file = Path.Combine(harness.LocalFolder("paths"), "a.txt");
        File.WriteAllText(file, "a");
        // Messages from connecting are dropped, so indexes 0 and 1 belong to the two refused
        // starts.
        harness.Messages.Clear();

        Copy(harness, "", deck);
        // "qc-paths" has no leading slash, so it is a relative Deck path.
        Copy(harness, file, "qc-paths");

        Assert.Contains("Choose a file or folder that exists.", harness.Messages[0]);
        Assert.Contains("Enter an absolute Steam Deck path", harness.Messages[1]);
        Assert.Equal(2, harness.Messages.Count);
        // Neither start reached the Deck, so the target folder stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(deck));
    }
}
