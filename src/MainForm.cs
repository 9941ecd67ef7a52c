/*
 * Builds the main window of a file manager that works with a remote machine over a connection held
 * in a `client` field, and wires its controls to handlers in other parts of this partial class.
 * The fields create every control with its starting text, limits and enabled state. The
 * constructor then places a header, the connection card and five tabs into a three-row layout and
 * attaches handlers that forward clicks, key presses and selection changes to those handlers. Log
 * text waits in a concurrent queue, which a 250 ms UI timer and the closing handler flush. The
 * saved connection and the backup profiles are loaded last, once every handler is attached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    private readonly TextBox hostBox = new() { Text = "steamdeck", PlaceholderText = "steamdeck or Steam Deck IP address" };
    /// <summary>
    /// The range 1 to 65535 is the full TCP port range, so an out-of-range port cannot be entered.
    /// The default of 22 is the standard SSH port.
    /// </summary>
    private readonly NumericUpDown portBox = new() { Minimum = 1, Maximum = 65535, Value = 22 };
    private readonly TextBox userBox = new() { Text = "deck" };
    /// <summary>
    /// UseSystemPasswordChar masks the typed characters with the system's password glyph.
    /// </summary>
    private readonly TextBox passwordBox = new() { UseSystemPasswordChar = true, PlaceholderText = "Steam Deck password" };
    private readonly CheckBox saveConnectionCheckBox = new() { Text = "Save connection details", AutoSize = true, Margin = new Padding(22, 6, 0, 0) };
    private readonly Button connectButton = new() { Text = "Connect", AutoSize = true };
    private readonly Button connectionDoctorButton = new() { Text = "Connection Doctor", AutoSize = true };
    private readonly Label connectionStatus = new() { Text = "Not connected", AutoSize = true, ForeColor = Color.DimGray };
    /// <summary>
    /// Read-only, so a path can only arrive through a drop or the two chooser buttons, not by
    /// typing.
    /// </summary>
    private readonly TextBox localBox = new() { ReadOnly = true, PlaceholderText = "Drop a file or folder here, or choose one below" };
    private readonly Button localFileButton = new() { Text = "Choose file…", AutoSize = true };
    private readonly Button localBrowseButton = new() { Text = "Choose folder…", AutoSize = true };
    private readonly TextBox remoteBox = new() { Text = "/home/deck/", PlaceholderText = "/home/deck/" };
    /// <summary>
    /// Starts disabled. The Browse Deck button is not usable before a connection exists.
    /// </summary>
    private readonly Button remoteBrowseButton = new() { Text = "Browse Deck…", AutoSize = true, Enabled = false };
    /// <summary>
    /// DropDownList style rules out free text, so the selection is always one of the entries added
    /// in the constructor.
    /// </summary>
    private readonly ComboBox conflictBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox verificationBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button startButton = new() { Text = "Start copying", Height = 42, Enabled = false };
    private readonly Button cancelButton = new() { Text = "Cancel", Height = 42, Enabled = false };
    /// <summary>
    /// With Maximum 1000 and the default Minimum of 0, each step is a tenth of a percent. A value
    /// of 375 fills 37.5% of the bar.
    /// </summary>
    private readonly ProgressBar progress = new() { Height = 20, Maximum = 1000 };
    private readonly Label progressLabel = new() { Text = "Ready", AutoSize = true, ForeColor = Color.DimGray };
    private readonly TabControl mainTabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Every tab page shares the Paper background so the tab bodies match the header and shell.
    /// </summary>
    private readonly TabPage copyTab = new("Quick Copy") { BackColor = Paper };
    private readonly TabPage managerTab = new("Deck Manager") { BackColor = Paper };
    private readonly TabPage gamesTab = new("Steam Games") { BackColor = Paper };
    private readonly TabPage nonSteamGamesTab = new("Non-Steam Games") { BackColor = Paper };
    private readonly TabPage backupsTab = new("Backups") { BackColor = Paper };
    /// <summary>
    /// Single selection with FullRowSelect. The edit, delete, preview, backup, restore and
    /// open-folder buttons below start disabled, and UpdateBackupButtons runs on each selection
    /// change.
    /// </summary>
    private readonly ListView backupProfilesList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Button backupNewButton = new() { Text = "New profile", AutoSize = true };
    private readonly Button backupEditButton = new() { Text = "Edit", AutoSize = true, Enabled = false };
    private readonly Button backupDeleteButton = new() { Text = "Delete profile", AutoSize = true, Enabled = false };
    private readonly Button backupPreviewButton = new() { Text = "Preview", AutoSize = true, Enabled = false };
    private readonly Button backupNowButton = new() { Text = "Back Up Now", AutoSize = true, Enabled = false };
    private readonly Button backupRestoreButton = new() { Text = "Restore", AutoSize = true, Enabled = false };
    private readonly Button backupOpenFolderButton = new() { Text = "Open Backup Folder", AutoSize = true, Enabled = false };
    private readonly ProgressBar backupProgress = new() { Dock = DockStyle.Fill, Maximum = 1000 };
    private readonly Label backupStatus = new() { Text = "Create a profile to begin.", AutoSize = true, ForeColor = Color.DimGray };
    /// <summary>
    /// This file and the connection, log and trusted-host files below all sit in one Copy2Deck
    /// folder under the user's local application data.
    /// </summary>
    private readonly string backupProfilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copy2Deck", "backup-profiles.json");
    private readonly string connectionSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copy2Deck", "connection.json");
    /// <summary>
    /// Not readonly because the whole list can be replaced, for example by LoadBackupProfiles at
    /// the end of the constructor.
    /// </summary>
    private List<BackupProfile> backupProfiles = new();
    private readonly TextBox gameSearchBox = new() { PlaceholderText = "Search installed games…", Dock = DockStyle.Fill };
    private readonly ListView gamesList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Button gamesRefreshButton = new() { Text = "Scan games", AutoSize = true, Enabled = false };
    private readonly Button openGameButton = new() { Text = "Game files", AutoSize = true, Enabled = false };
    private readonly Button openCompatdataButton = new() { Text = "Compatdata", AutoSize = true, Enabled = false };
    private readonly Button openProtonUserButton = new() { Text = "Proton user files", AutoSize = true, Enabled = false };
    private readonly Button openShaderButton = new() { Text = "Shader cache", AutoSize = true, Enabled = false };
    private readonly Button openWorkshopButton = new() { Text = "Workshop", AutoSize = true, Enabled = false };
    private readonly Button openUserDataButton = new() { Text = "User data / screenshots", AutoSize = true, Enabled = false };
    private readonly Button gameStorageButton = new() { Text = "Calculate storage", AutoSize = true, Enabled = false };
    private readonly Label gamesStatus = new() { Text = "Connect to scan installed Steam games.", AutoSize = true, ForeColor = Color.DimGray };
    /// <summary>
    /// An empty list makes the Steam Games tab start a scan when it is selected while connected, as
    /// the tab-change handler shows.
    /// </summary>
    private List<SteamGame> discoveredGames = new();
    private readonly TextBox nonSteamSearchBox = new() { PlaceholderText = "Search Non-Steam games…", Dock = DockStyle.Fill };
    private readonly ListView nonSteamGamesList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    private readonly Button nonSteamRefreshButton = new() { Text = "Scan shortcuts", AutoSize = true, Enabled = false };
    private readonly Button openNonSteamLocationButton = new() { Text = "Open file location", AutoSize = true, Enabled = false };
    /// <summary>
    /// Firebrick text marks this as a destructive action, the same as the manager's Delete button.
    /// </summary>
    private readonly Button removeNonSteamGameButton = new() { Text = "Remove from Steam", AutoSize = true, Enabled = false, ForeColor = Color.Firebrick };
    private readonly Label nonSteamStatus = new() { Text = "Connect to discover Non-Steam games.", AutoSize = true, ForeColor = Color.DimGray };
    /// <summary>
    /// An empty list makes the Non-Steam Games tab start a scan when it is selected while
    /// connected.
    /// </summary>
    private List<NonSteamGame> discoveredNonSteamGames = new();
    /// <summary>
    /// Holds the current sort direction of the manager list and starts ascending.
    /// </summary>
    private SortOrder managerSortOrder = SortOrder.Ascending;
    private readonly ListBox managerQuickLocations = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    private readonly ListBox localQuickLocations = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
    /// <summary>
    /// The local browser opens in the user's Documents folder.
    /// </summary>
    private readonly TextBox localPathBox = new() { Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Dock = DockStyle.Fill };
    /// <summary>
    /// MultiSelect lets several local items be dragged or acted on together. HideSelection false
    /// keeps the selection visible when focus leaves the list.
    /// </summary>
    private readonly ListView localList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
    private readonly Button localUpButton = new() { Text = "Up", AutoSize = true };
    private readonly Button localRefreshButton = new() { Text = "Refresh", AutoSize = true };
    private readonly TextBox managerPathBox = new() { Text = "/home/deck", Dock = DockStyle.Fill };
    /// <summary>
    /// Multi-selection here drives UpdateManagerButtons on every selection change.
    /// </summary>
    private readonly ListView managerList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
    /// <summary>
    /// Every manager action button starts disabled. Nothing in this constructor enables them.
    /// </summary>
    private readonly Button managerUpButton = new() { Text = "Up", AutoSize = true, Enabled = false };
    private readonly Button managerRefreshButton = new() { Text = "Refresh", AutoSize = true, Enabled = false };
    private readonly Button managerNewFolderButton = new() { Text = "New folder", AutoSize = true, Enabled = false };
    private readonly Button managerUploadFileButton = new() { Text = "Upload file", AutoSize = true, Enabled = false };
    private readonly Button managerUploadFolderButton = new() { Text = "Upload folder", AutoSize = true, Enabled = false };
    private readonly Button managerRenameButton = new() { Text = "Rename / move", AutoSize = true, Enabled = false };
    private readonly Button managerDeleteButton = new() { Text = "Delete", AutoSize = true, Enabled = false, ForeColor = Color.Firebrick };
    private readonly Button managerSizeButton = new() { Text = "Calculate size", AutoSize = true, Enabled = false };
    private readonly Button managerAnalyzeButton = new() { Text = "Largest folders", AutoSize = true, Enabled = false };
    private readonly Button managerStorageButton = new() { Text = "Storage overview", AutoSize = true, Enabled = false };
    private readonly Label managerStatus = new() { Text = "Connect to your Steam Deck to manage files.", AutoSize = true, ForeColor = Color.DimGray };
    private readonly ProgressBar managerProgress = new() { Dock = DockStyle.Fill, Height = 18, Maximum = 1000 };
    /// <summary>
    /// A read-only, monospaced view for log text. DetectUrls is off, so URLs in log lines are not
    /// turned into links.
    /// </summary>
    private readonly RichTextBox debugLog = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = Color.FromArgb(248, 250, 252),
        Font = new Font("Consolas", 9F),
        DetectUrls = false
    };
    private readonly string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copy2Deck", "copy2deck.log");
    private readonly string trustedHostsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Copy2Deck", "trusted-hosts.json");
    /// <summary>
    /// ConcurrentQueue allows lines to be enqueued from any thread without a lock. The timer below
    /// runs on the UI thread, so the flush can touch the RichTextBox directly.
    /// </summary>
    private readonly ConcurrentQueue<string> pendingLogLines = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread. The 250 ms interval batches log updates
    /// to at most four flushes a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer logFlushTimer = new() { Interval = 250 };

    /// <summary>
    /// Builds the layout, wires all event handlers, starts the log timer and loads persisted state.
    /// The saved connection is loaded only after the checkbox handler is attached, and the backup
    /// profiles come last.
    /// </summary>
    public MainForm()
    {
        Text = "Copy2Deck";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 600);
        Size = new Size(1050, 1080);
        Font = new Font("Segoe UI", 10F);
        BackColor = Paper;

        // Choosing index 0 makes smart mode the default. Any code that reads these choices by
        // index depends on this exact order.
        conflictBox.Items.AddRange(["Smart mode (replace changed files)", "Overwrite existing files", "Skip existing files", "Ask before replacing"]);
        conflictBox.SelectedIndex = 0;
        verificationBox.Items.AddRange(["Standard check (recommended)", "Full checksum check (slower)", "Don't verify copied files"]);
        verificationBox.SelectedIndex = 0;

        // Uses the icon embedded in the running executable, so the window and taskbar match the
        // program file.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        PictureBox brandImage = new()
        {
            Image = LoadBrandImage(),
            Size = new Size(245, 58),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Paper,
            Margin = new Padding(0, 2, 18, 0)
        };
        Label tagline = new() { Text = "The Ultimate Steam Deck File Manager", AutoSize = true, ForeColor = Muted };
        LinkLabel setupLink = new()
        {
            Text = "Steam Deck setup requirements  →",
            AutoSize = true,
            LinkColor = Lime,
            ActiveLinkColor = Color.White,
            VisitedLinkColor = Lime,
            Margin = new Padding(0, 7, 0, 0)
        };
        FlowLayoutPanel brandText = new()
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0)
        };
        brandText.Controls.Add(tagline);
        brandText.Controls.Add(setupLink);
        // These colors replace the Lime colors from the initializer, so the link renders in teal.
        setupLink.LinkColor = setupLink.VisitedLinkColor = Teal;
        setupLink.ActiveLinkColor = TealDark;

        FlowLayoutPanel brand = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        brand.Controls.Add(brandImage);
        brand.Controls.Add(brandText);

        LinkLabel supportLink = new()
        {
            Text = "Support Copy2Deck",
            AutoSize = false,
            Size = new Size(170, 42),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Lime,
            LinkColor = Navy,
            ActiveLinkColor = TealDark,
            VisitedLinkColor = Navy,
            LinkBehavior = LinkBehavior.NeverUnderline,
            Font = new Font("Segoe UI Semibold", 10F),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(12, 10, 0, 0),
            Cursor = Cursors.Hand
        };
        // UseShellExecute true lets the operating system open the web address in the default
        // browser rather than treating it as a program to run.
        supportLink.LinkClicked += (_, _) =>
            Process.Start(new ProcessStartInfo("https://donate.example/copy2deck") { UseShellExecute = true });

        // Column 0 takes 100% of the spare width and column 1 sizes to its content. The support
        // link therefore stays at the right edge while the brand block grows.
        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(22, 18, 22, 18),
            Margin = new Padding(0),
            BackColor = Paper
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.Controls.Add(brand, 0, 0);
        header.Controls.Add(supportLink, 1, 0);

        // AutoScroll lets the Quick Copy content scroll when the window is too short for the
        // transfer card and the log.
        TableLayoutPanel copyLayout = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(12),
            ColumnCount = 1,
            RowCount = 2
        };
        // The transfer card keeps its natural height in row 0, and the log card fills whatever
        // height remains in row 1.
        copyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        copyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        copyLayout.Controls.Add(BuildTransferCard(), 0, 0);
        copyLayout.Controls.Add(BuildLogCard(), 0, 1);
        copyTab.Controls.Add(copyLayout);
        managerTab.Controls.Add(BuildDeckManager());
        gamesTab.Controls.Add(BuildGamesTab());
        nonSteamGamesTab.Controls.Add(BuildNonSteamGamesTab());
        backupsTab.Controls.Add(BuildBackupsTab());
        // Deck Manager is added first, so it is tab index 0. The screenshot-mode branch relies on
        // that when it sets SelectedIndex to 0.
        mainTabs.TabPages.Add(managerTab);
        mainTabs.TabPages.Add(copyTab);
        mainTabs.TabPages.Add(gamesTab);
        mainTabs.TabPages.Add(nonSteamGamesTab);
        mainTabs.TabPages.Add(backupsTab);

        // Three rows: the header and connection card take their natural heights, and the tab
        // control fills the rest.
        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0),
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Paper
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(BuildConnectionCard(), 0, 1);
        shell.Controls.Add(mainTabs, 0, 2);
        Controls.Add(shell);

        // Applied after every control has been added to the hierarchy, so the theme can reach all
        // of them.
        ApplyVisualTheme();
        // Resizing waits until Shown, when the form has a real position, so Screen.FromControl
        // picks the monitor the window actually opened on.
        Shown += (_, _) =>
        {
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // On a 1920×1040 working area: width = min(1500, 1896) = 1500 and height = min(1080,
            // 1016) = 1016. The window becomes 1500×1016 at offset (210, 12).
            int wantedWidth = Math.Min(1500, screen.Width - 24);
            int wantedHeight = Math.Min(1080, screen.Height - 24);
            // Each dimension is raised to the 720×600 minimum and then capped 16 px inside the
            // working area. On a 1280×720 area this gives 1256×696.
            Size = new Size(
                Math.Min(screen.Width - 16, Math.Max(720, wantedWidth)),
                Math.Min(screen.Height - 16, Math.Max(600, wantedHeight)));
            // Centers the window inside the working area, so the taskbar is excluded from the
            // calculation.
            Location = new Point(screen.Left + ((screen.Width - Width) / 2), screen.Top + ((screen.Height - Height) / 2));

            // Screenshot mode presents an intentionally empty workspace.
            if (Environment.GetEnvironmentVariable("COPY2DECK_SCREENSHOT_MODE") == "1")
            {
                mainTabs.SelectedIndex = 0;
                hostBox.Text = "steamdeck";
                passwordBox.Clear();
                localBox.Clear();
                connectionStatus.Text = "Not connected";
                debugLog.Clear();
            }
        };
        // AcceptButton lets the Enter key press Connect from fields that do not handle Enter
        // themselves.
        AcceptButton = connectButton;
        connectButton.Click += async (_, _) => await ConnectAsync();
        connectionDoctorButton.Click += async (_, _) => await RunConnectionDoctorAsync();
        localFileButton.Click += (_, _) => ChooseLocalFile();
        localBrowseButton.Click += (_, _) => ChooseLocalFolder();
        ConfigureLocalDropTarget();
        ConfigureLocalListDropTarget();
        ConfigureManagerDropTarget();
        ConfigureFileContextMenus();
        remoteBrowseButton.Click += async (_, _) => await BrowseRemoteAsync();
        startButton.Click += async (_, _) => await StartTransferAsync();
        // The null-conditional call does nothing when no transfer cancellation source exists.
        cancelButton.Click += (_, _) => transferCancellation?.Cancel();
        managerRefreshButton.Click += async (_, _) => await LoadManagerDirectoryAsync(managerPathBox.Text);
        managerUpButton.Click += async (_, _) => await ManagerGoUpAsync();
        managerList.ItemActivate += async (_, _) => await OpenManagerSelectionAsync();
        managerList.ItemDrag += (_, e) => StartRemoteDrag(e);
        managerList.SelectedIndexChanged += (_, _) => UpdateManagerButtons();
        managerNewFolderButton.Click += async (_, _) => await CreateManagerFolderAsync();
        managerUploadFileButton.Click += async (_, _) => await ChooseManagerUploadFileAsync();
        managerUploadFolderButton.Click += async (_, _) => await ChooseManagerUploadFolderAsync();
        managerRenameButton.Click += async (_, _) => await RenameOrMoveManagerSelectionAsync();
        managerDeleteButton.Click += async (_, _) => await DeleteManagerSelectionAsync();
        managerSizeButton.Click += async (_, _) => await CalculateManagerSelectionSizeAsync();
        managerAnalyzeButton.Click += async (_, _) => await AnalyzeManagerFolderSizesAsync();
        managerStorageButton.Click += async (_, _) => await ShowStorageOverviewAsync();
        // Clicking a column header re-sorts the manager list by that column.
        managerList.ColumnClick += (_, e) => SortManagerList(e.Column, false);
        managerList.SizeChanged += (_, _) => ResizeFileListColumns(managerList);
        localList.ItemActivate += (_, _) => OpenLocalSelection();
        localList.ItemDrag += (_, e) => StartLocalDrag(e);
        localList.SizeChanged += (_, _) => ResizeFileListColumns(localList);
        localUpButton.Click += (_, _) => NavigateLocalParent();
        localRefreshButton.Click += (_, _) => LoadLocalDirectory(localPathBox.Text);
        localQuickLocations.SelectedIndexChanged += (_, _) =>
        {
            // The Directory.Exists check ignores quick locations whose folder is missing on this
            // machine, leaving the current listing unchanged.
            if (localQuickLocations.SelectedItem is QuickLocation location && Directory.Exists(location.Path))
                LoadLocalDirectory(location.Path);
        };
        localPathBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                LoadLocalDirectory(localPathBox.Text);
                // SuppressKeyPress stops the Enter key press from also reaching the text box.
                e.SuppressKeyPress = true;
            }
        };
        gamesRefreshButton.Click += async (_, _) => await RefreshGamesAsync();
        gameSearchBox.TextChanged += (_, _) => PopulateGamesList();
        gamesList.SelectedIndexChanged += (_, _) => UpdateGameButtons();
        gamesList.ItemActivate += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.Install);
        openGameButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.Install);
        openCompatdataButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.Compatdata);
        openProtonUserButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.ProtonUser);
        openShaderButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.Shader);
        openWorkshopButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.Workshop);
        openUserDataButton.Click += async (_, _) => await OpenSelectedGameLocationAsync(GameLocation.UserData);
        gameStorageButton.Click += async (_, _) => await CalculateSelectedGameStorageAsync();
        nonSteamRefreshButton.Click += async (_, _) => await RefreshNonSteamGamesAsync();
        nonSteamSearchBox.TextChanged += (_, _) => PopulateNonSteamGamesList();
        nonSteamGamesList.SelectedIndexChanged += (_, _) => openNonSteamLocationButton.Enabled =
            removeNonSteamGameButton.Enabled = client?.IsConnected == true && nonSteamGamesList.SelectedItems.Count == 1;
        nonSteamGamesList.ItemActivate += async (_, _) => await OpenSelectedNonSteamLocationAsync();
        openNonSteamLocationButton.Click += async (_, _) => await OpenSelectedNonSteamLocationAsync();
        removeNonSteamGameButton.Click += async (_, _) => await RemoveSelectedNonSteamGameAsync();
        backupNewButton.Click += (_, _) => CreateBackupProfile();
        backupEditButton.Click += (_, _) => EditSelectedBackupProfile();
        backupDeleteButton.Click += (_, _) => DeleteSelectedBackupProfile();
        backupPreviewButton.Click += async (_, _) => await PreviewSelectedBackupAsync();
        backupNowButton.Click += async (_, _) => await RunSelectedBackupAsync();
        backupRestoreButton.Click += async (_, _) => await RestoreSelectedBackupAsync();
        backupOpenFolderButton.Click += (_, _) => OpenSelectedBackupFolder();
        backupProfilesList.SelectedIndexChanged += (_, _) => UpdateBackupButtons();
        // Unlike the local list, there is no existence check here, because the path is on the
        // remote side and LoadManagerDirectoryAsync receives it as is.
        managerQuickLocations.SelectedIndexChanged += async (_, _) =>
        {
            if (managerQuickLocations.SelectedItem is QuickLocation location)
                await LoadManagerDirectoryAsync(location.Path);
        };
        managerPathBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // This must be set before the await. The code after the first await runs after the
                // event has already returned, so setting the flag there would be too late.
                e.SuppressKeyPress = true;
                await LoadManagerDirectoryAsync(managerPathBox.Text);
            }
        };
        // Each tab loads lazily, only when it becomes selected while connected and its data is
        // still empty. A tab whose scan found nothing scans again on each later visit.
        mainTabs.SelectedIndexChanged += async (_, _) =>
        {
            // `client?.IsConnected == true` treats a null client the same as a disconnected one.
            if (mainTabs.SelectedTab == managerTab && client?.IsConnected == true && managerList.Items.Count == 0)
                await LoadManagerDirectoryAsync(managerPathBox.Text);
            if (mainTabs.SelectedTab == gamesTab && client?.IsConnected == true && discoveredGames.Count == 0)
                await RefreshGamesAsync();
            if (mainTabs.SelectedTab == nonSteamGamesTab && client?.IsConnected == true && discoveredNonSteamGames.Count == 0)
                await RefreshNonSteamGamesAsync();
        };
        setupLink.LinkClicked += (_, _) =>
        {
            // The using declaration disposes the dialog once ShowDialog returns.
            Log("Opened Steam Deck setup help.");
            using SetupHelpDialog dialog = new();
            dialog.ShowDialog(this);
        };
        // Starting the timer here means log lines queued during startup, including the version
        // line below, appear within about 250 ms.
        logFlushTimer.Tick += (_, _) => FlushPendingLogs();
        logFlushTimer.Start();
        // The timer is stopped before the final flush so no Tick can run alongside it. Then any
        // running transfer is signalled to cancel and the client is disposed.
        FormClosing += (_, _) =>
        {
            logFlushTimer.Stop();
            FlushPendingLogs();
            transferCancellation?.Cancel();
            client?.Dispose();
        };
        // Only unchecking has an effect here: it deletes the saved connection immediately.
        // Checking the box does nothing in this handler.
        saveConnectionCheckBox.CheckedChanged += (_, _) =>
        {
            if (!saveConnectionCheckBox.Checked)
                DeleteSavedConnection();
        };
        // This handler is attached before LoadSavedConnection runs, so any change that call makes
        // to the checkbox also raises CheckedChanged.
        LoadSavedConnection();
        // Records the product, OS and runtime versions so each log session starts with the
        // environment it ran in.
        Log($"Application started. Version {Application.ProductVersion}; Windows {Environment.OSVersion}; .NET {Environment.Version}");
        LoadBackupProfiles();
    }
}
