/*
 * Shows a prepared text report read-only in a monospaced, resizable window, with one Close button
 * for Enter and Escape. Line endings are first collapsed to \n and then expanded, so text that
 * already has \r\n doesn't become \r\r\n.
 */
namespace Copy2Deck;

internal sealed class StorageOverviewDialog : Form
{
    public StorageOverviewDialog(string text)
    {
        Text = "Storage overview";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(620, 480);
        MinimumSize = new Size(400, 300);

        // The report uses bare "\n"; a Windows TextBox needs "\r\n" to break lines.
        var reportBox = new TextBox
        {
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font(FontFamily.GenericMonospace, 10F), Dock = DockStyle.Fill
        };
        var closeButton = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.Add(closeButton);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 2 };
        // The report row takes all spare height; the button row keeps its natural size.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(reportBox, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        Controls.Add(layout);

        AcceptButton = closeButton;
        CancelButton = closeButton;
        // Focus starts on Close rather than in the report box.
        ActiveControl = closeButton;
    }
}
