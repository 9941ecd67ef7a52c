/*
 * Wires drag-and-drop, context menus and folder browsing for two list views: a local file pane
 * (localList) and a remote pane (managerList) that reads from the connected client. Local files or
 * folders dropped on the remote list are uploaded one at a time into the hovered remote folder or
 * the current remote path, and that listing is then reloaded. Remote entries dragged onto the
 * local list are downloaded into the hovered local folder or the current local folder. While a
 * drag hovers, each pane tracks one highlighted folder row in remoteDropFolder or localDropFolder,
 * and SetDropFolder and ClearDropFolder restore the old row's colours before tinting the next.
 * Local rows carry their full path as a string Tag and remote rows carry a RemoteEntry, and the
 * handlers depend on those Tag types.
 */
using Microsoft.VisualBasic.FileIO;

namespace Copy2Deck;

sealed partial class MainForm : Form
{
    void ConfigureManagerDropTarget()
    {
        managerList.AllowDrop = true;
        managerList.DragEnter += (_, e) => UpdateManagerFolderDropTarget(e);
        managerList.DragOver += (_, e) => UpdateManagerFolderDropTarget(e);
        managerList.DragLeave += (_, _) => ClearDropFolder(ref remoteDropFolder);
        // The drop handler clears the highlight first so it disappears even when the drop is
        // ignored, and it does nothing without existing dropped paths or a live connection.
        managerList.DragDrop += async (_, e) =>
        {
            ClearDropFolder(ref remoteDropFolder);
            var paths = DroppedPaths(e);
            if (paths.Length == 0 || client?.IsConnected != true)
                return;

            // e.X and e.Y are screen coordinates; GetItemAt needs client coordinates, so they are
            // converted first.
            var clientPoint = managerList.PointToClient(new Point(e.X, e.Y));
            var target = managerList.GetItemAt(clientPoint.X, clientPoint.Y)?.Tag as RemoteEntry;
            // Dropping on a remote folder row uploads into that folder; dropping on a file row or
            // on empty space uses the path shown in managerPathBox.
            var destination = target?.IsDirectory == true ? target.Path : managerPathBox.Text;
            // Each upload is awaited before the next starts, so items transfer one after another
            // in drop order.
            foreach (var path in paths)
                await StartManagerUploadAsync(path, destination, false);
            // The connection is checked again because it can drop during the uploads; the
            // destination listing is reloaded only while still connected.
            if (client?.IsConnected == true)
                await LoadManagerDirectoryAsync(destination);
        };
    }

    void ConfigureLocalListDropTarget()
    {
        localList.AllowDrop = true;
        localList.DragEnter += (_, e) =>
        {
            // Only RemoteEntry[] payloads, as packed by StartRemoteDrag, are accepted, so files
            // dragged in from other programs are refused here.
            var canMove = client?.IsConnected == true &&
                e.Data?.GetDataPresent(typeof(RemoteEntry[])) == true;
            e.Effect = canMove ? DragDropEffects.Copy : DragDropEffects.None;
            if (canMove)
                UpdateLocalFolderDropTarget(e);
            else
                ClearDropFolder(ref localDropFolder);
        };
        // DragOver re-runs the check on every mouse move so the highlight follows the cursor from
        // row to row.
        localList.DragOver += (_, e) => UpdateLocalFolderDropTarget(e);
        localList.DragLeave += (_, _) => ClearDropFolder(ref localDropFolder);
        localList.DragDrop += async (_, e) =>
        {
            ClearDropFolder(ref localDropFolder);
            // The pattern match fetches the payload and checks its type in one step, and empty
            // arrays are ignored.
            if (e.Data?.GetData(typeof(RemoteEntry[])) is not RemoteEntry[] entries || entries.Length == 0)
                return;
            var clientPoint = localList.PointToClient(new Point(e.X, e.Y));
            var target = localList.GetItemAt(clientPoint.X, clientPoint.Y)?.Tag as string;
            // Only a row whose Tag is an existing directory counts as a target; file rows fall
            // back to the folder shown in localPathBox.
            var destination = target is not null && Directory.Exists(target) ? target : localPathBox.Text;
            await DownloadEntriesToLocalAsync(entries, destination);
        };
    }

    void UpdateManagerFolderDropTarget(DragEventArgs e)
    {
        // Unlike the local pane, drops are also refused while a transfer is running, i.e. while
        // transferCancellation is set.
        bool canDrop = client?.IsConnected == true && transferCancellation is null && DroppedPaths(e).Length > 0;
        e.Effect = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        var point = managerList.PointToClient(new Point(e.X, e.Y));
        // When the drop is not allowed the item stays null, so SetDropFolder clears any existing
        // highlight.
        var item = canDrop ? managerList.GetItemAt(point.X, point.Y) : null;
        if (item?.Tag is not RemoteEntry { IsDirectory: true })
            item = null;
        SetDropFolder(ref remoteDropFolder, item);
    }

