/*
 * Tests the Games and Non-Steam tabs against a Steam tree on the Deck that has one library under
 * the Steam root and one on the card. Rows reads each list row as its column texts joined by '|',
 * Select shows the list's tab and picks a row, and AddToSteam adds a file through the Deck Manager
 * under a typed name. WithShortcuts runs a test that writes shortcuts.vdf, then deletes every file
 * the test added to the config folder and restores the original shortcuts.vdf bytes.
 */
using System.Text;
using Xunit;

namespace Copy2Deck.Tests;

public sealed class GamesTests
{
    const string Steam = "/home/deck/.local/share/Steam", Card = "/run/media/mmcblk0p1/SteamLibrary";
    const string Config = Steam + "/userdata/12345678/config", Vdf = Config + "/shortcuts.vdf";
    /// <summary>
    /// These are the expected game rows as Rows joins them: name, app id and library root.
    /// </summary>
    const string Hades = "Hades|1145360|" + Steam, Portal = "Portal 2|620|" + Steam, Stardew = "Stardew Valley|413150|" + Card;

    static string[] Rows(Harness h, string list) => h.Ui(() => h.Field<ListView>(list).Items.Cast<ListViewItem>()
        .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray());

    // Shows the list's tab first, as a user would: Mono's ListView keeps no selection while it is hidden.
    static void Select(Harness h, string list, string text) => h.Ui(() =>
    {
        var view = h.Field<ListView>(list);
        Control tab = view;
        while (tab is not TabPage) tab = tab.Parent;
        h.Field<TabControl>("mainTabs").SelectedTab = (TabPage)tab;
        view.Items.Cast<ListViewItem>().Single(i => i.Text == text).Selected = true;
    });

    static void Search(Harness h, string box, string text) => h.Ui(() => h.Field<TextBox>(box).Text = text);

    static void AddToSteam(Harness h, string file, string name)
    {
        h.Call("LoadManagerDirectoryAsync", Path.GetDirectoryName(file));
        Select(h, "managerList", Path.GetFileName(file));
        // The typed name answers the naming prompt that adding to Steam opens.
        h.Answer<TextPromptDialog>(d => { Harness.Find<TextBox>(d).Text = name; d.DialogResult = DialogResult.OK; });
        h.Call("AddManagerSelectionToSteamAsync");
    }

    // Runs a test that writes shortcuts.vdf, then leaves the user's config folder as it found it.
    static void WithShortcuts(Action<Harness> test)
    {
        string[] before = Directory.GetFiles(Config);
        byte[]? original = File.Exists(Vdf) ? File.ReadAllBytes(Vdf) : null;
        try
        {
            using var h = new Harness();
            h.Connect();
            test(h);
        }
        finally
        {
            // Files created during the test are deleted, including backups and a shortcuts.vdf
            // that did not exist before; a file that did exist is rewritten from its saved bytes.
            foreach (string file in Directory.GetFiles(Config).Except(before)) File.Delete(file);
            if (original != null) File.WriteAllBytes(Vdf, original);
        }
    }

    [Fact]
    public void ScanListsEveryLibrarysGamesWithTheirFoldersAndSearchFilters()
    {
        using var h = new Harness();
        h.Connect();
        h.Call("RefreshGamesAsync");
        Assert.Equal([Hades, Portal, Stardew], Rows(h, "gamesList"));
        var game = h.Ui(() => (SteamGame)h.Field<ListView>("gamesList").Items[2].Tag);
        string apps = Card + "/steamapps", user = Steam + "/userdata/12345678";
        // For a game in the card library, the install, compatdata, Proton user, shader cache and
        // workshop paths follow that library's steamapps, while the user data paths stay under the
        // Steam root's userdata.
        Assert.Equal([apps + "/common/Stardew Valley", apps + "/compatdata/413150", apps + "/compatdata/413150/pfx/drive_c/users/steamuser",
                apps + "/shadercache/413150", apps + "/workshop/content/413150", user + "/413150", user + "/760/remote/413150/screenshots"],
            [game.InstallPath, game.CompatdataPath, game.ProtonUserPath, game.ShaderPath, game.WorkshopPath, .. game.UserDataPaths]);
        // Search ignores case and also matches part of the app id, so 4131 finds 413150.
        Search(h, "gameSearchBox", "PORTAL");
        Assert.Equal([Portal], Rows(h, "gamesList"));
        Search(h, "gameSearchBox", "4131");
        Assert.Equal([Stardew], Rows(h, "gamesList"));
    }

