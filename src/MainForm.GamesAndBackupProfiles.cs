/*
 * Drives three parts of the main form: the Deck's Steam non-Steam shortcuts, the installed Steam
 * games and their folders, and local backup profiles that copy remote folders to this PC. The two
 * game lists are rebuilt from in-memory collections and filtered by their search boxes. Every row
 * keeps its model object in Tag, and the action methods read it back from there. Remote work goes
 * through the shared connected client inside Task.Run, and status text, buttons and dialogs are
 * updated after each await. Shortcut changes stop Steam over a separate SSH session first, and
 * profiles are saved as indented JSON after each add, edit, delete or finished backup.
 */
using System.IO.Compression;
using System.Text.Json;
using Renci.SshNet;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    #region Non-Steam games

    /// <summary>
    /// Rebuilds the shortcut list from discoveredNonSteamGames, keeping only entries whose name or
    /// executable contains the trimmed query, ignoring case. An empty query shows everything.
    /// </summary>
    private void PopulateNonSteamGamesList()
    {
        string query = nonSteamSearchBox.Text.Trim();
        IEnumerable<NonSteamGame> games = discoveredNonSteamGames;
        if (query.Length > 0)
            games = games.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.Executable.Contains(query, StringComparison.OrdinalIgnoreCase));

        // BeginUpdate and EndUpdate wrap the rebuild so the ListView redraws once instead of once
        // per added row.
        nonSteamGamesList.BeginUpdate();
        nonSteamGamesList.Items.Clear();
        foreach (NonSteamGame game in games)
        {
            var item = new ListViewItem(game.Name) { Tag = game };
            item.SubItems.Add(game.Executable);
            item.SubItems.Add(game.SteamUserId);
            item.SubItems.Add(game.AppId.ToString());
            nonSteamGamesList.Items.Add(item);
        }
        nonSteamGamesList.EndUpdate();
        // Clearing the items also drops the selection, so the per-row buttons are switched off to
        // match.
        openNonSteamLocationButton.Enabled = removeNonSteamGameButton.Enabled = false;
    }

    /// <summary>
    /// Opens the shortcut's start directory in the file manager. If that directory is empty, it
    /// uses the folder part of the executable path.
    /// </summary>
    private async Task OpenSelectedNonSteamLocationAsync()
    {
        if (nonSteamGamesList.SelectedItems.Count != 1 || nonSteamGamesList.SelectedItems[0].Tag is not NonSteamGame game) return;
        // The slice ends before the last '/', so "/home/deck/Games/run.sh" gives
        // "/home/deck/Games". Math.Max keeps at least one character, so "/run.sh" gives "/" rather
        // than an empty string.
        string location = NormalizeRemote(game.StartDirectory.Length > 0 ? game.StartDirectory : game.Executable[..Math.Max(1, game.Executable.LastIndexOf('/'))]);
        mainTabs.SelectedTab = managerTab;
        await LoadManagerDirectoryAsync(location);
    }

    private async Task AddManagerSelectionToSteamAsync()
    {
        // Only a single selected file can be added; folders and multi-selections return without a
        // prompt.
        if (client?.IsConnected != true || managerList.SelectedItems.Count != 1
            || managerList.SelectedItems[0].Tag is not RemoteEntry entry || entry.IsDirectory) return;
        using var prompt = new TextPromptDialog("Add to Steam", "Name shown in the Non-Steam library", Path.GetFileNameWithoutExtension(entry.Name));
        // The default name is the file name without its extension. A cancelled dialog or a blank
        // name stops here before anything touches Steam.
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value)) return;
        if (MessageBox.Show("Steam must be fully closed before its shortcut library can be changed safely. Copy2Deck will close Steam on the Deck, add this shortcut, and leave Steam closed so you can reopen it or return to Gaming Mode.\n\nContinue?", "Add to Steam", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        managerStatus.Text = "Adding " + prompt.Value.Trim() + " to Steam…";
        try
        {
            // Both steps run on a worker thread because they block on SSH. If
            // CloseSteamForShortcutChange throws, Add is never reached.
            var result = await Task.Run(() =>
            {
                CloseSteamForShortcutChange();
                return SteamShortcutLibrary.Add(client, prompt.Value.Trim(), entry.Path);
            });
            Log($"Added Non-Steam shortcut '{prompt.Value.Trim()}' for Steam user {result.SteamUserId}. Backup: {result.Backup}");
            managerStatus.Text = "Added " + prompt.Value.Trim() + " to Steam.";
            // The cached list is emptied before the refresh, so the view stops showing the library
            // as it was before the change.
            discoveredNonSteamGames = [];
            await RefreshNonSteamGamesAsync();
            MessageBox.Show(prompt.Value.Trim() + " was added to Steam user " + result.SteamUserId + ".\n\nReopen Steam or return to Gaming Mode to see it. Copy2Deck created a backup before changing the shortcut library.", "Added to Steam", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            LogException("Could not add " + entry.Path + " to Steam", ex);
            managerStatus.Text = "Could not add the selected file to Steam.";
            MessageBox.Show(FriendlyError(ex), "Could not add to Steam", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RemoveSelectedNonSteamGameAsync()
    {
        // Requires a live connection and exactly one selected shortcut row.
        if (client?.IsConnected != true || nonSteamGamesList.SelectedItems.Count != 1
            || nonSteamGamesList.SelectedItems[0].Tag is not NonSteamGame game) return;
        if (MessageBox.Show($"Remove {game.Name} from Steam user {game.SteamUserId}?\n\nThis removes only the Steam shortcut. The game files will not be deleted. Steam will be closed first, and Copy2Deck will back up the shortcut library.", "Remove from Steam", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        nonSteamStatus.Text = "Removing " + game.Name + " from Steam…";
        // These buttons stay off while the change runs. Afterwards the finally block re-enables
        // only Refresh, and only if the connection is still up.
        removeNonSteamGameButton.Enabled = nonSteamRefreshButton.Enabled = openNonSteamLocationButton.Enabled = false;
        try
        {
            string backup = await Task.Run(() =>
            {
                CloseSteamForShortcutChange();
                // Remove returns the backup location, which is written to the log.
                return SteamShortcutLibrary.Remove(client!, game);
            });
            Log($"Removed Non-Steam shortcut '{game.Name}' for Steam user {game.SteamUserId}. Backup: {backup}");
            discoveredNonSteamGames = [];
            await RefreshNonSteamGamesAsync();
            MessageBox.Show(game.Name + " was removed from Steam. Its files were not deleted.\n\nReopen Steam or return to Gaming Mode to refresh the library.", "Removed from Steam", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            LogException("Could not remove " + game.Name + " from Steam", ex);
            nonSteamStatus.Text = "Could not remove the selected shortcut.";
            MessageBox.Show(FriendlyError(ex), "Could not remove from Steam", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { nonSteamRefreshButton.Enabled = client?.IsConnected == true; }
    }

    /// <summary>
    /// Runs on a worker thread and blocks. It opens its own SSH session from the client's
    /// connection settings because pgrep, steam and pkill need an exec channel. It either returns
    /// with no process named exactly "steam" running or throws.
    /// </summary>
    private void CloseSteamForShortcutChange()
    {
        if (client?.IsConnected != true) throw new InvalidOperationException("Connect to the Steam Deck first.");
        using var ssh = new SshClient(client.ConnectionInfo)
        {
            KeepAliveInterval = TimeSpan.FromSeconds(20)
        };
        // The second connection's host key also goes through VerifyHostKey, so it is checked like
        // the main connection.
        ssh.HostKeyReceived += VerifyHostKey;
        ssh.Connect();
        // pgrep exits with 0 only when a process named exactly "steam" exists. If Steam is not
        // running, the whole shutdown sequence is skipped.
        if (ssh.RunCommand("pgrep -x steam >/dev/null 2>&1").ExitStatus == 0)
        {
            // The graceful shutdown is tried first. "|| true" makes the remote exit status
            // irrelevant, and the 1.5 second pause gives Steam time to exit on its own.
            ssh.RunCommand("steam -shutdown >/dev/null 2>&1 || true");
            Thread.Sleep(1500);
            if (ssh.RunCommand("pgrep -x steam >/dev/null 2>&1").ExitStatus == 0)
                ssh.RunCommand("pkill -TERM -x steam >/dev/null 2>&1 || true");
            // Polls every 0.5 seconds, at most 20 times, so it waits up to about 10 seconds after
            // the TERM signal before the final check.
            for (int attempt = 0; attempt < 20 && ssh.RunCommand("pgrep -x steam >/dev/null 2>&1").ExitStatus == 0; attempt++) Thread.Sleep(500);
            // On this throw the session is left without Disconnect, but the using declaration
            // still disposes it.
            if (ssh.RunCommand("pgrep -x steam >/dev/null 2>&1").ExitStatus == 0)
                throw new InvalidOperationException("Steam did not close. Close Steam on the Deck and try again.");
        }
        ssh.Disconnect();
    }

    #endregion

    #region Games

    /// <summary>
    /// Same filter-and-rebuild pattern as the shortcut list, except that the query also matches the
    /// app id as text.
    /// </summary>
    private void PopulateGamesList()
    {
        string query = gameSearchBox.Text.Trim();
        IEnumerable<SteamGame> games = discoveredGames;
        if (query.Length > 0)
            games = games.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || x.AppId.Contains(query, StringComparison.OrdinalIgnoreCase));

        gamesList.BeginUpdate();
        gamesList.Items.Clear();
        foreach (SteamGame game in games)
        {
            var item = new ListViewItem(game.Name) { Tag = game };
            item.SubItems.Add(game.AppId);
            item.SubItems.Add(game.Library);
            gamesList.Items.Add(item);
        }
        gamesList.EndUpdate();
        UpdateGameButtons();
    }

    private void UpdateGameButtons()
    {
        // Every game action needs exactly one selected row and a live connection. Otherwise all of
        // these buttons are disabled together.
        bool hasSelection = gamesList.SelectedItems.Count == 1 && client?.IsConnected == true;
        gameStorageButton.Enabled = openUserDataButton.Enabled = openWorkshopButton.Enabled
            = openShaderButton.Enabled = openProtonUserButton.Enabled = openCompatdataButton.Enabled
            = openGameButton.Enabled = hasSelection;
    }

    private async Task OpenSelectedGameLocationAsync(GameLocation location)
    {
        if (client?.IsConnected != true || gamesList.SelectedItems.Count != 1
            || gamesList.SelectedItems[0].Tag is not SteamGame game) return;

        // UserData can hold several paths, and only the first is opened. An enum value not listed
        // here maps to null and falls into the not-found message.
        string? path = location switch
        {
            GameLocation.Install => game.InstallPath,
            GameLocation.Compatdata => game.CompatdataPath,
            GameLocation.ProtonUser => game.ProtonUserPath,
            GameLocation.Shader => game.ShaderPath,
            GameLocation.Workshop => game.WorkshopPath,
            GameLocation.UserData => game.UserDataPaths.FirstOrDefault(),
            _ => null
        };
        // The existence check runs off the UI thread. A null, empty or missing path all give the
        // same "not found" dialog.
        if (string.IsNullOrEmpty(path) || !await Task.Run(() => client.Exists(path)))
        {
            MessageBox.Show($"No {LocationName(location)} location was found for {game.Name}.", "Location not found", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        mainTabs.SelectedTab = managerTab;
        await LoadManagerDirectoryAsync(path);
    }

    /// <summary>
    /// Sums four folders of the selected game. Folders that do not exist count as 0 bytes because
    /// GetRemoteSize returns 0 for them.
    /// </summary>
    private async Task CalculateSelectedGameStorageAsync()
    {
        if (client?.IsConnected != true || gamesList.SelectedItems.Count != 1
            || gamesList.SelectedItems[0].Tag is not SteamGame game) return;

        gameStorageButton.Enabled = false;
        gamesStatus.Text = "Calculating storage used by " + game.Name + "…";
        try
        {
            var paths = new (string Name, string Path)[]
            {
                ("Game files", game.InstallPath),
                ("Compatdata", game.CompatdataPath),
                ("Shader cache", game.ShaderPath),
                ("Workshop", game.WorkshopPath)
            };
            // The paths are sized one after another over SFTP inside a single worker task. For
            // example, 3 GB of game files plus 200 MB of compatdata and two missing folders gives
            // a total of 3.2 GB.
            var sizes = await Task.Run(() => paths.Select(x => (x.Name, Size: GetRemoteSize(client, x.Path))).ToList());
            long total = sizes.Sum(x => x.Size);
            gamesStatus.Text = game.Name + ": " + FormatBytes(total) + " total";
            MessageBox.Show(string.Join("\n", sizes.Select(x => $"{x.Name}: {FormatBytes(x.Size)}"))
                + "\n\nTotal: " + FormatBytes(total), "Storage used by " + game.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            LogException("Storage calculation failed for " + game.Name, ex);
            MessageBox.Show(FriendlyError(ex), "Storage calculation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { UpdateGameButtons(); }
    }

    /// <summary>Calculates several remote folders with one SSH `du` command instead of recursively walking
    /// every file over SFTP. Falls back to SFTP if the optional SSH exec channel is unavailable.</summary>
    private Dictionary<string, long> GetRemoteSizesFast(IEnumerable<string> requestedPaths)
    {
        // Duplicates are removed with ordinal comparison, so each path is measured once and used
        // as one dictionary key.
        var paths = requestedPaths.Distinct(StringComparer.Ordinal).ToList();
        var results = new Dictionary<string, long>(StringComparer.Ordinal);
        // With no paths or no client, the result is empty and no connection is opened.
        if (paths.Count == 0 || client == null) return results;

        try
        {
            using var ssh = new SshClient(client.ConnectionInfo);
            ssh.HostKeyReceived += VerifyHostKey;
            ssh.ConnectionInfo.Timeout = TimeSpan.FromSeconds(12);
            ssh.KeepAliveInterval = TimeSpan.FromSeconds(20);
            ssh.Connect();
            // Paths are sent in groups of 40 so that each du command line stays bounded in length.
            foreach (string[] chunk in paths.Chunk(40))
            {
                string arguments = string.Join(' ', chunk.Select(QuoteShellPath));
                // du -sb prints one total in bytes per argument without following symbolic links,
                // matching GetRemoteSize. The "--" keeps a path that starts with '-' from being
                // read as an option. Totals can differ slightly from the SFTP walk, because du
                // also counts the directories' own sizes.
                using var command = ssh.CreateCommand("du -sb -- " + arguments);
                command.CommandTimeout = TimeSpan.FromMinutes(10);
                // Execute returns only standard output. Paths du cannot read produce no line and
                // are filled in by the SFTP loop below.
                string output = command.Execute();
                foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each line has the form "bytes<TAB>path". Lines without a tab at position 1
                    // or later, or with a non-numeric size, are skipped.
                    int tab = line.IndexOf('\t');
                    if (tab <= 0 || !long.TryParse(line[..tab], out long bytes)) continue;
                    string returnedPath = line[(tab + 1)..].Trim();
                    // The size is kept only if du echoed back exactly one of the requested
                    // strings. Any other path text leaves that path for the fallback.
                    string? original = chunk.FirstOrDefault(x => string.Equals(x, returnedPath, StringComparison.Ordinal));
                    if (original != null) results[original] = bytes;
                }
            }
            ssh.Disconnect();
            Log($"Fast on-device size calculation completed for {results.Count:N0}/{paths.Count:N0} paths.");
        }
        catch (Exception ex)
        {
            // Any failure, such as a refused exec channel or a timeout, is only logged. All paths
            // without a result are then measured over SFTP.
            Log("Fast size calculation unavailable; using SFTP fallback. " + ex.Message);
        }

        // Fills in every path still missing, so the result has one entry per distinct requested
        // path.
        foreach (string path in paths.Where(x => !results.ContainsKey(x)))
            results[path] = GetRemoteSize(client, path);
        return results;
    }

    /// <summary>
    /// Wraps the path in single quotes and writes each embedded quote as '\'', so "it's" becomes
    /// 'it'\''s' and the shell takes it as one literal word.
    /// </summary>
    private static string QuoteShellPath(string path) => "'" + path.Replace("'", "'\\''") + "'";

    /// <summary>Total bytes below a remote path without following symbolic links.</summary>
    private static long GetRemoteSize(SftpClient sftp, string path)
    {
        // Recurses into real subdirectories only. Symbolic links and files add their own Length,
        // and the "." and ".." entries are skipped so the walk cannot loop on them.
        long GetDirectorySize(string directory) => sftp.ListDirectory(directory)
            .Where(x => x.Name is not "." and not "..")
            .Sum(x => x.IsDirectory && !x.IsSymbolicLink ? GetDirectorySize(x.FullName) : x.Length);

        // A missing path counts as 0 instead of throwing. A plain file returns its own size
        // without listing anything.
        if (!sftp.Exists(path)) return 0;
        var attributes = sftp.GetAttributes(path);
        return attributes.IsDirectory ? GetDirectorySize(path) : attributes.Size;
    }

    /// <summary>
    /// Supplies the wording used in the "not found" message. Unknown values read as "requested".
    /// </summary>
    private static string LocationName(GameLocation location) => location switch
    {
        GameLocation.Install => "game files",
        GameLocation.Compatdata => "compatdata",
        GameLocation.ProtonUser => "Proton user files",
        GameLocation.Shader => "shader cache",
        GameLocation.Workshop => "Workshop",
        GameLocation.UserData => "user data or screenshots",
        _ => "requested"
    };

    #endregion

    #region Backup profiles

    /// <summary>
    /// A missing file starts an empty list, and so does a file that deserializes to JSON null.
    /// Unreadable or invalid JSON is logged and also gives an empty list. The list is redrawn in
    /// every case.
    /// </summary>
    private void LoadBackupProfiles()
    {
        try
        {
            backupProfiles = File.Exists(backupProfilesPath)
                ? JsonSerializer.Deserialize<List<BackupProfile>>(File.ReadAllText(backupProfilesPath)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            backupProfiles = [];
            LogException("Could not load backup profiles", ex);
        }
        PopulateBackupProfiles();
    }

    private void SaveBackupProfiles()
    {
        // Creates the settings folder on first save. Errors while writing are not caught here and
        // reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(backupProfilesPath)!);
        File.WriteAllText(backupProfilesPath, JsonSerializer.Serialize(backupProfiles, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
        PopulateBackupProfiles();
    }

    /// <summary>
    /// Clearing the items drops any selection, so UpdateBackupButtons at the end always sees
    /// nothing selected.
    /// </summary>
    private void PopulateBackupProfiles()
    {
        backupProfilesList.BeginUpdate();
        backupProfilesList.Items.Clear();
        foreach (BackupProfile profile in backupProfiles)
        {
            var item = new ListViewItem(profile.Name) { Tag = profile };
            item.SubItems.Add(profile.RemoteSource);
            item.SubItems.Add(profile.LocalDestination);
            // The "g" format gives the current culture's short date and time. A profile that has
            // never run shows "Never".
            item.SubItems.Add(profile.LastBackup?.ToString("g") ?? "Never");
            backupProfilesList.Items.Add(item);
        }
        backupProfilesList.EndUpdate();
        UpdateBackupButtons();
    }

    /// <summary>
    /// Returns null unless exactly one row is selected.
    /// </summary>
    private BackupProfile? SelectedBackupProfile()
    {
        return backupProfilesList.SelectedItems.Count == 1
            ? backupProfilesList.SelectedItems[0].Tag as BackupProfile
            : null;
    }

    private void UpdateBackupButtons()
    {
        BackupProfile? selected = SelectedBackupProfile();
        bool hasSelection = selected != null;
        // Edit, delete and open-folder work offline. Preview and backup also need a connection and
        // no running transfer (transferCancellation is null).
        backupEditButton.Enabled = backupDeleteButton.Enabled
            = backupOpenFolderButton.Enabled = hasSelection;
        backupPreviewButton.Enabled = backupNowButton.Enabled = hasSelection && client?.IsConnected == true && transferCancellation == null;
        // The ! on selected is reached only when hasSelection is true, because && stops at the
        // first false. Restore also needs the local profile folder and at least one saved version.
        backupRestoreButton.Enabled = hasSelection && client?.IsConnected == true
            && Directory.Exists(ProfileFolder(selected!)) && GetBackupVersions(selected!).Count > 0
            && transferCancellation == null;
    }

    private void CreateBackupProfile()
    {
        // A new profile starts from the client's current remote folder, or "/home/deck" when there
        // is no client.
        var profile = new BackupProfile { RemoteSource = client?.WorkingDirectory ?? "/home/deck" };
        using var dialog = new BackupProfileDialog(profile, client, Log, LogException);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        backupProfiles.Add(dialog.Profile);
        SaveBackupProfiles();
    }

    private void EditSelectedBackupProfile()
    {
        BackupProfile? selected = SelectedBackupProfile();
        if (selected == null) return;
        // The dialog edits a copy, so Cancel leaves the stored profile unchanged. On OK the copy
        // replaces the original at the same list position.
        using var dialog = new BackupProfileDialog(CloneProfile(selected), client, Log, LogException);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int index = backupProfiles.IndexOf(selected);
        backupProfiles[index] = dialog.Profile;
        SaveBackupProfiles();
    }

    private void DeleteSelectedBackupProfile()
    {
        BackupProfile? selected = SelectedBackupProfile();
        if (selected == null) return;
        // Button2 makes "No" the default button. Only the profile entry is removed; its backup
        // folder is left in place.
        if (MessageBox.Show("Delete the profile “" + selected.Name + "”?\n\nExisting backup files will not be deleted.", "Delete backup profile", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        backupProfiles.Remove(selected);
        SaveBackupProfiles();
    }

    /// <summary>
    /// Scans the source on a worker thread to count files, folders and bytes without copying
    /// anything, then shows them with the profile's patterns.
    /// </summary>
    private async Task PreviewSelectedBackupAsync()
    {
        BackupProfile? profile = SelectedBackupProfile();
        if (profile == null || client?.IsConnected != true) return;
        SetBackupBusy(true, "Scanning backup source…");
        try
        {
            BackupStats stats = await Task.Run(() => ScanRemoteBackup(client, profile));
            backupStatus.Text = $"Preview: {stats.Files:N0} files, {FormatBytes(stats.Bytes)}";
            MessageBox.Show($"Profile: {profile.Name}\nSource: {profile.RemoteSource}\nDestination: {ProfileFolder(profile)}\n\nFiles: {stats.Files:N0}\nFolders: {stats.Folders:N0}\nSize: {FormatBytes(stats.Bytes)}\n\nInclude: {profile.IncludePatterns}\nExclude: {(string.IsNullOrWhiteSpace(profile.ExcludePatterns) ? "None" : profile.ExcludePatterns)}", "Backup preview", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            LogException("Backup preview failed", ex);
            MessageBox.Show(FriendlyError(ex), "Preview failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBackupBusy(false, null); }
    }

    /// <summary>
    /// Runs the backup steps in a fixed order: scan, download into a new timestamped folder,
    /// optionally zip it, apply retention, then record the time and save. An exception at any step
    /// skips everything after it.
    /// </summary>
    private async Task RunSelectedBackupAsync()
    {
        BackupProfile? profile = SelectedBackupProfile();
        if (profile == null || client?.IsConnected != true) return;
        SetBackupBusy(true, "Preparing backup…");
        backupProgress.Value = 0;
        try
        {
            // The scan happens before the download, and its totals are passed to DownloadBackup
            // and used in the final summary.
            BackupStats stats = await Task.Run(() => ScanRemoteBackup(client, profile));
            string profileFolder = ProfileFolder(profile);
            Directory.CreateDirectory(profileFolder);
            // yyyyMMdd-HHmmss names sort in time order and change every second, so consecutive
            // runs get separate folders.
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string working = Path.Combine(profileFolder, timestamp);
            Directory.CreateDirectory(working);
            await Task.Run(() => DownloadBackup(client, profile, working, stats));
            if (profile.CompressToZip)
            {
                backupStatus.Text = "Compressing backup…";
                string zip = working + ".zip";
                await Task.Run(() =>
                {
                    // With includeBaseDirectory false, the archive root holds the folder's
                    // contents. The folder is deleted only after the zip has been written, so a
                    // failed compression leaves the downloaded files on disk.
                    ZipFile.CreateFromDirectory(working, zip, CompressionLevel.Optimal, false);
                });
                Directory.Delete(working, true);
                Log("Created backup archive: " + zip);
            }
            // Retention runs only after the new backup is complete.
            ApplyBackupRetention(profile);
            // LastBackup is set and saved only when a backup succeeds, so a failed run keeps the
            // previous time.
            profile.LastBackup = DateTime.Now;
            SaveBackupProfiles();
            backupProgress.Value = 1000;
            backupStatus.Text = $"Backup complete: {stats.Files:N0} files, {FormatBytes(stats.Bytes)}";
            MessageBox.Show("Backup completed successfully.\n\n" + backupStatus.Text + "\nSaved in: " + profileFolder, "Backup complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            LogException("Backup failed", ex);
            backupStatus.Text = "Backup failed.";
            MessageBox.Show(FriendlyError(ex), "Backup failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetBackupBusy(false, null); }
    }

    #endregion
}
