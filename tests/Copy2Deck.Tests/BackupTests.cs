/*
 * End-to-end tests of backup profiles, driving the main form's private members through Harness
 * against a real folder that serves as the Deck source. Saves builds the source tree, Select
 * installs one profile as the form's only entry and selects it, and Files turns a result folder
 * into sorted relative paths for comparison. The tests cover include and exclude filtering for
 * folder and zip backups, pruning to VersionsToKeep, restoring a chosen version, and the profile
 * dialog's checks, persistence, edit and delete. Any call that saves a profile needs Reselect
 * before the next call that works on the selection.
 */
using System.Reflection;
using Xunit;

namespace Copy2Deck.Tests;

public sealed class BackupTests
{
    // A Deck folder with a.sav, notes.txt, sub/b.sav, sub/skip.sav (owned by deck so a restore may overwrite).
    private static string Saves(Harness h, string name)
    {
        string deck = h.DeckFolder(name);
        Directory.CreateDirectory(Path.Combine(deck, "sub"));
        foreach (var (file, text) in new[] { ("a.sav", "one"), ("notes.txt", "n"), ("sub/b.sav", "two"), ("sub/skip.sav", "s") })
            File.WriteAllText(Path.Combine(deck, file), text);
        Harness.Run("chown", "-R deck:deck " + deck);
        return deck;
    }

    private static BackupProfile Select(Harness h, string deck, string name, bool zip = false, string include = "", string exclude = "")
    {
        // Each profile gets its own destination named after it, so backups from different profiles
        // in one test do not mix.
        var profile = new BackupProfile { Name = name, RemoteSource = deck, LocalDestination = h.LocalFolder("bk-" + name), IncludePatterns = include, ExcludePatterns = exclude, CompressToZip = zip };
        // The profile object itself goes into the form's list, so later changes to it, such as
        // VersionsToKeep or CompressToZip, reach the next run.
        h.Ui(() =>
        {
            var list = h.Field<List<BackupProfile>>("backupProfiles");
            list.Clear();
            list.Add(profile);
            h.Call("PopulateBackupProfiles");
        });
        Reselect(h);
        return profile;
    }

    // On the Backups tab (Mono's ListView has no selection before its handle exists). Saving a profile,
    // as every backup does, refills the list, which drops the selection.
    private static void Reselect(Harness h) => h.Ui(() =>
    {
        h.Field<TabControl>("mainTabs").SelectedIndex = 4;
        h.Field<ListView>("backupProfilesList").Items[0].Selected = true;
    });

    /// <summary>
    /// Reads the dialog's private TextBox field by naming convention, so "name" reads nameBox; an
    /// unknown name throws at the null-forgiving access.
    /// </summary>
    private static TextBox Box(Form d, string name) => (TextBox)d.GetType().GetField(name + "Box", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(d)!;

    /// <summary>
    /// Strips the root and its separator and normalises separators, so
    /// "&lt;root&gt;/bk-filter/a.sav" becomes "bk-filter/a.sav"; sorting lets the array be compared
    /// with a literal.
    /// </summary>
    private static string[] Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(f => f.Substring(root.Length + 1).Replace('\\', '/')).OrderBy(f => f).ToArray();

    [Fact]
    public void BackUpAsFolderAndAsZipKeepsTheFilteredFiles()
    {
        using var h = new Harness();
        h.Connect();
        string deck = Saves(h, "bk-filter");
        // Of a.sav, notes.txt, sub/b.sav and sub/skip.sav, *.sav keeps three, and *skip* then
        // drops sub/skip.sav, which leaves the two files the preview must count.
        var folder = Select(h, deck, "f", include: "*.sav", exclude: "*skip*");
        h.Call("PreviewSelectedBackupAsync");
        Assert.Contains(h.Messages, m => m.StartsWith("Backup preview:") && m.Contains("Files: 2\n"));
        h.Call("RunSelectedBackupAsync");
        // Versions sit in <destination>/<profile name>, and Single also proves that only one
        // version was made.
        string version = Directory.GetDirectories(Path.Combine(folder.LocalDestination, "f")).Single();
        // The source folder's own name is kept as the top level inside the version.
        Assert.Equal(["bk-filter/a.sav", "bk-filter/sub/b.sav"], Files(version));
        Assert.Equal("two", File.ReadAllText(Path.Combine(version, "bk-filter/sub/b.sav")));
        Assert.NotNull(folder.LastBackup);

        var zipped = Select(h, deck, "z", zip: true, include: "*.sav;*.txt", exclude: "sub/*");
        h.Call("RunSelectedBackupAsync");
        string zip = Directory.GetFileSystemEntries(Path.Combine(zipped.LocalDestination, "z")).Single();
        Assert.EndsWith(".zip", zip);
        string unzipped = h.LocalFolder("bk-unzip");  // the test project does not reference System.IO.Compression
        // ZipFile is loaded by its assembly-qualified name, and its static
        // ExtractToDirectory(string, string) is invoked by reflection.
        Type.GetType("System.IO.Compression.ZipFile, System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")!
            .GetMethod("ExtractToDirectory", [typeof(string), typeof(string)])!.Invoke(null, [zip, unzipped]);
        Assert.Equal(["bk-filter/a.sav", "bk-filter/notes.txt"], Files(unzipped));
        Assert.DoesNotContain(h.Messages, m => m.Contains("failed"));
    }

    [Fact]
    public void RetentionDeletesTheVersionsPastVersionsToKeep()
    {
        using var h = new Harness();
        h.Connect();
        var profile = Select(h, Saves(h, "bk-keep"), "k");
        // Set after Select, this still applies because the form holds this same object.
        profile.VersionsToKeep = 2;
        string folder = Path.Combine(profile.LocalDestination, "k");
        // Two older versions, one folder and one zip, plus a file whose name is not a version.
        // With the new backup there are three versions, so keeping two removes only
        // 20000101-000000.zip, and readme.txt stays, which leaves three entries.
        Directory.CreateDirectory(Path.Combine(folder, "20000102-000000"));
        File.WriteAllText(Path.Combine(folder, "20000101-000000.zip"), "");
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "");
        h.Call("RunSelectedBackupAsync");
        var left = Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToArray();
        Assert.Equal(3, left.Length);
        Assert.Contains("20000102-000000", left);
        Assert.Contains("readme.txt", left);
    }

