/*
 * Lets the user pick a folder on the Deck over SFTP. ShowAndLoadAsync lists the start folder
 * before showing the form. It falls back to the SFTP working directory when the start path is
 * blank, missing or not a folder, and shows the form only if that listing succeeds. Afterwards the
 * path box, the Up button and double-clicks each call LoadAsync, which lists on a worker thread
 * and, on success, sets SelectedPath and refills the list. While a load runs, the loading flag
 * makes further requests return false at once.
 */
using Renci.SshNet;

namespace Copy2Deck;

internal sealed class RemoteFolderDialog : Form
{
    private readonly SftpClient client;
    private readonly string startPath;
    private readonly Action<string> log;
    private readonly Action<string, Exception> logException;
    private readonly TextBox pathBox = new() { Dock = DockStyle.Fill };
    private readonly Button upButton = new() { Text = "Up", AutoSize = true };
    private readonly ListBox folderList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private bool loading;

    /// <summary>The folder shown when OK is pressed.</summary>
    public string SelectedPath { get; private set; } = "/";

    public RemoteFolderDialog(SftpClient client, string startPath, Action<string> log, Action<string, Exception> logException)
    {
        this.client = client;
        this.startPath = startPath;
        this.log = log;
        this.logException = logException;
        Text = "Choose a Steam Deck folder";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(540, 440);
        MinimumSize = new Size(400, 320);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.AddRange([cancel, ok]);
        AcceptButton = ok;
        CancelButton = cancel;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(pathBox, 0, 0);
        layout.Controls.Add(upButton, 1, 0);
        layout.Controls.Add(folderList, 0, 1);
        layout.SetColumnSpan(folderList, 2);
        layout.Controls.Add(buttons, 0, 2);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);

        // Enter in the path box opens the typed path, so OK is not the accept button while it has focus.
        pathBox.Enter += (_, _) => AcceptButton = null;
        pathBox.Leave += (_, _) => AcceptButton = ok;
        pathBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Keeps the Enter key from reaching the text box itself.
            e.SuppressKeyPress = true;
            var typed = pathBox.Text.Trim();
            // A relative name joins the folder now shown: typing "Emulation" at /home/deck opens
            // /home/deck/Emulation. TrimEnd stops "/" from becoming "//".
            await LoadAsync(typed.StartsWith('/') ? typed : SelectedPath.TrimEnd('/') + "/" + typed, false);
        };
        // Cuts at the last slash but never below index 1, so /home/deck gives /home and /home
        // gives "/".
        upButton.Click += async (_, _) => await LoadAsync(SelectedPath[..Math.Max(1, SelectedPath.LastIndexOf('/'))], false);
        folderList.DoubleClick += async (_, _) =>
        {
            if (folderList.SelectedItem is string name)
                await LoadAsync(SelectedPath.TrimEnd('/') + "/" + name, false);
        };
    }

    /// <summary>
    /// On a failed first load the form is never shown; the error box has already appeared.
    /// </summary>
    public async Task<DialogResult> ShowAndLoadAsync(IWin32Window owner)
        => await LoadAsync(startPath, true) ? ShowDialog(owner) : DialogResult.Cancel;

    // Lists the folders (not files, not symbolic links) in path off the UI thread and shows them.
    private async Task<bool> LoadAsync(string path, bool homeIfMissing)
    {
        // Dropping overlapping requests keeps two listings from refilling the list out of order.
        if (loading) return false;
        loading = UseWaitCursor = true;
        try
        {
            var (folder, names) = await Task.Run(() =>
            {
                // Exists is checked before Get, and a blank path goes straight to the fallback.
                var target = !string.IsNullOrWhiteSpace(path) && client.Exists(path) ? client.Get(path) : null;
                if (target is not { IsDirectory: true })
                {
                    // Without the fallback, a bad path ends in the error box below and the current
                    // listing stays as it was.
                    if (!homeIfMissing) throw new DirectoryNotFoundException($"{path} is not a folder on the Steam Deck.");
                    target = client.Get(client.WorkingDirectory);
                }
                // Symbolic links are left out even when they point at folders; names sort
                // case-insensitively.
                var children = client.ListDirectory(target.FullName)
                    .Where(x => x.IsDirectory && !x.IsSymbolicLink && x.Name is not "." and not "..")
                    .Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                return (target.FullName, children);
            });
            log($"Remote folder browser listed {folder} ({names.Length:N0} folders).");
            // The form may have closed while the worker ran; the result is then dropped.
            if (IsDisposed) return false;
            // The box shows the listed folder's full name rather than the typed text.
            SelectedPath = pathBox.Text = folder;
            folderList.BeginUpdate();
            folderList.Items.Clear();
            folderList.Items.AddRange(names);
            folderList.EndUpdate();
            // At "/" Up would lead nowhere new, so it is disabled.
            upButton.Enabled = folder != "/";
            // During ShowAndLoadAsync the form isn't visible yet, so focus waits.
            if (Visible) folderList.Focus();
            return true;
        }
        catch (Exception ex)
        {
            logException("Remote folder browser could not open " + path, ex);
            if (!IsDisposed)
                MessageBox.Show(ex.Message, "Could not open folder", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // Reset even after a failure so that later navigation still works.
            loading = false;
            if (!IsDisposed) UseWaitCursor = false;
        }
    }
}
