/*
 * Asks for one line of text, which the caller reads from Value after ShowDialog. The box starts
 * with initialValue, focused and fully selected once shown, so typing replaces it. Enter gives OK
 * and Escape gives Cancel. Value is the untrimmed text, whatever the result.
 */
namespace Copy2Deck;

internal sealed class TextPromptDialog : Form
{
    private readonly TextBox valueBox;

    public TextPromptDialog(string title, string label, string initialValue)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(460, 140);

        valueBox = new TextBox { Text = initialValue, Dock = DockStyle.Fill };
        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
        buttons.Controls.AddRange([cancelButton, okButton]);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 2 stays empty; as the 100% row it pushes the buttons to the bottom.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = label, AutoSize = true }, 0, 0);
        layout.Controls.Add(valueBox, 0, 1);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);

        AcceptButton = okButton;
        CancelButton = cancelButton;
        // Done on Shown because focus can't be set before the form is visible.
        Shown += (_, _) => { valueBox.Focus(); valueBox.SelectAll(); };
    }

    public string Value => valueBox.Text;
}
