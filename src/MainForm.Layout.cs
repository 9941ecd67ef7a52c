/*
 * Builds the main window's cards, file panes and list tabs from small layout helpers that place
 * controls, created elsewhere, into TableLayoutPanel cells and wrapping FlowLayoutPanel rows. A
 * card is a white auto-sized table anchored to the top and sides; a list tab stacks a top row, its
 * list, buttons, an optional progress bar and a status label. ApplyVisualTheme recolours every
 * button and list on the form, so it has to run after the controls are added. The file also draws
 * the header logo into a bitmap and stretches the name column of a file list to the remaining
 * width.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Copy2Deck;

internal sealed partial class MainForm
{
    private Control BuildConnectionCard()
    {
        // Eight columns hold four label/field pairs: labels auto-size, the port box is 80 pixels
        // wide, and host, user and password share the rest as 40, 20 and 40 percent.
        TableLayoutPanel card = Card(8);
        card.Margin = new Padding(22, 0, 22, 12);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        hostBox.Dock = portBox.Dock = userBox.Dock = passwordBox.Dock = DockStyle.Fill;
        // AddRange without positions fills row 0 left to right in column order, so labels and
        // fields alternate as listed.
        card.Controls.AddRange([FieldLabel("Host"), hostBox, FieldLabel("Port"), portBox, FieldLabel("User"), userBox, FieldLabel("Password"), passwordBox]);
        connectionStatus.Margin = new Padding(16, 10, 0, 0);
        var actions = Row(connectButton, connectionDoctorButton, saveConnectionCheckBox, connectionStatus);
        // The action row goes into row 1 and spans all eight columns.
        card.Controls.Add(actions, 0, 1);
        card.SetColumnSpan(actions, 8);
        return card;
    }

    private Control BuildTransferCard()
    {
        // The first column stretches for the path boxes; the other two auto-size to the buttons
        // beside them.
        TableLayoutPanel card = Card(3);
        card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        localBox.Dock = remoteBox.Dock = conflictBox.Dock = verificationBox.Dock = DockStyle.Fill;
        localBox.Margin = remoteBox.Margin = new Padding(3, 5, 3, 3);
        // Rows 0 to 8 run from title through paths, options, buttons and progress to the status
        // label.
        AddSpanning(card, Title("Copy to the Steam Deck"), 0);
        AddSpanning(card, FieldLabel("File or folder on this PC"), 1);
        card.Controls.Add(localBox, 0, 2);
        card.Controls.Add(localFileButton, 1, 2);
        card.Controls.Add(localBrowseButton, 2, 2);
        AddSpanning(card, FieldLabel("Destination folder on the Steam Deck"), 3);
        card.Controls.Add(remoteBox, 0, 4);
        card.Controls.Add(remoteBrowseButton, 1, 4);
        // The destination row has one button, so it spans both button columns.
        card.SetColumnSpan(remoteBrowseButton, 2);

        TableLayoutPanel options = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 6, 0, 0) };
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // AddRange fills row by row, so both labels land in row 0 and the two boxes under them in
        // row 1.
        options.Controls.AddRange([FieldLabel("When a file already exists"), FieldLabel("Verification"), conflictBox, verificationBox]);
        AddSpanning(card, options, 5);

        startButton.Width = 180;
        cancelButton.Width = 110;
        AddSpanning(card, Row(startButton, cancelButton), 6);
        progress.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        AddSpanning(card, progress, 7);
        AddSpanning(card, progressLabel, 8);
        return card;
    }

    private Control BuildLogCard()
    {
        TableLayoutPanel card = Card(1);
        // Auto-size is off and the card anchored to the bottom too, so it stretches with the
        // available height instead of fitting its contents, and never shrinks below 160 pixels.
        card.AutoSize = false;
        card.Anchor |= AnchorStyles.Bottom;
        card.Margin = new Padding(3, 12, 3, 3);
        card.MinimumSize = new Size(0, 160);
        card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        card.Controls.Add(Title("Debug log"), 0, 0);
        card.Controls.Add(debugLog, 0, 1);
        return card;
    }

    private Control BuildDeckManager()
    {
        // Quick locations that don't exist or are empty are dropped, and paths that repeat are
        // listed only once.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        QuickLocation[] places =
        [
            new("Home", home),
            new("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            new("Documents", documents != home ? documents : Path.Combine(home, "Documents")), // Mono answers the home folder
            new("Downloads", Path.Combine(home, "Downloads")),
            new("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            new("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            new("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos))
        ];
        // A special folder can be the home folder itself (Mono, XDG settings); list each folder once.
        foreach (QuickLocation place in places.Where(x => x.Path.Length > 0 && Directory.Exists(x.Path)).GroupBy(x => x.Path).Select(x => x.First()))
            localQuickLocations.Items.Add(place);
        // The four file columns must exist before ResizeFileListColumns, which ignores lists with
        // fewer than four.
        AddFileColumns(localList);
        AddFileColumns(managerList);
        // The local pane lists whatever folder the path box holds when the tab is built.
        LoadLocalDirectory(localPathBox.Text);
        // The form's AcceptButton (Connect) would take Enter from the path boxes, whose KeyDown opens the typed folder.
        foreach (TextBox box in new[] { localPathBox, managerPathBox })
        {
            // AcceptButton is cleared while a path box has focus and restored to Connect when it
            // leaves.
            box.Enter += (_, _) => AcceptButton = null;
            box.Leave += (_, _) => AcceptButton = connectButton;
        }

        TableLayoutPanel local = FilePane("This PC", localQuickLocations, localPathBox, localUpButton, localRefreshButton, localList);
        TableLayoutPanel deck = FilePane("Steam Deck", managerQuickLocations, managerPathBox, managerUpButton, managerRefreshButton, managerList);
        // FilePane defines rows 0 and 1; these add row 2 for the buttons, a 24-pixel row 3 for
        // progress and row 4 for status.
        deck.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        deck.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        deck.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        AddSpanning(deck, Row(managerNewFolderButton, managerUploadFileButton, managerUploadFolderButton, managerRenameButton,
            managerDeleteButton, managerSizeButton, managerAnalyzeButton, managerStorageButton), 2);
        AddSpanning(deck, managerProgress, 3);
        AddSpanning(deck, managerStatus, 4);

        TableLayoutPanel panes = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(4) };
        panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panes.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panes.Controls.Add(local, 0, 0);
        panes.Controls.Add(deck, 1, 0);
        return panes;
    }

    private Control BuildGamesTab()
    {
        gamesList.Columns.Add("Name", 320);
        gamesList.Columns.Add("App ID", 90);
        gamesList.Columns.Add("Library", 360);
        return ListTab(LabelledRow(FieldLabel("Search"), gameSearchBox, gamesRefreshButton), gamesList,
            Row(openGameButton, openCompatdataButton, openProtonUserButton, openShaderButton, openWorkshopButton, openUserDataButton, gameStorageButton),
            null, gamesStatus);
    }

    private Control BuildNonSteamGamesTab()
    {
        nonSteamGamesList.Columns.Add("Name", 240);
        nonSteamGamesList.Columns.Add("Executable", 380);
        nonSteamGamesList.Columns.Add("Steam user", 110);
        nonSteamGamesList.Columns.Add("App ID", 110);
        return ListTab(LabelledRow(FieldLabel("Search"), nonSteamSearchBox, nonSteamRefreshButton), nonSteamGamesList,
            Row(openNonSteamLocationButton, removeNonSteamGameButton), null, nonSteamStatus);
    }

    private Control BuildBackupsTab()
    {
        backupProfilesList.Columns.Add("Name", 180);
        backupProfilesList.Columns.Add("Steam Deck source", 300);
        backupProfilesList.Columns.Add("Local destination", 300);
        backupProfilesList.Columns.Add("Last backup", 150);
        return ListTab(Title("Backup profiles"), backupProfilesList,
            Row(backupNewButton, backupEditButton, backupDeleteButton, backupPreviewButton, backupNowButton, backupRestoreButton, backupOpenFolderButton),
            backupProgress, backupStatus);
    }

    private void ApplyVisualTheme()
    {
        foreach (Control control in Descendants(this))
        {
            if (control is Button button)
            {
                // Connect and Start get the filled teal style; all other buttons are white with a
                // grey border.
                bool primary = button == connectButton || button == startButton;
                button.FlatStyle = FlatStyle.Flat;
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink; // fit the text, so button rows wrap less in narrow windows
                button.FlatAppearance.BorderColor = primary ? TealDark : Line;
                button.BackColor = primary ? Teal : Color.White;
                // A button already coloured Firebrick keeps that colour.
                if (button.ForeColor != Color.Firebrick)
                    button.ForeColor = primary ? Color.White : Ink;
            }
            else if (control is ListView or ListBox)
            {
                control.BackColor = Color.White;
                control.ForeColor = Ink;
            }
        }

        // Walks the whole control tree, each parent listed before its own children.
        static IEnumerable<Control> Descendants(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
    }

    private static Image LoadBrandImage()
    {
        // The caller owns the returned bitmap; only the Graphics and drawing objects are disposed
        // here.
        Bitmap image = new(490, 116);
        using Graphics g = Graphics.FromImage(image);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Paper);
        using (SolidBrush badge = new(Navy))
            g.FillEllipse(badge, 4, 12, 92, 92);
        using (SolidBrush arrow = new(Lime))
            g.FillPolygon(arrow, [new Point(36, 34), new Point(72, 58), new Point(36, 82)]);
        using Font font = new("Segoe UI", 52F, FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush ink = new(Ink), teal = new(Teal);
        // Measuring with the same typographic format used for drawing puts "Deck" right after
        // "Copy2" with no extra gap.
        float copyWidth = g.MeasureString("Copy2", font, PointF.Empty, StringFormat.GenericTypographic).Width;
        g.DrawString("Copy2", font, ink, 112, 26, StringFormat.GenericTypographic);
        g.DrawString("Deck", font, teal, 112 + copyWidth, 26, StringFormat.GenericTypographic);
        return image;
    }

    private static void ResizeFileListColumns(ListView list)
    {
        if (list.Columns.Count < 4)
            return;
        int others = list.Columns[1].Width + list.Columns[2].Width + list.Columns[3].Width;
        // Example: client width 600, other columns 55 + 70 + 120 = 245, scroll bar 17, gives a
        // name column of 338; it never goes below 80.
        list.Columns[0].Width = Math.Max(80, list.ClientSize.Width - others - SystemInformation.VerticalScrollBarWidth);
    }

    private static void AddFileColumns(ListView list)
    {
        list.Columns.Add("Name", 200);
        list.Columns.Add("Type", 55);
        list.Columns.Add("Size", 70);
        list.Columns.Add("Modified", 120);
    }

    // One side of the Deck Manager: the title and path row above, the quick locations beside the list.
    private static TableLayoutPanel FilePane(string title, ListBox quickLocations, TextBox pathBox, Button up, Button refresh, ListView list)
    {
        // The left column is a fixed 185 pixels for quick locations; the list takes the rest.
        TableLayoutPanel pane = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(4), BackColor = Color.White, Padding = new Padding(8) };
        pane.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
        pane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pane.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        AddSpanning(pane, LabelledRow(Title(title), pathBox, up, refresh), 0);
        // Without integral height the list box can fill its cell exactly instead of snapping to
        // whole items.
        quickLocations.IntegralHeight = false;
        pane.Controls.Add(quickLocations, 0, 1);
        pane.Controls.Add(list, 1, 1);
        return pane;
    }

    // A tab of one list: a top row, the list, a button row, an optional progress bar and the status line.
    private static TableLayoutPanel ListTab(Control top, ListView list, Control buttons, ProgressBar? bar, Label status)
    {
        TableLayoutPanel tab = new() { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
        tab.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tab.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tab.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        tab.Controls.Add(top, 0, 0);
        tab.Controls.Add(list, 0, 1);
        tab.Controls.Add(buttons, 0, 2);
        // Only tabs with a progress bar get the 26-pixel row 3.
        if (bar is not null)
        {
            tab.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            tab.Controls.Add(bar, 0, 3);
        }
        tab.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Status goes into the last row: row 3 without a bar, row 4 with one.
        tab.Controls.Add(status, 0, tab.RowStyles.Count - 1);
        return tab;
    }

    // A label, a text box that fills the row, then its buttons.
    private static TableLayoutPanel LabelledRow(Label label, TextBox box, params Button[] buttons)
    {
        // One column each for label and box plus one per button, e.g. two buttons give four
        // columns.
        TableLayoutPanel row = new() { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = buttons.Length + 2, Margin = new Padding(0) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        label.Anchor = AnchorStyles.Left;
        box.Dock = DockStyle.Fill;
        box.Margin = new Padding(3, 5, 3, 3);
        row.Controls.Add(label, 0, 0);
        row.Controls.Add(box, 1, 0);
        foreach (Button button in buttons)
        {
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Added without a position, each button flows into the next free cell of row 0.
            row.Controls.Add(button);
        }
        return row;
    }

    // Anchored rather than docked: Mono's AutoScroll (the Quick Copy tab) leaves docked children out of the scroll area.
    private static TableLayoutPanel Card(int columns) =>
        new() { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoSize = true, ColumnCount = columns, BackColor = Color.White, Padding = new Padding(14, 10, 14, 10), Margin = new Padding(3) };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // WrapContents lets long button rows break onto further lines in a narrow window.
        FlowLayoutPanel row = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static void AddSpanning(TableLayoutPanel table, Control control, int row)
    {
        table.Controls.Add(control, 0, row);
        // Spans all columns, so the table's column count must be set before this is called.
        table.SetColumnSpan(control, table.ColumnCount);
    }

    /// <summary>
    /// Section headings use a larger bold font in the ink colour.
    /// </summary>
    private static Label Title(string text) =>
        new() { Text = text, AutoSize = true, ForeColor = Ink, Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), Margin = new Padding(3, 3, 3, 6) };

    /// <summary>
    /// Field labels are muted and anchored left, so they sit at the left edge of their cell.
    /// </summary>
    private static Label FieldLabel(string text) =>
        new() { Text = text, AutoSize = true, ForeColor = Muted, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) };
}
