/*
 * Edits a BackupProfile in a modal form. The constructor copies the profile into the controls. The
 * trimmed values go back into that same object only when the form closes with OK and every check
 * passes; any other close leaves it untouched. The Deck browse button opens RemoteFolderDialog
 * over the given SFTP client and passes the log callbacks through. That button is enabled only if
 * the client was connected when the form was built.
 */
using Renci.SshNet;

namespace Copy2Deck;

internal sealed class BackupProfileDialog : Form
{
    private readonly TextBox nameBox = new() { Dock = DockStyle.Fill };
    private readonly TextBox sourceBox = new() { Dock = DockStyle.Fill };
    private readonly TextBox destinationBox = new() { Dock = DockStyle.Fill };
    private readonly TextBox includeBox = new() { Dock = DockStyle.Fill };
    private readonly TextBox excludeBox = new() { Dock = DockStyle.Fill };
    private readonly NumericUpDown versionsBox = new() { Minimum = 1, Maximum = 999, Width = 80 };
    private readonly CheckBox zipBox = new() { Text = "Compress each backup to a ZIP file", AutoSize = true };
    private readonly CheckBox verifyBox = new() { Text = "Verify file sizes after download", AutoSize = true };

    public BackupProfile Profile { get; }

    public BackupProfileDialog(BackupProfile profile, SftpClient? client, Action<string> log, Action<string, Exception> logException)
    {
        Profile = profile;
        Text = string.IsNullOrEmpty(profile.Name) ? "New backup profile" : "Edit backup profile";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(680, 370);

        nameBox.Text = profile.Name;
        sourceBox.Text = profile.RemoteSource;
        destinationBox.Text = profile.LocalDestination;
        includeBox.Text = profile.IncludePatterns;
        excludeBox.Text = profile.ExcludePatterns;
        // Clamped because NumericUpDown throws when Value falls outside Minimum..Maximum. A stored
        // 0 shows as 1 and 5000 as 999, and saving writes the clamped number back.
        versionsBox.Value = Math.Clamp(profile.VersionsToKeep, 1, 999);
        zipBox.Checked = profile.CompressToZip;
        verifyBox.Checked = profile.VerifySizes;

        var browseDeck = new Button { Text = "Browse Deck…", AutoSize = true, Enabled = client?.IsConnected == true };
        browseDeck.Click += async (_, _) =>
        {
            // Rechecked on click because the connection can drop after the form was built.
            if (client?.IsConnected != true) return;
            log($"Opening remote folder browser at {sourceBox.Text}");
            using var dialog = new RemoteFolderDialog(client, sourceBox.Text, log, logException);
            // The browser opens at whatever the source box holds. The box changes only on OK; a
            // failed first listing returns Cancel.
            if (await dialog.ShowAndLoadAsync(this) == DialogResult.OK) sourceBox.Text = dialog.SelectedPath;
        };
        var browseLocal = new Button { Text = "Browse…", AutoSize = true };
        browseLocal.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = "Choose where backups are saved", UseDescriptionForTitle = true, ShowNewFolderButton = true, SelectedPath = destinationBox.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) destinationBox.Text = dialog.SelectedPath;
        };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Checked on closing rather than on click: Mono closes a modal form as soon as DialogResult is set.
        FormClosing += (_, e) =>
        {
            // Cancel, Escape and the close box all skip the checks, so Profile stays unchanged.
            if (DialogResult != DialogResult.OK) return;
            // Only the first failure is reported, in this order: name, then source, then
            // destination. The source is trimmed before the '/' test, so "home/deck" or a blank
            // source fails.
            string? problem = string.IsNullOrWhiteSpace(nameBox.Text) ? "Enter a name for the profile."
                : !sourceBox.Text.Trim().StartsWith('/') ? "Enter the Steam Deck source as an absolute path that starts with '/', for example /home/deck/Emulation/saves."
                : string.IsNullOrWhiteSpace(destinationBox.Text) ? "Choose a local destination folder."
                : null;
            if (problem is not null)
            {
                MessageBox.Show(this, problem, "Backup profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
                // Cleared so the form, which stays open for another try, no longer holds the OK
                // result.
                DialogResult = DialogResult.None;
                return;
            }
            // Nothing is written until all checks pass, so the profile is never half updated.
            Profile.Name = nameBox.Text.Trim();
            Profile.RemoteSource = sourceBox.Text.Trim();
            Profile.LocalDestination = destinationBox.Text.Trim();
            Profile.IncludePatterns = includeBox.Text.Trim();
            Profile.ExcludePatterns = excludeBox.Text.Trim();
            Profile.VersionsToKeep = (int)versionsBox.Value;
            Profile.CompressToZip = zipBox.Checked;
            Profile.VerifySizes = verifyBox.Checked;
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        // With right-to-left flow the first control added sits at the right edge, so Cancel ends
        // up rightmost with OK to its left.
        buttons.Controls.AddRange([cancel, ok]);
        // Enter presses OK, which still goes through the FormClosing checks.
        AcceptButton = ok;
        CancelButton = cancel;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Appends one auto-sized row: label in column 0, field in the stretching column 1,
        // optional button in column 2. RowCount++ yields the old count, so the first call fills
        // row 0.
        void Row(string label, Control field, Control? extra = null)
        {
            int row = layout.RowCount++;
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            layout.Controls.Add(field, 1, row);
            if (extra is not null) layout.Controls.Add(extra, 2, row);
        }
        Row("Name", nameBox);
        Row("Steam Deck source", sourceBox, browseDeck);
        Row("Local destination", destinationBox, browseLocal);
        Row("Include patterns", includeBox);
        Row("Exclude patterns", excludeBox);
        var hint = new Label { Text = "Wildcards (* and ?) separated by semicolons or commas, matched against paths inside the source, e.g. *.sav; saves/*. An empty include list backs up every file.", AutoSize = true, MaximumSize = new Size(480, 0), ForeColor = Color.DimGray };
        Row("", hint);
        Row("Versions to keep", versionsBox);
        Row("", zipBox);
        Row("", verifyBox);
        // Adds a 100% filler row and then the button row, which pins the buttons to the bottom.
        // The nine Row calls leave RowCount at 9, so it becomes 11 and the buttons go in row 10.
        layout.RowCount += 2;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(buttons, 0, layout.RowCount - 1);
        layout.SetColumnSpan(buttons, 3);
        Controls.Add(layout);
    }
}