    [Fact]
    public void GameButtonsOpenItsFolderInTheDeckManagerAndShowItsStorage()
    {
        using var h = new Harness();
        h.Connect();
        h.Call("RefreshGamesAsync");
        Select(h, "gamesList", "Hades");
        // Opening a game location loads it in the manager and switches to the Deck Manager tab.
        h.Call("OpenSelectedGameLocationAsync", GameLocation.ProtonUser);
        Assert.Equal(Steam + "/steamapps/compatdata/1145360/pfx/drive_c/users/steamuser", h.Ui(() => h.Field<TextBox>("managerPathBox").Text));
        Assert.Equal("Deck Manager", h.Ui(() => h.Field<TabControl>("mainTabs").SelectedTab.Text));
        h.Call("CalculateSelectedGameStorageAsync");
        // The total is the sum of the four parts, shown with the same byte formatting.
        Assert.Contains("Storage used by Hades: Game files: 292.97 KB\nCompatdata: 14 B\nShader cache: 39.06 KB\nWorkshop: 14 B\n\nTotal: 332.06 KB", h.Messages);
    }

    [Fact]
    public void AddToSteamListsTheShortcutWhichSearchOpenAndRemoveUse() => WithShortcuts(h =>
    {
        string folder = h.DeckFolder("games-test"), exe = folder + "/game.sh", other = folder + "/other.sh";
        File.WriteAllText(exe, "#!/bin/sh\n");
        File.WriteAllText(other, "#!/bin/sh\n");
        // This is the expected Non-Steam row: name, executable, Steam user and app id.
        string game = $"Test Game|{exe}|12345678|4105952193";

        // The spaces around the name are trimmed before it is stored.
        AddToSteam(h, exe, "  Test Game  ");
        Assert.Contains("Added to Steam: Test Game was added to Steam user 12345678.", string.Join("\n", h.Messages));
        h.Call("RefreshNonSteamGamesAsync");
        Assert.Equal([game], Rows(h, "nonSteamGamesList"));
        Assert.True(File.Exists(Vdf));

        AddToSteam(h, other, "Other");
        // Only the second add finds an existing shortcuts.vdf, so exactly one backup exists and it
        // holds the first shortcut.
        string[] backups = Directory.GetFiles(Config, "shortcuts.vdf.copy2deck-*.bak");
        Assert.Contains("Test Game", Encoding.UTF8.GetString(File.ReadAllBytes(Assert.Single(backups))));
        Search(h, "nonSteamSearchBox", "test g");
        Assert.Equal([game], Rows(h, "nonSteamGamesList"));

        // Showing Home first makes the open below visibly change the manager path.
        h.Call("LoadManagerDirectoryAsync", Harness.DeckHome);
        Select(h, "nonSteamGamesList", "Test Game");
        h.Call("OpenSelectedNonSteamLocationAsync");
        Assert.Equal(folder, h.Ui(() => h.Field<TextBox>("managerPathBox").Text));

        // The search is cleared so that every shortcut is listed again before the selection and
        // the removal.
        Search(h, "nonSteamSearchBox", "");
        Select(h, "nonSteamGamesList", "Test Game");
        h.Call("RemoveSelectedNonSteamGameAsync");
        Assert.Equal("Other", Assert.Single(Rows(h, "nonSteamGamesList")).Split('|')[0]);
        string vdf = Encoding.UTF8.GetString(File.ReadAllBytes(Vdf));
        Assert.DoesNotContain("Test Game", vdf);
        Assert.Contains(other, vdf);
    });

    [Fact]
    public void RemoveTakesTheChosenShortcutWhenTwoHaveNoAppId() => WithShortcuts(h =>
    {
        // Builds one entry in Steam's binary VDF layout: byte 0 opens a map named by the index,
        // byte 1 marks a string field, and byte 8 closes the map.
        static byte[] Entry(string index, string name) => [0, .. Encoding.UTF8.GetBytes($"{index}\0\u0001appname\0{name}\0\u0001exe\0\"/home/deck/{name}.sh\"\0"), 8];
        // The file holds a shortcuts map with entries 0 and 1 and no appid field, so both rows
        // show app id 0 and the removal has to go by the chosen row.
        File.WriteAllBytes(Vdf, [0, .. Encoding.UTF8.GetBytes("shortcuts\0"), .. Entry("0", "Alpha"), .. Entry("1", "Beta"), 8, 8]);
        h.Call("RefreshNonSteamGamesAsync");
        Select(h, "nonSteamGamesList", "Beta");
        h.Call("RemoveSelectedNonSteamGameAsync");
        Assert.Equal("Alpha|/home/deck/Alpha.sh|12345678|0", Assert.Single(Rows(h, "nonSteamGamesList")));
    });

    [Fact]
    public void AddingTheSameFileAgainIsRefusedAndLeavesShortcutsAlone() => WithShortcuts(h =>
    {
        string exe = h.DeckFolder("games-dup") + "/game.sh";
        File.WriteAllText(exe, "#!/bin/sh\n");
        AddToSteam(h, exe, "First");
        byte[] written = File.ReadAllBytes(Vdf);
        AddToSteam(h, exe, "Second");
        Assert.Contains("Could not add to Steam: This file is already in this Steam user's Non-Steam library.", h.Messages);
        // The refused add leaves shortcuts.vdf byte for byte as the first add wrote it.
        Assert.Equal(written, File.ReadAllBytes(Vdf));
    });
}
