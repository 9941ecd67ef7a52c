/*
 * Runs the backup and Deck Manager actions of the main form over the shared SFTP `client`. Backups
 * are scanned and downloaded recursively, with include/exclude wildcard filters, into version
 * folders or zips under each profile's folder, and old versions are pruned by name order. A
 * restore extracts a zip to a temporary folder and then reuses `StartTransferAsync`. Both restores
 * and manager uploads drive that transfer by temporarily swapping `localBox` and `remoteBox` text
 * and restoring it in a `finally`. Manager actions bracket background `Task.Run` SFTP work with
 * `SetManagerBusy(true)` and `SetManagerBusy(false)`, then reload the listing or re-sort it
 * through `managerSortColumn` and `managerSortOrder`.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Copy2Deck;

internal sealed partial class MainForm
{
    /// <summary>
    /// Nothing happens without a selected profile, a live connection, a chosen version and a
    /// confirmed prompt. The restore uploads the single top-level item of the version into the
    /// parent folder of the profile's remote source, so the item lands back at its original path.
    /// </summary>
    private async Task RestoreSelectedBackupAsync()
    {
        var profile = SelectedBackupProfile();
        if (profile is null || client?.IsConnected != true) return;
        var versions = GetBackupVersions(profile);
        using var picker = new BackupVersionDialog(profile.Name, versions);
        if (picker.ShowDialog(this) != DialogResult.OK || picker.SelectedVersion is null) return;
        if (MessageBox.Show($"Restore this backup to the Steam Deck?\n\nBackup: {Path.GetFileName(picker.SelectedVersion)}\nDestination: {profile.RemoteSource}\n\nExisting files follow the conflict setting on the Copy to Deck tab.", "Restore backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Stays null for folder versions. For zips it holds the extraction folder, which the outer
        // `finally` deletes whether the restore succeeds or throws.
        string? temporary = null;
        try
        {
            var source = picker.SelectedVersion;
            if (Path.GetExtension(source).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A GUID in "N" form gives each restore its own empty folder, so
                // `ExtractToDirectory` never collides with leftovers from an earlier run.
                temporary = Path.Combine(Path.GetTempPath(), "Copy2Deck", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporary);
                backupStatus.Text = "Extracting backup…";
                await Task.Run(() => ZipFile.ExtractToDirectory(source, temporary));
                source = temporary;
            }
            var entries = Directory.GetFileSystemEntries(source);
            // The check requires exactly one entry, the layout `DownloadBackup` produces: one item
            // named after the remote source inside the version. Anything else is rejected before
            // any upload starts.
            if (entries.Length != 1) throw new IOException("This backup version does not contain exactly one source item.");
            // The parent is cut from the untrimmed string at the last slash of the trimmed one.
            // For example, "/home/deck/saves/" trims to "/home/deck/saves", whose last slash is at
            // index 10, giving "/home/deck". For "/saves" the index is 0, and Math.Max lifts it to
            // 1, giving "/".
            var restoreParent = profile.RemoteSource[..Math.Max(1, profile.RemoteSource.TrimEnd('/').LastIndexOf('/'))];
            // `StartTransferAsync` takes its paths from the two text boxes, so they are
            // overwritten for the restore and put back in the inner `finally`, even if the
            // transfer throws.
            var oldLocal = localBox.Text;
            var oldRemote = remoteBox.Text;
            localBox.Text = entries[0];
            remoteBox.Text = restoreParent;
            try { await StartTransferAsync(); }
            finally { localBox.Text = oldLocal; remoteBox.Text = oldRemote; }
        }
        catch (Exception ex) { LogException("Backup restore failed", ex); MessageBox.Show(FriendlyError(ex), "Restore failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { if (temporary is not null && Directory.Exists(temporary)) Directory.Delete(temporary, true); UpdateBackupButtons(); }
    }

    /// <summary>
    /// The folder is created first, so Explorer opens an empty folder rather than failing when the
    /// profile has no backups yet. The path is quoted because it may contain spaces.
    /// </summary>
    private void OpenSelectedBackupFolder()
    {
        var profile = SelectedBackupProfile();
        if (profile is null) return;
        var folder = ProfileFolder(profile);
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
    }

    /// <summary>
    /// The selection-dependent backup buttons are switched off in both states. When `busy` is
    /// false, `UpdateBackupButtons` turns them back on as the selection allows. While busy, the
    /// other tabs and the connect button are locked as well.
    /// </summary>
    private void SetBackupBusy(bool busy, string? status = null)
    {
        backupProfilesList.Enabled = backupNewButton.Enabled = !busy;
        backupEditButton.Enabled = backupDeleteButton.Enabled = backupPreviewButton.Enabled = backupNowButton.Enabled = backupRestoreButton.Enabled = backupOpenFolderButton.Enabled = false;
        connectButton.Enabled = copyTab.Enabled = managerTab.Enabled = gamesTab.Enabled = nonSteamGamesTab.Enabled = !busy;
        if (status is not null) backupStatus.Text = status;
        if (!busy) UpdateBackupButtons();
    }

    /// <summary>
    /// Walks the remote tree depth-first before a download, to get totals for progress reporting.
    /// Every directory, including the root, counts as a folder. Files add to the file and byte
    /// counts only when their path relative to the source passes the filters. If the source is
    /// itself a file, its own name becomes the relative path.
    /// </summary>
    private BackupStats ScanRemoteBackup(SftpClient sftp, BackupProfile profile)
    {
        if (!sftp.Exists(profile.RemoteSource)) throw new DirectoryNotFoundException("Steam Deck source not found: " + profile.RemoteSource);
        long files = 0, folders = 0, bytes = 0;
        void Scan(string path, string relative)
        {
            var item = sftp.GetAttributes(path);
            if (!item.IsDirectory)
            {
                if (relative.Length == 0) relative = Path.GetFileName(path);
                if (MatchesBackupFilters(relative, profile)) { files++; bytes += item.Size; }
                return;
            }
            folders++;
            // Skipping "." and ".." and symbolic links keeps the recursion from re-entering the
            // same folder or following link loops.
            foreach (var child in sftp.ListDirectory(path).Where(x => x.Name is not "." and not ".." && !x.IsSymbolicLink))
                Scan(child.FullName, string.IsNullOrEmpty(relative) ? child.Name : relative + "/" + child.Name);
        }
        Scan(profile.RemoteSource, "");
        return new BackupStats(files, folders, bytes);
    }

    /// <summary>
    /// Mirrors the remote source into `versionFolder`/&lt;sanitized source name&gt; with the same
    /// traversal and filters as `ScanRemoteBackup`. Local names are sanitized segment by segment,
    /// while `relative` keeps the remote names, so filters match remote paths. `completed`
    /// accumulates across all files and is reported against `stats.Bytes`.
    /// </summary>
    private void DownloadBackup(SftpClient sftp, BackupProfile profile, string versionFolder, BackupStats stats)
    {
        var sourceName = Path.GetFileName(profile.RemoteSource.TrimEnd('/'));
        var destinationRoot = Path.Combine(versionFolder, SanitizeLocalName(sourceName));
        long completed = 0;
        void Download(string source, string destination, string relative)
        {
            var item = sftp.GetAttributes(source);
            if (!item.IsDirectory)
            {
                if (relative.Length == 0) relative = sourceName;
                if (!MatchesBackupFilters(relative, profile)) return;
                var folder = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                using var input = sftp.OpenRead(source);
                using var output = File.Create(destination);
                // A fresh 128 KiB (131072-byte) buffer is allocated for each file copied.
                var buffer = new byte[128 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked once per chunk. The exception leaves the partly
                    // written file and the version folder in place for the caller to handle.
                    if (backupCancellation?.IsCancellationRequested == true) throw new OperationCanceledException();
                    output.Write(buffer, 0, read); completed += read;
                    ReportBackup(completed, stats.Bytes, relative);
                }
                // The check compares the bytes written locally with the size the server reported
                // before the copy. A file that changed size during the download fails the check.
                if (profile.VerifySizes && output.Length != item.Size) throw new IOException($"Verification failed for {relative}");
                return;
            }
            Directory.CreateDirectory(destination);
            foreach (var child in sftp.ListDirectory(source).Where(x => x.Name is not "." and not ".." && !x.IsSymbolicLink))
                Download(child.FullName, Path.Combine(destination, SanitizeLocalName(child.Name)), string.IsNullOrEmpty(relative) ? child.Name : relative + "/" + child.Name);
        }
        Download(profile.RemoteSource, destinationRoot, "");
    }

    private static bool MatchesBackupFilters(string relative, BackupProfile profile)
    {
        var includes = SplitPatterns(profile.IncludePatterns);
        var excludes = SplitPatterns(profile.ExcludePatterns);
        return (includes.Count == 0 || includes.Any(x => WildcardMatch(relative, x))) && !excludes.Any(x => WildcardMatch(relative, x));
    }

    /// <summary>
    /// Both ';' and ',' act as separators, and entries that are blank after trimming are dropped.
    /// For example, "*.sav; ,*.cfg" yields ["*.sav", "*.cfg"].
    /// </summary>
    private static List<string> SplitPatterns(string patterns) => patterns.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

    private static bool WildcardMatch(string value, string pattern)
    {
        var regex = "^" + Regex.Escape(pattern.Replace('\\', '/')).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(value.Replace('\\', '/'), regex, RegexOptions.IgnoreCase);
    }

    private static string ProfileFolder(BackupProfile profile) => Path.Combine(profile.LocalDestination, SanitizeLocalName(profile.Name));

    /// <summary>
    /// Versions are the subfolders and .zip files directly in the profile folder, ordered by file
    /// name descending. A missing profile folder yields an empty list rather than an exception.
    /// </summary>
    private static List<string> GetBackupVersions(BackupProfile profile)
    {
        var folder = ProfileFolder(profile);
        if (!Directory.Exists(folder)) return [];
        return Directory.GetFileSystemEntries(folder).Where(x => Directory.Exists(x) || Path.GetExtension(x).Equals(".zip", StringComparison.OrdinalIgnoreCase)).OrderByDescending(Path.GetFileName).ToList();
    }

    private static void ApplyBackupRetention(BackupProfile profile)
    {
        // Entries after the first Math.Max(1, VersionsToKeep) in name order are deleted. With five
        // versions and VersionsToKeep = 3, the last two are removed, and a value of 0 or less
        // still keeps one.
        foreach (var old in GetBackupVersions(profile).Skip(Math.Max(1, profile.VersionsToKeep))) { if (Directory.Exists(old)) Directory.Delete(old, true); else File.Delete(old); }
    }

    /// <summary>
    /// Only the listed properties are copied into the new profile, and any other property keeps its
    /// default value.
    /// </summary>
    private static BackupProfile CloneProfile(BackupProfile p) => new()
    {
        Name = p.Name, RemoteSource = p.RemoteSource, LocalDestination = p.LocalDestination,
        IncludePatterns = p.IncludePatterns, ExcludePatterns = p.ExcludePatterns, VersionsToKeep = p.VersionsToKeep,
        CompressToZip = p.CompressToZip, VerifySizes = p.VerifySizes, LastBackup = p.LastBackup
    };

    /// <summary>
    /// The current path is cut at its last slash. "/home/deck" becomes "/home", and "/home" (index
    /// 0) becomes "/". The root itself is left unchanged.
    /// </summary>
    private async Task ManagerGoUpAsync()
    {
        var current = NormalizeRemote(managerPathBox.Text);
        if (current == "/") return;
        var index = current.LastIndexOf('/');
        await LoadManagerDirectoryAsync(index <= 0 ? "/" : current[..index]);
    }

    private async Task OpenManagerSelectionAsync()
    {
        // Only a single selected directory is opened, and files or multiple selections are
        // ignored.
        if (managerList.SelectedItems.Count != 1 || managerList.SelectedItems[0].Tag is not RemoteEntry entry) return;
        if (entry.IsDirectory) await LoadManagerDirectoryAsync(entry.Path);
    }

    private void UpdateManagerButtons()
    {
        // "connected" also requires that no transfer is running (`transferCancellation` is null),
        // so manager actions stay off during a copy.
        var connected = client?.IsConnected == true && transferCancellation is null;
        managerRefreshButton.Enabled = managerUpButton.Enabled = connected;
        managerUploadFolderButton.Enabled = managerUploadFileButton.Enabled = managerNewFolderButton.Enabled = connected;
        managerRenameButton.Enabled = connected && managerList.SelectedItems.Count == 1;
        managerDeleteButton.Enabled = connected && managerList.SelectedItems.Count > 0;
        managerSizeButton.Enabled = connected && managerList.SelectedItems.Count > 0;
        managerAnalyzeButton.Enabled = managerStorageButton.Enabled = connected;
    }

    private void SetManagerBusy(bool busy, string? status = null)
    {
        managerList.Enabled = managerPathBox.Enabled = !busy;
        // The navigation and upload buttons depend only on the connection and the busy flag. The
        // selection-dependent ones are cleared here and recomputed by `UpdateManagerButtons` once
        // the form is no longer busy.
        managerUpButton.Enabled = managerRefreshButton.Enabled = managerNewFolderButton.Enabled = managerUploadFileButton.Enabled = managerUploadFolderButton.Enabled = (client?.IsConnected == true && !busy);
        managerRenameButton.Enabled = managerDeleteButton.Enabled = managerSizeButton.Enabled = managerAnalyzeButton.Enabled = managerStorageButton.Enabled = false;
        if (status is not null) managerStatus.Text = status;
        if (!busy) UpdateManagerButtons();
    }

    private async Task CalculateManagerSelectionSizeAsync()
    {
        if (client?.IsConnected != true || managerList.SelectedItems.Count == 0) return;
        var selected = managerList.SelectedItems.Cast<ListViewItem>().ToList();
        SetManagerBusy(true, $"Calculating {selected.Count:N0} selected items…");
        try
        {
            // The `ListViewItem` list is captured before the background call, so sizes are fetched
            // off the UI thread and the list is only touched after the await, back on the UI
            // thread.
            var sizes = await Task.Run(() => GetRemoteSizesFast(selected.Select(x => ((RemoteEntry)x.Tag).Path)));
            foreach (var item in selected)
            {
                var entry = (RemoteEntry)item.Tag;
                var size = sizes[entry.Path];
                // The tag is replaced with a `with` copy carrying the new size, so later sorts by
                // column 2 see the computed value.
                item.Tag = entry with { Size = size };
                item.SubItems[2].Text = FormatBytes(size);
            }
            managerStatus.Text = "Selected size: " + FormatBytes(sizes.Values.Sum());
            // The current sort direction is kept, so the refreshed sizes re-sort without flipping
            // the order the user chose.
            SortManagerList(2, preserveDirection: true);
        }
        catch (Exception ex) { LogException("Deck Manager size calculation failed", ex); MessageBox.Show(FriendlyError(ex), "Size calculation failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false); }
    }

    private async Task AnalyzeManagerFolderSizesAsync()
    {
        if (client?.IsConnected != true) return;
        var folders = managerList.Items.Cast<ListViewItem>().Where(x => x.Tag is RemoteEntry { IsDirectory: true }).ToList();
        SetManagerBusy(true, $"Analyzing {folders.Count:N0} folders in {managerPathBox.Text}…");
        try
        {
            var sizes = await Task.Run(() => GetRemoteSizesFast(folders.Select(x => ((RemoteEntry)x.Tag).Path)));
            foreach (var item in folders)
            {
                var entry = (RemoteEntry)item.Tag;
                var size = sizes[entry.Path];
                item.Tag = entry with { Size = size };
                item.SubItems[2].Text = FormatBytes(size);
            }
            // The analysis forces a descending sort on the size column, regardless of the previous
            // sort state.
            managerSortColumn = 2; managerSortOrder = SortOrder.Descending;
            ApplyManagerSort();
            managerStatus.Text = $"Analyzed {folders.Count:N0} folders — largest folders shown first.";
        }
        catch (Exception ex) { LogException("Largest-folders analysis failed", ex); MessageBox.Show(FriendlyError(ex), "Folder analysis failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false); }
    }

    private void SortManagerList(int column, bool preserveDirection = false)
    {
        // Clicking the column already sorted ascending switches it to descending, and any other
        // click sorts ascending. `preserveDirection` skips this toggle.
        if (!preserveDirection)
            managerSortOrder = managerSortColumn == column && managerSortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
        managerSortColumn = column;
        ApplyManagerSort();
    }

    private void ApplyManagerSort()
    {
        // A comparer is built from the current column and order, and `Sort` then reorders the
        // items with it.
        managerList.ListViewItemSorter = new ManagerListComparer(managerSortColumn, managerSortOrder);
        managerList.Sort();
    }

    private async Task ShowStorageOverviewAsync()
    {
        if (client?.IsConnected != true) return;
        SetManagerBusy(true, "Building storage overview…");
        try
        {
            var result = await Task.Run(() =>
            {
                // All SFTP work, discovery, folder sizing and free-space queries, runs inside this
                // background task. Only the report building and the dialog run after the await.
                var locations = QuickLocationDiscovery.Discover(client);
                // Only discovered locations whose names are in this fixed set, compared
                // case-insensitively, are sized as categories.
                var categoryNames = new HashSet<string>(["Downloads", "Steam Games", "Compatdata", "Shader Cache", "ROMs", "ROMs (SD card)", "Emulator Saves", "Emulator Saves (SD card)"], StringComparer.OrdinalIgnoreCase);
                var categories = locations.Where(x => categoryNames.Contains(x.Name)).ToList();
                var categorySizes = GetRemoteSizesFast(categories.Select(x => x.Path));
                // A category whose path is missing from the size results counts as 0 bytes instead
                // of throwing.
                var categoryResults = categories.Select(x => (x.Name, x.Path, Size: categorySizes.GetValueOrDefault(x.Path))).OrderByDescending(x => x.Size).ToList();
                var volumes = locations
                    .Where(x => x.Name == "Home" || x.Name.StartsWith("Storage:", StringComparison.OrdinalIgnoreCase))
                    .Select(x => DiskInformation.TryGet(client, x.Path, out var d) ? (x.Name, Free: d.FreeBytes, Total: d.TotalBytes) : (x.Name, Free: -1L, Total: -1L))
                    .Where(x => x.Free >= 0).ToList();
                return (categoryResults, volumes);
            });

            var report = new System.Text.StringBuilder("STORAGE\n\n");
            foreach (var volume in result.volumes) report.AppendLine($"{volume.Name}: {FormatBytes(volume.Free)} free of {FormatBytes(volume.Total)}");
            report.AppendLine("\nLARGEST CATEGORIES\n");
            foreach (var item in result.categoryResults) report.AppendLine($"{item.Name}: {FormatBytes(item.Size)}");

            report.AppendLine("\nSAFE CLEANUP GUIDANCE\n");
            report.AppendLine("• Downloads can usually be reviewed and removed manually.");
            report.AppendLine("• Shader cache can be recreated, but deleting it may cause temporary stutter.");
            report.AppendLine("• Compatdata may contain local game saves. Back it up before deleting anything.");
            report.AppendLine("• Use Steam’s Storage settings to uninstall game files safely.");
            using var details = new StorageOverviewDialog(report.ToString());
            details.ShowDialog(this);
            managerStatus.Text = "Storage overview complete.";
        }
        catch (Exception ex) { LogException("Storage overview failed", ex); MessageBox.Show(FriendlyError(ex), "Storage overview failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false); }
    }

    private async Task CreateManagerFolderAsync()
    {
        if (client?.IsConnected != true) return;
        using var prompt = new TextPromptDialog("New folder", "Folder name", "New Folder");
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value)) return;
        // The trimmed name is combined with the folder currently shown, and the listing is
        // reloaded after a successful create.
        var target = CombineRemote(managerPathBox.Text, prompt.Value.Trim());
        SetManagerBusy(true, "Creating " + target + "…");
        try
        {
            await Task.Run(() => client.CreateDirectory(target));
            Log("Created remote folder: " + target);
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        }
        catch (Exception ex) { LogException("Could not create " + target, ex); MessageBox.Show(FriendlyError(ex), "Could not create folder", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false); }
    }

    private async Task ChooseManagerUploadFileAsync()
    {
        using var dialog = new OpenFileDialog { Title = "Upload a file to " + managerPathBox.Text, CheckFileExists = true, Multiselect = false, Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) await StartManagerUploadAsync(dialog.FileName);
    }

    private async Task ChooseManagerUploadFolderAsync()
    {
        using var dialog = new FolderBrowserDialog { Description = "Upload a folder to " + managerPathBox.Text, UseDescriptionForTitle = true, ShowNewFolderButton = false };
        if (dialog.ShowDialog(this) == DialogResult.OK) await StartManagerUploadAsync(dialog.SelectedPath);
    }

    /// <summary>
    /// Uploads reuse the Copy to Deck transfer by swapping in the local path and destination. The
    /// manager shows the destination again afterwards if `refreshAfter` is set and the connection
    /// survived, even when the transfer failed.
    /// </summary>
    private async Task StartManagerUploadAsync(string localPath, string? destinationOverride = null, bool refreshAfter = true)
    {
        if (client?.IsConnected != true) return;
        var previousLocal = localBox.Text;
        var previousRemote = remoteBox.Text;
        var destination = destinationOverride ?? managerPathBox.Text;
        localBox.Text = localPath;
        remoteBox.Text = destination;
        Log("Deck Manager upload requested: " + localPath + " -> " + destination);
        try { await StartTransferAsync(); }
        finally
        {
            localBox.Text = previousLocal;
            remoteBox.Text = previousRemote;
            if (refreshAfter && client?.IsConnected == true) await LoadManagerDirectoryAsync(destination);
        }
    }

    private async Task RenameOrMoveManagerSelectionAsync()
    {
        if (client?.IsConnected != true || managerList.SelectedItems.Count != 1 || managerList.SelectedItems[0].Tag is not RemoteEntry entry) return;
        using var prompt = new TextPromptDialog("Rename or move", "New name or full Steam Deck path", entry.Name);
        if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.Value)) return;
        var value = prompt.Value.Trim();
        // A value starting with '/' is taken as a full path and normalized. Anything else is
        // combined with the current folder, so a plain name renames in place and a path moves. A
        // target equal to the current path does nothing.
        var target = value.StartsWith('/') ? NormalizeRemote(value) : CombineRemote(managerPathBox.Text, value);
        if (target == entry.Path) return;
        SetManagerBusy(true, "Moving " + entry.Name + "…");
        try
        {
            // A single SFTP rename call serves both renaming and moving, and its failure is
            // reported through the catch below.
            await Task.Run(() => client.RenameFile(entry.Path, target));
            Log("Renamed/moved: " + entry.Path + " -> " + target);
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        }
        catch (Exception ex) { LogException("Could not move " + entry.Path, ex); MessageBox.Show(FriendlyError(ex), "Could not rename or move", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false); }
    }
}