    void UpdateLocalFolderDropTarget(DragEventArgs e)
    {
        var canDrop = client?.IsConnected == true &&
            e.Data?.GetDataPresent(typeof(RemoteEntry[])) == true;
        e.Effect = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
        var point = localList.PointToClient(new Point(e.X, e.Y));
        var item = canDrop ? localList.GetItemAt(point.X, point.Y) : null;
        // Directory.Exists on the Tag excludes file rows, so only folder rows are highlighted.
        if (item?.Tag is not string path || !Directory.Exists(path))
            item = null;
        SetDropFolder(ref localDropFolder, item);
    }

    static void SetDropFolder(ref ListViewItem? current, ListViewItem? next)
    {
        // DragOver fires repeatedly over the same row; this early exit avoids recolouring it on
        // every move.
        if (ReferenceEquals(current, next))
            return;
        // The old row is restored before the field is reassigned, otherwise it would keep the
        // highlight colours.
        ClearDropFolder(ref current);
        current = next;
        if (current is not null)
        {
            current.BackColor = Color.FromArgb(200, 239, 231);
            current.ForeColor = TealDark;
        }
    }

    /// <summary>
    /// Restores the default colours and nulls the caller's field through ref; does nothing when no
    /// row is highlighted.
    /// </summary>
    static void ClearDropFolder(ref ListViewItem? item)
    {
        if (item is null)
            return;
        item.BackColor = Color.White;
        item.ForeColor = Ink;
        item = null;
    }

    void StartRemoteDrag(ItemDragEventArgs e)
    {
        // Only rows whose Tag is a RemoteEntry are collected; the array type itself is the
        // data-format key the local list's handlers look for.
        var entries = managerList.SelectedItems.Cast<ListViewItem>()
            .Select(item => item.Tag as RemoteEntry)
            .Where(entry => entry is not null)
            .Cast<RemoteEntry>()
            .ToArray();
        if (entries.Length == 0)
            return;

        var data = new DataObject();
        data.SetData(typeof(RemoteEntry[]), entries);
        managerList.DoDragDrop(data, DragDropEffects.Copy);
    }

    /// <summary>
    /// The Opening handlers address items by index in Add order: the separator is item 4, so
    /// inserting an item shifts every index below it.
    /// </summary>
    void ConfigureFileContextMenus()
    {
        var localMenu = new ContextMenuStrip();
        localMenu.Items.Add("Open", null, (_, _) => OpenLocalSelection());
        localMenu.Items.Add("Rename", null, (_, _) => RenameLocalSelection());
        localMenu.Items.Add("Delete", null, (_, _) => DeleteLocalSelection());
        localMenu.Items.Add(new ToolStripSeparator());
        localMenu.Items.Add("New folder", null, (_, _) => CreateLocalFolder());
        localMenu.Items.Add("Refresh", null, (_, _) => LoadLocalDirectory(localPathBox.Text));
        localList.ContextMenuStrip = localMenu;
        // Right-click selection runs on MouseDown, before the menu opens, so Opening sees the
        // clicked row as selected.
        localList.MouseDown += (_, e) => SelectContextItem(localList, e);
        localMenu.Opening += (_, _) =>
        {
            var hasSelection = localList.SelectedItems.Count > 0;
            // Open is enabled for any selection, but OpenLocalSelection acts only when exactly one
            // folder is selected.
            localMenu.Items[0].Enabled = hasSelection;
            localMenu.Items[1].Enabled = localList.SelectedItems.Count == 1;
            localMenu.Items[2].Enabled = hasSelection;
        };

        var remoteMenu = new ContextMenuStrip();
        remoteMenu.Items.Add("Open", null, async (_, _) => await OpenManagerSelectionAsync());
        remoteMenu.Items.Add("Rename / move", null, async (_, _) => await RenameOrMoveManagerSelectionAsync());
        remoteMenu.Items.Add("Add to Steam", null, async (_, _) => await AddManagerSelectionToSteamAsync());
        remoteMenu.Items.Add("Delete", null, async (_, _) => await DeleteManagerSelectionAsync());
        remoteMenu.Items.Add(new ToolStripSeparator());
        remoteMenu.Items.Add("New folder", null, async (_, _) => await CreateManagerFolderAsync());
        remoteMenu.Items.Add("Refresh", null, async (_, _) => await LoadManagerDirectoryAsync(managerPathBox.Text));
        managerList.ContextMenuStrip = remoteMenu;
        managerList.MouseDown += (_, e) => SelectContextItem(managerList, e);
        remoteMenu.Opening += (_, _) =>
        {
            // "connected" also requires no transfer in progress, so every remote action is
            // disabled during a transfer.
            var connected = client?.IsConnected == true && transferCancellation is null;
            var hasSelection = managerList.SelectedItems.Count > 0;
            remoteMenu.Items[0].Enabled = connected && managerList.SelectedItems.Count == 1;
            remoteMenu.Items[1].Enabled = connected && managerList.SelectedItems.Count == 1;
            // The third item needs exactly one selected row, and that row must be a file entry,
            // not a directory.
            remoteMenu.Items[2].Enabled = connected && managerList.SelectedItems.Count == 1 && managerList.SelectedItems[0].Tag is RemoteEntry { IsDirectory: false };
            remoteMenu.Items[3].Enabled = connected && hasSelection;
            // Items 5 and 6 are New folder and Refresh, which need only a live, idle connection.
            remoteMenu.Items[5].Enabled = remoteMenu.Items[6].Enabled = connected;
        };
    }

