/*
 * Shows a modal picker of backup versions for one profile and maps the chosen row back to its full
 * path. The list box shows only file names, in the order of the list passed in, and
 * SelectedVersion reads the same index from that list. The caller reads the choice after the
 * dialog closes with OK.
 */
namespace Copy2Deck;

internal sealed class BackupVersionDialog : Form
{
    /// <summary>
    /// Kept by reference, not copied; item i of the list box is always the file name of entry i, so
    /// the two must keep the same order.
    /// </summary>
    private readonly List<string> versions;
    private readonly ListBox versionList = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    /// <summary>
    /// Null when no row is selected, which is always the case for an empty versions list.
    /// </summary>
    public string? SelectedVersion => versionList.SelectedIndex >= 0 ? versions[versionList.SelectedIndex] : null;

    public BackupVersionDialog(string profileName, List<string> versions)
    {
        this.versions = versions;
        Text = "Choose backup version";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(460, 360);
        MinimumSize = new Size(360, 280);

        // GetBackupVersions already hands the list in newest first.
        versionList.Items.AddRange(versions.Select(x => Path.GetFileName(x)).ToArray());
        // Preselects the first entry so OK works at once; with no versions nothing is selected.
        if (versionList.Items.Count > 0) versionList.SelectedIndex = 0;

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        // With RightToLeft flow the first control added sits at the right edge, so Cancel ends up
        // right of OK.
        buttons.Controls.AddRange([cancel, ok]);
        AcceptButton = ok;
        CancelButton = cancel;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The percent row takes all height left over by the label and button rows, so the list
        // grows with the dialog.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = $"Versions of “{profileName}”, newest first:", AutoSize = true }, 0, 0);
        layout.Controls.Add(versionList, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
    }
}
