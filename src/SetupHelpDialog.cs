/*
 * Shows fixed setup steps as wrapped labels in a one-column table. A single Close button answers
 * both Enter and Escape.
 */
namespace Copy2Deck;

internal sealed class SetupHelpDialog : Form
{
    public SetupHelpDialog()
    {
        Text = "Steam Deck setup requirements";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(560, 330);

        string[] steps =
        [
            "1.  On the Steam Deck, switch to Desktop Mode (Steam button → Power → Switch to Desktop).",
            "2.  Open Konsole and give the deck user a password:\n        passwd",
            "3.  Turn on SSH so Copy2Deck can connect (now and after every restart):\n        sudo systemctl enable --now sshd",
            "4.  In Copy2Deck, enter the host name steamdeck, or the Deck's IP address (Settings → Internet), port 22, user deck and the password you set."
        ];
        // One row for the intro, one per step and one for the button, so four steps give six rows.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = steps.Length + 2 };
        layout.Controls.Add(new Label { Text = "Copy2Deck talks to the Steam Deck over SSH/SFTP. Set the Deck up once:", AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 3, 3, 12) });
        // Controls added without a cell index fill the next free cell, so the intro takes row 0
        // and the steps take rows 1 to 4.
        foreach (string step in steps)
            layout.Controls.Add(new Label { Text = step, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 3, 3, 10) });
        // Auto-size styles cover the intro and step rows, 0 through steps.Length.
        for (int row = 0; row <= steps.Length; row++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The button row gets all spare height, and the bottom-right anchor pins Close to the
        // corner.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var closeButton = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
        // steps.Length + 1 is row 5, the last row.
        layout.Controls.Add(closeButton, 0, steps.Length + 1);
        Controls.Add(layout);

        AcceptButton = closeButton;
        CancelButton = closeButton;
        ActiveControl = closeButton;
    }
}