    [Fact]
    public void RestorePutsTheChosenVersionBackOnTheDeck()
    {
        using var h = new Harness();
        h.Connect();
        string deck = Saves(h, "bk-restore");
        var profile = Select(h, deck, "r", zip: true);
        h.Call("RunSelectedBackupAsync");
        Thread.Sleep(1100);  // versions are named to the second
        File.WriteAllText(Path.Combine(deck, "a.sav"), "newer");
        // The second version is a plain folder, so the restore list holds one version of each
        // kind.
        profile.CompressToZip = false;
        Reselect(h);
        h.Call("RunSelectedBackupAsync");
        File.WriteAllText(Path.Combine(deck, "a.sav"), "changed on the Deck");
        File.Delete(Path.Combine(deck, "sub/b.sav"));
        Reselect(h);
        Assert.True(h.Ui(() => h.Field<Button>("backupRestoreButton").Enabled));

        List<string>? listed = null;
        // Index 1 is the older, zipped version, taken before a.sav was changed to "newer".
        // Restoring it must bring back "one" and recreate the deleted sub/b.sav.
        h.Answer<BackupVersionDialog>(d =>
        {
            var list = Harness.Find<ListBox>(d);
            listed = list.Items.Cast<string>().ToList();
            list.SelectedIndex = 1;
            d.DialogResult = DialogResult.OK;
        });
        h.Call("RestoreSelectedBackupAsync");
        Assert.Equal(2, listed!.Count);
        // Newest comes first: the names are in descending ordinal order.
        Assert.Equal(listed.OrderByDescending(x => x, StringComparer.Ordinal), listed);
        Assert.Equal("one", File.ReadAllText(Path.Combine(deck, "a.sav")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(deck, "sub/b.sav")));
        Assert.Contains(h.Messages, m => m.StartsWith("Copy complete:"));
    }

    [Fact]
    public void ProfileDialogRefusesBadFieldsAndProfilesAreKeptEditedAndDeleted()
    {
        using var h = new Harness();
        h.Ui(() => h.Field<List<BackupProfile>>("backupProfiles").Clear());
        h.Answer<BackupProfileDialog>(d =>
        {
            // Each refusal's message shows only if the dialog stayed open after the one before.
            var ok = Harness.Find<Button>(d, b => b.Text == "OK");
            // The four clicks meet, in turn, a blank name, a relative source, an empty destination
            // and finally valid fields, so only the first three produce a message.
            Box(d, "name").Text = " "; ok.PerformClick();
            Box(d, "name").Text = "Saves"; Box(d, "source").Text = "home/deck"; ok.PerformClick();
            Box(d, "source").Text = "/home/deck/x"; Box(d, "destination").Text = ""; ok.PerformClick();
            Box(d, "destination").Text = "/tmp/bk"; Box(d, "include").Text = "*.sav"; ok.PerformClick();
        });
        h.Call("CreateBackupProfile");
        Assert.Equal(["Backup profile: Enter a name for the profile.", "Backup profile: Enter the Steam Deck source as an absolute path that starts with '/', for example /home/deck/Emulation/saves.", "Backup profile: Choose a local destination folder."], h.Messages);

        h.Ui(() => h.Field<List<BackupProfile>>("backupProfiles").Clear());
        h.Call("LoadBackupProfiles");  // what a restart does
        var loaded = h.Ui(() => h.Field<List<BackupProfile>>("backupProfiles").Single());
        // VersionsToKeep is 5 although the dialog never set it.
        Assert.Equal(("Saves", "/home/deck/x", "/tmp/bk", "*.sav", 5), (loaded.Name, loaded.RemoteSource, loaded.LocalDestination, loaded.IncludePatterns, loaded.VersionsToKeep));

        Reselect(h);
        // DialogResult is set directly, so the dialog closes as OK holding the changed name.
        h.Answer<BackupProfileDialog>(d => { Box(d, "name").Text = "Renamed"; d.DialogResult = DialogResult.OK; });
        h.Call("EditSelectedBackupProfile");
        h.Call("LoadBackupProfiles");
        Assert.Equal("Renamed", h.Ui(() => h.Field<ListView>("backupProfilesList").Items[0].Text));

        Reselect(h);
        h.Call("DeleteSelectedBackupProfile");
        h.Call("LoadBackupProfiles");
        Assert.Empty(h.Ui(() => h.Field<List<BackupProfile>>("backupProfiles")));
    }
}
