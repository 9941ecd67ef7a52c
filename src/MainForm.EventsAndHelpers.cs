/*
 * Connects the form's controls to the operations behind them, and supplies helpers for recursive
 * SFTP download and delete, building remote paths and directories, formatting sizes and durations,
 * logging, and reading free space. Most event handlers only forward to a method. The async ones
 * await a Task-returning method, because WinForms handlers must return void. Downloads and deletes
 * read their settings on the UI thread, then walk remote trees on a worker thread through
 * Task.Run, with the manager's busy state cleared in finally. Log lines are queued from any thread
 * and drained into the debug box and log file on the UI thread by a timer tick, plus one final
 * flush when the form closes.
 */
using System.Text;
using Renci.SshNet;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    private static readonly Color Ink = Color.FromArgb(16, 26, 28);
    private static readonly Color Muted = Color.FromArgb(94, 107, 109);
    private static readonly Color Paper = Color.FromArgb(247, 245, 239);
    private static readonly Color Teal = Color.FromArgb(8, 126, 120);
    private static readonly Color TealDark = Color.FromArgb(7, 92, 88);
    private static readonly Color Lime = Color.FromArgb(213, 243, 91);
    private static readonly Color Navy = Color.FromArgb(13, 37, 40);
    private static readonly Color Line = Color.FromArgb(220, 225, 220);

    private void OnFormLoad(object? sender, EventArgs e)
    {
        // The window aims for at most 1500×1080 with a 24-pixel margin inside the working area.
        // The minimums of 720×600 are capped again at the area minus 16. Example: a 700-pixel-wide
        // area gives min(1500, 676) = 676, raised to 720, then capped to 684.
        var area = Screen.FromControl(this).WorkingArea;
        int width = Math.Min(1500, area.Width - 24);
        int height = Math.Min(1080, area.Height - 24);
        Size = new Size(Math.Min(area.Width - 16, Math.Max(720, width)), Math.Min(area.Height - 16, Math.Max(600, height)));
        // Centres the window in the working area rather than the full screen, so it stays off the
        // taskbar.
        Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        // Only the exact value "1" applies. It resets the form to the first tab with a fixed host
        // name and empties the password, local path, status and debug log.
        if (Environment.GetEnvironmentVariable("COPY2DECK_SCREENSHOT_MODE") == "1")
        {
            mainTabs.SelectedIndex = 0;
            hostBox.Text = "steamdeck";
            passwordBox.Clear();
            localBox.Clear();
            connectionStatus.Text = "Not connected";
            debugLog.Clear();
        }
    }

    /// <summary>
    /// Because the handler is async void, an exception escaping the awaited task is rethrown on the
    /// UI context, where no caller can catch it.
    /// </summary>
    private async void OnConnectClick(object? sender, EventArgs e)
        => await ConnectAsync();

    private async void OnConnectionDoctorClick(object? sender, EventArgs e)
        => await RunConnectionDoctorAsync();

    private void OnChooseLocalFileClick(object? sender, EventArgs e)
        => ChooseLocalFile();

    private void OnChooseLocalFolderClick(object? sender, EventArgs e)
        => ChooseLocalFolder();

    private async void OnBrowseRemoteClick(object? sender, EventArgs e)
        => await BrowseRemoteAsync();

    private async void OnStartTransferClick(object? sender, EventArgs e)
        => await StartTransferAsync();

    /// <summary>
    /// The null-conditional makes this a no-op when no transfer has created a cancellation source.
    /// Cancel only signals the token; the transfer stops wherever it next checks it.
    /// </summary>
    private void OnCancelTransferClick(object? sender, EventArgs e)
        => transferCancellation?.Cancel();

    private async void OnManagerRefreshClick(object? sender, EventArgs e)
        => await LoadManagerDirectoryAsync(managerPathBox.Text);

    private async void OnManagerUpClick(object? sender, EventArgs e)
        => await ManagerGoUpAsync();

    private async void OnManagerOpenSelection(object? sender, EventArgs e)
        => await OpenManagerSelectionAsync();

    private void OnManagerItemDrag(object? sender, ItemDragEventArgs e)
        => StartRemoteDrag(e);

    private void OnManagerSelectionChanged(object? sender, EventArgs e)
        => UpdateManagerButtons();

    private async void OnManagerNewFolderClick(object? sender, EventArgs e)
        => await CreateManagerFolderAsync();

    private async void OnManagerUploadFileClick(object? sender, EventArgs e)
        => await ChooseManagerUploadFileAsync();

    private async void OnManagerUploadFolderClick(object? sender, EventArgs e)
        => await ChooseManagerUploadFolderAsync();

    private async void OnManagerRenameClick(object? sender, EventArgs e)
        => await RenameOrMoveManagerSelectionAsync();

    private async void OnManagerDeleteClick(object? sender, EventArgs e)
        => await DeleteManagerSelectionAsync();

    private async void OnManagerSizeClick(object? sender, EventArgs e)
        => await CalculateManagerSelectionSizeAsync();

    private async void OnManagerAnalyzeClick(object? sender, EventArgs e)
        => await AnalyzeManagerFolderSizesAsync();

    private async void OnStorageOverviewClick(object? sender, EventArgs e)
        => await ShowStorageOverviewAsync();

    private void OnManagerColumnClick(object? sender, ColumnClickEventArgs e)
        => SortManagerList(e.Column, false);

    private void OnManagerListResize(object? sender, EventArgs e)
        => ResizeFileListColumns(managerList);

    private void OnLocalListActivate(object? sender, EventArgs e)
        => OpenLocalSelection();

    private void OnLocalItemDrag(object? sender, ItemDragEventArgs e)
        => StartLocalDrag(e);

    private void OnLocalListResize(object? sender, EventArgs e)
        => ResizeFileListColumns(localList);

    private void OnLocalUpClick(object? sender, EventArgs e)
        => NavigateLocalParent();

    private void OnLocalRefreshClick(object? sender, EventArgs e)
        => LoadLocalDirectory(localPathBox.Text);

    private void OnLocalQuickLocationChanged(object? sender, EventArgs e)
    {
        // A quick location whose folder no longer exists on this PC is ignored, leaving the
        // current listing unchanged.
        if (localQuickLocations.SelectedItem is QuickLocation location
            && Directory.Exists(location.Path))
            LoadLocalDirectory(location.Path);
    }

    private void OnLocalPathKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            LoadLocalDirectory(localPathBox.Text);
            // Marking the key handled keeps the Enter press from being passed on to the text box.
            e.SuppressKeyPress = true;
        }
    }

    private async void OnRefreshGamesClick(object? sender, EventArgs e)
        => await RefreshGamesAsync();

    private void OnGamesFilterChanged(object? sender, EventArgs e)
        => PopulateGamesList();

    private void OnGamesSelectionChanged(object? sender, EventArgs e)
        => UpdateGameButtons();

    private async void OnGamesListActivate(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.Install);

    private async void OnOpenInstallClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.Install);

    private async void OnOpenCompatdataClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.Compatdata);

    private async void OnOpenProtonUserClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.ProtonUser);

    private async void OnOpenShaderClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.Shader);

    private async void OnOpenWorkshopClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.Workshop);

    private async void OnOpenUserDataClick(object? sender, EventArgs e)
        => await OpenSelectedGameLocationAsync(GameLocation.UserData);

    private async void OnGameStorageClick(object? sender, EventArgs e)
        => await CalculateSelectedGameStorageAsync();

    private async void OnRefreshNonSteamGamesClick(object? sender, EventArgs e)
        => await RefreshNonSteamGamesAsync();

    private void OnNonSteamFilterChanged(object? sender, EventArgs e)
        => PopulateNonSteamGamesList();

    /// <summary>
    /// Both buttons share one rule: they are enabled only while connected and with exactly one game
    /// selected.
    /// </summary>
    private void OnNonSteamSelectionChanged(object? sender, EventArgs e)
        => openNonSteamLocationButton.Enabled = removeNonSteamGameButton.Enabled = client?.IsConnected == true && nonSteamGamesList.SelectedItems.Count == 1;

    private async void OnNonSteamListActivate(object? sender, EventArgs e)
        => await OpenSelectedNonSteamLocationAsync();

    private async void OnOpenNonSteamLocationClick(object? sender, EventArgs e)
        => await OpenSelectedNonSteamLocationAsync();

    private async void OnRemoveNonSteamGameClick(object? sender, EventArgs e)
        => await RemoveSelectedNonSteamGameAsync();

    private void OnNewBackupProfileClick(object? sender, EventArgs e)
        => CreateBackupProfile();

    private void OnEditBackupProfileClick(object? sender, EventArgs e)
        => EditSelectedBackupProfile();

    private void OnDeleteBackupProfileClick(object? sender, EventArgs e)
        => DeleteSelectedBackupProfile();

    private async void OnPreviewBackupClick(object? sender, EventArgs e)
        => await PreviewSelectedBackupAsync();

    private async void OnRunBackupClick(object? sender, EventArgs e)
        => await RunSelectedBackupAsync();

    private async void OnRestoreBackupClick(object? sender, EventArgs e)
        => await RestoreSelectedBackupAsync();

    private void OnOpenBackupFolderClick(object? sender, EventArgs e)
        => OpenSelectedBackupFolder();

    private void OnBackupSelectionChanged(object? sender, EventArgs e)
        => UpdateBackupButtons();

    private async void OnManagerQuickLocationChanged(object? sender, EventArgs e)
    {
        if (managerQuickLocations.SelectedItem is QuickLocation location)
            await LoadManagerDirectoryAsync(location.Path);
    }

    private async void OnManagerPathKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // This is set before the await because the key event is finished by the time the
            // handler resumes, and a later change would have no effect.
            e.SuppressKeyPress = true;
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        }
    }

    private async void OnMainTabChanged(object? sender, EventArgs e)
    {
        // Each tab loads lazily on first view while connected. An empty list or collection is what
        // marks a tab as not yet loaded, so an empty remote folder or game list is fetched again
        // every time its tab is shown.
        if (mainTabs.SelectedTab == managerTab && client?.IsConnected == true && managerList.Items.Count == 0)
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        if (mainTabs.SelectedTab == gamesTab && client?.IsConnected == true && discoveredGames.Count == 0)
            await RefreshGamesAsync();
        if (mainTabs.SelectedTab == nonSteamGamesTab && client?.IsConnected == true && discoveredNonSteamGames.Count == 0)
            await RefreshNonSteamGamesAsync();
    }

    private void OnSetupHelpClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        Log("Opened Steam Deck setup help.");
        using var dialog = new SetupHelpDialog();
        dialog.ShowDialog(this);
    }

    private async Task DownloadEntriesToLocalAsync(RemoteEntry[] entries, string destination)
    {
        // Returns silently, with no message, when disconnected or when the drop target folder does
        // not exist.
        if (client?.IsConnected != true || !Directory.Exists(destination))
            return;
        // The policy is read from the combo box's index, so the box's item order must match the
        // ConflictPolicy values. It is read here because controls must not be touched inside
        // Task.Run.
        var conflictMode = (ConflictPolicy)conflictBox.SelectedIndex;
        SetManagerBusy(true, $"Downloading {entries.Length:N0} item(s)…");
        try
        {
            // Entries are processed in order. The first exception abandons the rest, but
            // everything already written stays on disk.
            await Task.Run(() =>
            {
                foreach (var entry in entries)
                    DownloadRemoteEntry(client, entry, destination, conflictMode);
            });
            managerStatus.Text = $"Downloaded {entries.Length:N0} item(s) to {destination}";
            LoadLocalDirectory(destination);
        }
        catch (Exception ex)
        {
            LogException("Steam Deck to PC drag-and-drop failed", ex);
            MessageBox.Show(FriendlyError(ex), "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetManagerBusy(false); }
    }

    private void DownloadRemoteEntry(SftpClient sftp, RemoteEntry entry, string localParent, ConflictPolicy conflictMode)
    {
        // Characters Windows forbids are replaced, so two remote names that differ only in those
        // characters land on the same local path and are treated as a conflict.
        string destination = Path.Combine(localParent, SanitizeLocalName(entry.Name));
        if (!entry.IsDirectory)
        {
            // A folder or file that blocks the target path throws an exception, which aborts the
            // whole batch rather than just skipping this entry.
            if (Directory.Exists(destination))
                throw new IOException("A folder already exists where the file would be downloaded: " + destination);
            if (File.Exists(destination) && !ShouldOverwriteLocalFile(destination, entry, conflictMode))
            {
                Log("Skipped existing local file: " + destination);
                return;
            }
            Log("Downloading: " + entry.Path + " -> " + destination);
            // File.Create truncates an existing file, so an approved overwrite replaces it
            // completely.
            using (var output = File.Create(destination))
            {
                sftp.DownloadFile(entry.Path, output);
                output.Flush();
            }
            // Keeping the remote timestamp lets a later Smart download find matching size and time
            // and skip the file. A failure here is only logged.
            try { File.SetLastWriteTime(destination, entry.Modified); } catch (Exception ex) { LogException("Could not keep the modified time of " + destination, ex); }
            return;
        }
        if (File.Exists(destination))
            throw new IOException("A file already exists where the folder would be downloaded: " + destination);
        // CreateDirectory does nothing for an existing folder, so a folder download merges into
        // it, and each file inside goes through the conflict policy.
        Directory.CreateDirectory(destination);
        // The "." and ".." entries are skipped so the recursion cannot revisit the same or the
        // parent directory. Symbolic links are marked as non-directories, so they are never
        // descended into.
        foreach (var child in sftp.ListDirectory(entry.Path).Where(x => x.Name is not "." and not ".."))
            DownloadRemoteEntry(sftp, new RemoteEntry(child.Name, child.FullName, child.IsDirectory && !child.IsSymbolicLink, child.Length, child.LastWriteTime), destination, conflictMode);
    }

    private bool ShouldOverwriteLocalFile(string localPath, RemoteEntry remote, ConflictPolicy conflictMode)
    {
        if (conflictMode == ConflictPolicy.OverwriteAll) return true;
        if (conflictMode == ConflictPolicy.SkipAll) return false;
        var local = new FileInfo(localPath);
        // Smart mode overwrites when the sizes differ or the timestamps are more than 2 seconds
        // apart. Example: equal sizes with times 1.5 s apart means the file is skipped; any size
        // difference means it is overwritten.
        if (conflictMode == ConflictPolicy.Smart)
            return local.Length != remote.Size || Math.Abs((local.LastWriteTime - remote.Modified).TotalSeconds) > 2;
        bool overwrite = false;
        // Any other policy asks about each file. This runs on the worker thread, so Invoke shows
        // the dialog on the UI thread and blocks the download until the user answers.
        Invoke(() => overwrite = MessageBox.Show($"Replace {localPath}?", "File already exists", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
        return overwrite;
    }

    private async Task DeleteManagerSelectionAsync()
    {
        if (client?.IsConnected != true || managerList.SelectedItems.Count == 0) return;
        // Every list item's Tag must hold a RemoteEntry, or this cast throws before anything is
        // deleted.
        var entries = managerList.SelectedItems.Cast<ListViewItem>().Select(x => (RemoteEntry)x.Tag!).ToList();
        // At most eight names are listed. Example: 11 selected items show 8 bullets followed by
        // "…and 3 more".
        var names = string.Join("\n", entries.Take(8).Select(x => "• " + x.Name)) + (entries.Count > 8 ? $"\n…and {entries.Count - 8:N0} more" : "");
        // Button2 (No) is the default, so pressing Enter does not confirm a permanent delete.
        var answer = MessageBox.Show("Permanently delete these items from the Steam Deck?\n\n" + names + "\n\nThis cannot be undone.", "Delete from Steam Deck", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;
        SetManagerBusy(true, $"Deleting {entries.Count:N0} selected items…");
        try
        {
            // The items are deleted one by one. A failure stops the loop, and items removed before
            // it stay removed.
            await Task.Run(() => { foreach (var entry in entries) DeleteRemoteEntry(client, entry); });
            Log($"Deck Manager deleted {entries.Count:N0} selected items from {managerPathBox.Text}.");
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        }
        catch (Exception ex)
        {
            LogException("Deck Manager delete failed", ex);
            MessageBox.Show(FriendlyError(ex), "Delete failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { SetManagerBusy(false); }
    }

    /// <summary>
    /// Deletes depth-first, because an SFTP directory must be empty before DeleteDirectory
    /// succeeds. Symbolic links count as files, so DeleteFile removes the link itself and the
    /// recursion never enters its target.
    /// </summary>
    private static void DeleteRemoteEntry(SftpClient sftp, RemoteEntry entry)
    {
        if (!entry.IsDirectory)
        {
            sftp.DeleteFile(entry.Path);
            return;
        }
        foreach (var child in sftp.ListDirectory(entry.Path).Where(x => x.Name is not "." and not ".."))
            DeleteRemoteEntry(sftp, new RemoteEntry(child.Name, child.FullName, child.IsDirectory && !child.IsSymbolicLink, child.Length, child.LastWriteTime));
        sftp.DeleteDirectory(entry.Path);
    }

    private static string SanitizeLocalName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        // A name that becomes empty or whitespace falls back to "unnamed", so Path.Combine never
        // receives an empty segment.
        return string.IsNullOrWhiteSpace(name) ? "unnamed" : name;
    }

    /// <summary>
    /// Walks every prefix from the root and creates each missing one. Example: "home\deck//games"
    /// becomes /home, then /home/deck, then /home/deck/games, at the cost of one Exists round trip
    /// per segment.
    /// </summary>
    private static void EnsureRemoteDirectory(SftpClient sftp, string path)
    {
        string current = "";
        foreach (var part in NormalizeRemote(path).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current += "/" + part;
            if (!sftp.Exists(current))
                sftp.CreateDirectory(current);
        }
    }

    /// <summary>
    /// Recurses to the parent first, so directories are created top-down. Recursion stops at a path
    /// already in known or shorter than remoteRoot; remoteRoot itself has equal length and is still
    /// ensured. Example: with root /r, the path /r/a/b creates /r, then /r/a, then /r/a/b. Each
    /// path is added to known so sibling files skip the round trips.
    /// </summary>
    private static void EnsureRemoteDirectoryCached(SftpClient sftp, string path, string remoteRoot, HashSet<string> known, CancellationToken token)
    {
        if (known.Contains(path) || path.Length < remoteRoot.Length)
            return;
        int separator = path.LastIndexOf('/');
        // A path such as "/a" has its only slash at index 0, so its parent is taken as "/".
        string parent = separator <= 0 ? "/" : path[..separator];
        EnsureRemoteDirectoryCached(sftp, parent, remoteRoot, known, token);
        token.ThrowIfCancellationRequested();
        try
        {
            // Creation is tried first, with no Exists check. An SshException is tolerated only
            // when the path turns out to exist afterwards; otherwise it is rethrown.
            sftp.CreateDirectory(path);
        }
        catch (Renci.SshNet.Common.SshException)
        {
            if (!sftp.Exists(path)) throw;
        }
        known.Add(path);
    }

    /// <summary>
    /// Converts backslashes, collapses repeated slashes, drops a trailing slash and forces a
    /// leading slash. Example: "deck\games//x/" becomes "/deck/games/x", and an empty string
    /// becomes "/".
    /// </summary>
    private static string NormalizeRemote(string path)
        => "/" + string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A leading slash in relative does not reset to the root, because it is simply appended.
    /// Example: "/home/deck" plus "\Saves\a" gives "/home/deck/Saves/a".
    /// </summary>
    private static string CombineRemote(string root, string relative)
        => NormalizeRemote(root + "/" + relative.Replace('\\', '/'));

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;
        // Divides by 1024 until the value is under 1024 or the unit is TB. Example: 1536 gives
        // "1.5 KB". Negative input, such as the -1 returned by GetLocationSpace, stays "-1 B".
        while (value >= 1024 && index < units.Length - 1)
        { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }

    private static string FormatDuration(TimeSpan value)
    {
        // Example: 3725 s gives "1h 2m", and 95 s gives "1m 35s". Anything under a minute,
        // including negative spans, uses the last branch, where negative seconds are clamped to
        // "0s".
        if (value.TotalHours >= 1)
            return $"{(int)value.TotalHours}h {value.Minutes}m";
        if (value.TotalMinutes >= 1)
            return $"{(int)value.TotalMinutes}m {value.Seconds}s";
        return $"{Math.Max(0, value.Seconds)}s";
    }

    private void Log(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
        // Only enqueues the line and touches no control, which is why worker-thread code such as
        // DownloadRemoteEntry calls it directly. The text appears when FlushPendingLogs next runs.
        pendingLogLines.Enqueue(line);
    }

    /// <summary>
    /// Must run on the UI thread, because it writes to debugLog. Draining into one string turns
    /// many queued lines into a single text-box append and a single file write.
    /// </summary>
    private void FlushPendingLogs()
    {
        if (pendingLogLines.IsEmpty) return;
        var builder = new StringBuilder();
        while (pendingLogLines.TryDequeue(out var line))
            builder.Append(line);
        // Covers the queue having been emptied between the IsEmpty check and the drain.
        if (builder.Length == 0) return;
        string text = builder.ToString();
        debugLog.AppendText(text);
        debugLog.SelectionStart = debugLog.TextLength;
        debugLog.ScrollToCaret();
        // File errors are swallowed, so a missing or locked log file never interrupts the UI. The
        // lines still appear in the debug box.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            File.AppendAllText(logPath, text);
        }
        catch { }
    }

    private void LogException(string context, Exception ex)
    {
        // The exception's full ToString, including inner exceptions and stack trace, goes into the
        // log. Users only see FriendlyError's text.
        Log($"ERROR — {context}{Environment.NewLine}{ex}");
    }

    private static string FriendlyError(Exception ex)
    {
        // Only the two SSH.NET authentication and connection types get guidance text; any other
        // exception shows its own Message.
        return ex switch
        {
            Renci.SshNet.Common.SshAuthenticationException => "Authentication failed. Check the username and password. On the Steam Deck, make sure you have set a password with the passwd command.",
            Renci.SshNet.Common.SshConnectionException => "The SSH connection could not be established. Check the IP address and make sure SSH is running on the Steam Deck.",
            _ => ex.Message
        };
    }

    private void OnLogFlushTick(object? sender, EventArgs e)
    {
        FlushPendingLogs();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // The timer is stopped before the final flush, so no tick can drain the queue after
        // closing has begun.
        logFlushTimer.Stop();
        FlushPendingLogs();
        // The transfer is cancelled before the client is disposed, giving its token a signal
        // before the connection goes away.
        transferCancellation?.Cancel();
        client?.Dispose();
    }

    private void OnSaveConnectionChanged(object? sender, EventArgs e)
    {
        // Unchecking deletes the saved connection at once; checking the box saves nothing here.
        if (!saveConnectionCheckBox.Checked)
            DeleteSavedConnection();
    }

    private (string Name, long Available, long Total) GetLocationSpace(QuickLocation location)
    {
        try
        {
            // Assumes a live client. Any failure, including a null client, falls into the catch
            // and returns -1 for both values.
            var status = client!.GetStatus(location.Path);
            return (location.Name,
                (long)Math.Min((decimal)status.BlockSize * status.AvailableBlocks, long.MaxValue),
                (long)Math.Min((decimal)status.BlockSize * status.TotalBlocks, long.MaxValue));
        }
        catch { return (location.Name, -1L, -1L); }
    }

    private sealed record TransferResult(int Uploaded, int Skipped, List<string> Failed);

    private sealed record BackupStats(long Files, long Folders, long Bytes);
}
