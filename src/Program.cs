using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    private readonly TextBox hostBox = new();
    private readonly NumericUpDown portBox = new();
    private readonly TextBox userBox = new();
    private readonly TextBox passwordBox = new();
    private readonly CheckBox saveConnectionCheckBox = new();
    private readonly Button connectButton = new();
    private readonly Button connectionDoctorButton = new();
    private readonly Label connectionStatus = new();
    private readonly TextBox localBox = new();
    private readonly Button localFileButton = new();
    private readonly Button localBrowseButton = new();
    private readonly TextBox remoteBox = new();
    private readonly Button remoteBrowseButton = new();
    private readonly ComboBox conflictBox = new();
    private readonly ComboBox verificationBox = new();
    private readonly Button startButton = new();
    private readonly Button cancelButton = new();
    private readonly ProgressBar progress = new();
    private readonly Label progressLabel = new();
    private readonly TabControl mainTabs = new();
    private readonly TabPage copyTab = new();
    private readonly TabPage managerTab = new();
    private readonly TabPage gamesTab = new();
    private readonly TabPage nonSteamGamesTab = new();
    private readonly TabPage backupsTab = new();
    private readonly ListView backupProfilesList = new();
    private readonly Button backupNewButton = new();
    private readonly Button backupEditButton = new();
    private readonly Button backupDeleteButton = new();
    private readonly Button backupPreviewButton = new();
    private readonly Button backupNowButton = new();
    private readonly Button backupRestoreButton = new();
    private readonly Button backupOpenFolderButton = new();
    private readonly ProgressBar backupProgress = new();
    private readonly Label backupStatus = new();
    private readonly string backupProfilesPath;
    private readonly string connectionSettingsPath;
    private List<BackupProfile> backupProfiles = [];
    private readonly TextBox gameSearchBox = new();
    private readonly ListView gamesList = new();
    private readonly Button gamesRefreshButton = new();
    private readonly Button openGameButton = new();
    private readonly Button openCompatdataButton = new();
    private readonly Button openProtonUserButton = new();
    private readonly Button openShaderButton = new();
    private readonly Button openWorkshopButton = new();
    private readonly Button openUserDataButton = new();
    private readonly Button gameStorageButton = new();
    private readonly Label gamesStatus = new();
    private List<SteamGame> discoveredGames = [];
    private readonly TextBox nonSteamSearchBox = new();
    private readonly ListView nonSteamGamesList = new();
    private readonly Button nonSteamRefreshButton = new();
    private readonly Button openNonSteamLocationButton = new();
    private readonly Button removeNonSteamGameButton = new();
    private readonly Label nonSteamStatus = new();
    private List<NonSteamGame> discoveredNonSteamGames = [];

    private int managerSortColumn;
    private SortOrder managerSortOrder = SortOrder.Ascending;

    private readonly ListBox managerQuickLocations = new();
    private readonly ListBox localQuickLocations = new();

    private readonly TextBox localPathBox = new();
    private readonly ListView localList = new();
    private readonly Button localUpButton = new();
    private readonly Button localRefreshButton = new();

    private readonly TextBox managerPathBox = new();
    private readonly ListView managerList = new();
    private readonly Button managerUpButton = new();
    private readonly Button managerRefreshButton = new();
    private readonly Button managerNewFolderButton = new();
    private readonly Button managerUploadFileButton = new();
    private readonly Button managerUploadFolderButton = new();
    private readonly Button managerRenameButton = new();
    private readonly Button managerDeleteButton = new();
    private readonly Button managerSizeButton = new();
    private readonly Button managerAnalyzeButton = new();
    private readonly Button managerStorageButton = new();
    private readonly Label managerStatus = new();
    private readonly ProgressBar managerProgress = new();

    private ListViewItem? localDropFolder;
    private ListViewItem? remoteDropFolder;

    private readonly RichTextBox debugLog = new();
    private readonly string logPath;
    private readonly string trustedHostsPath;
    private readonly System.Collections.Concurrent.ConcurrentQueue<string> pendingLogLines = new();
    private readonly System.Windows.Forms.Timer logFlushTimer = new() { Interval = 150 };
    private long lastProgressUiTick;

    private SftpClient? client;
    private CancellationTokenSource? transferCancellation;
}