    static void SelectContextItem(ListView list, MouseEventArgs e)
    {
        // Right-click on empty space clears the selection; on an unselected row it makes that row
        // the only selection; on an already selected row it keeps a multi-selection intact.
        if (e.Button != MouseButtons.Right)
            return;

        var item = list.GetItemAt(e.X, e.Y);
        if (item is null)
        {
            list.SelectedItems.Clear();
            return;
        }
        if (!item.Selected)
        {
            list.SelectedItems.Clear();
            item.Selected = true;
        }
    }

    static string[] DroppedPaths(DragEventArgs e)
    {
        // Reads the standard FileDrop string array and drops paths that no longer exist; returns
        // an empty array rather than null when no file data is present.
        var paths = e.Data?.GetDataPresent(DataFormats.FileDrop) == true
            ? e.Data.GetData(DataFormats.FileDrop) as string[]
            : null;
        return (paths ?? Array.Empty<string>()).Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
    }

    void UpdateDropEffect(DragEventArgs e, bool enabled, Control target)
    {
        // The control is tinted and Copy is allowed only when enabled and at least one existing
        // path is being dragged.
        var hasDroppedItem = enabled && DroppedPaths(e).Length > 0;
        e.Effect = hasDroppedItem ? DragDropEffects.Copy : DragDropEffects.None;
        target.BackColor = hasDroppedItem ? Color.FromArgb(224, 246, 241) : Color.White;
        target.ForeColor = hasDroppedItem ? TealDark : Ink;
    }

    static void ResetDropTarget(Control target)
    {
        target.BackColor = Color.White;
        target.ForeColor = Ink;
    }

    /// <summary>
    /// Returns the single existing path; two or more paths show a message and return null, and zero
    /// paths return null without a message.
    /// </summary>
    string? ValidateSingleDroppedPath(DragEventArgs e)
    {
        var paths = DroppedPaths(e);
        if (paths.Length == 1)
            return paths[0];
        if (paths.Length > 1)
            MessageBox.Show("Drop one file or one folder at a time.", "Choose one item", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    void SelectLocalPath(string path, string kind)
    {
        localBox.Text = path;
        // Start is enabled only when connected and no transfer is running.
        startButton.Enabled = client?.IsConnected == true && transferCancellation is null;
        progressLabel.Text = "Ready";
        Log($"Selected local {kind}: {path}");
    }

    void LoadLocalDirectory(string path)
    {
        try
        {
            // An empty or whitespace path falls back to the user's Documents folder; a folder that
            // does not exist returns silently, leaving the current listing.
            var full = Path.GetFullPath(string.IsNullOrWhiteSpace(path)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : path);
            if (!Directory.Exists(full))
                return;

            // BeginUpdate suspends redrawing while rows are rebuilt; EndUpdate in the finally
            // block resumes it even if enumeration throws.
            localList.BeginUpdate();
            try
            {
                localList.Items.Clear();
                // Folders are listed first, then files, each sorted by ordinal case-insensitive
                // name.
                foreach (var dir in Directory.EnumerateDirectories(full).OrderBy(static x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var info = new DirectoryInfo(dir);
                    var item = new ListViewItem($"📁 {info.Name}") { Tag = dir };
                    item.SubItems.Add("Folder");
                    item.SubItems.Add("");
                    item.SubItems.Add(info.LastWriteTime.ToString("g"));
                    localList.Items.Add(item);
                }
                foreach (var file in Directory.EnumerateFiles(full).OrderBy(static x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var info = new FileInfo(file);
                    var item = new ListViewItem(info.Name) { Tag = file };
                    item.SubItems.Add("File");
                    item.SubItems.Add(FormatBytes(info.Length));
                    item.SubItems.Add(info.LastWriteTime.ToString("g"));
                    localList.Items.Add(item);
                }
            }
            finally
            {
                localList.EndUpdate();
            }
            // The path box and Up button change only after the listing succeeds; an exception is
            // logged and leaves the old path text.
            localPathBox.Text = full;
            // GetParent returns null at a drive root, which disables the Up button there.
            localUpButton.Enabled = Directory.GetParent(full) is not null;
        }
        catch (Exception ex)
        {
            LogException("Could not read local folder", ex);
        }
    }

    /// <summary>
    /// Opening acts only on a single selected folder; files and multiple selections are ignored.
    /// </summary>
    void OpenLocalSelection()
    {
        if (localList.SelectedItems.Count != 1 ||
            localList.SelectedItems[0].Tag is not string path ||
            !Directory.Exists(path))
            return;
        LoadLocalDirectory(path);
    }

    void NavigateLocalParent()
    {
        var parent = Directory.GetParent(localPathBox.Text);
        if (parent is not null)
            LoadLocalDirectory(parent.FullName);
    }

    void CreateLocalFolder()
    {
        using var dialog = new TextPromptDialog("New folder", "Folder name", "New Folder");
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value))
            return;
        try
        {
            // The trimmed name is combined with the current folder text; CreateDirectory does not
            // fail when the folder already exists.
            Directory.CreateDirectory(Path.Combine(localPathBox.Text, dialog.Value.Trim()));
            LoadLocalDirectory(localPathBox.Text);
        }
        catch (Exception ex)
        {
            LogException("Could not create local folder", ex);
            MessageBox.Show(FriendlyError(ex), "Could not create folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void RenameLocalSelection()
    {
        if (localList.SelectedItems.Count != 1 || localList.SelectedItems[0].Tag is not string path)
            return;
        using var dialog = new TextPromptDialog("Rename", "New name", Path.GetFileName(path));
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.Value))
            return;
        var newPath = Path.Combine(Path.GetDirectoryName(path)!, dialog.Value.Trim());
        // The comparison is ordinal and case-sensitive, so a name that differs only in letter case
        // still goes on to Move.
        if (newPath == path)
            return;
        try
        {
            if (Directory.Exists(path))
                Directory.Move(path, newPath);
            else
                File.Move(path, newPath);
            LoadLocalDirectory(localPathBox.Text);
        }
        catch (Exception ex)
        {
            LogException("Could not rename local item", ex);
            MessageBox.Show(FriendlyError(ex), "Could not rename", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void DeleteLocalSelection()
    {
        var paths = localList.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag as string)
            .Where(path => !string.IsNullOrWhiteSpace(path)).Cast<string>().ToArray();
        if (paths.Length == 0)
            return;
        // The preview lists at most eight names; with twenty selected items only the first eight
        // appear, though all twenty are deleted.
        var preview = string.Join("\n", paths.Take(8).Select(path => "• " + Path.GetFileName(path)));
        var answer = MessageBox.Show(
            "Move these items to the Windows Recycle Bin?\n\n" + preview,
            "Delete from This PC",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
            return;
        try
        {
            foreach (var path in paths)
            {
                // Paths that vanished since listing are skipped; an exception stops the loop, so
                // later items are left and the list is not reloaded.
                if (Directory.Exists(path))
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                else if (File.Exists(path))
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            LoadLocalDirectory(localPathBox.Text);
        }
        catch (Exception ex)
        {
            LogException("Could not delete local item", ex);
            MessageBox.Show(FriendlyError(ex), "Delete failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void StartLocalDrag(ItemDragEventArgs e)
    {
        var paths = localList.SelectedItems.Cast<ListViewItem>()
            .Select(item => item.Tag as string)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .ToArray();
        if (paths.Length == 0)
            return;
        var data = new DataObject();
        // The standard FileDrop format lets these paths land on the remote list, whose
        // DroppedPaths reads that format, as well as in other programs.
        data.SetData(DataFormats.FileDrop, paths);
        localList.DoDragDrop(data, DragDropEffects.Copy);
    }

    async Task BrowseRemoteAsync()
    {
        // Without a live connection the browser is not opened.
        if (client?.IsConnected != true)
            return;

        Log($"Opening remote folder browser at {remoteBox.Text}");
        using var dialog = new RemoteFolderDialog(client, remoteBox.Text, Log, LogException);
        // The dialog loads the remote tree itself; remoteBox changes only when the user confirms
        // with OK.
        if (await dialog.ShowAndLoadAsync(this) == DialogResult.OK)
        {
            remoteBox.Text = dialog.SelectedPath;
            Log($"Selected remote destination: {dialog.SelectedPath}");
        }
    }
}
