/*
 * Runs a MainForm, adding its fields for an SFTP client, transfer cancellation and list view
 * state.
 */
using Renci.SshNet;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    private int managerSortColumn;

    private ListViewItem? localDropFolder;
    private ListViewItem? remoteDropFolder;

    private long lastProgressUiTick;

    private SftpClient? client;
    private CancellationTokenSource? transferCancellation;
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // This call must come before any window is created, so it stays ahead of constructing
        // MainForm.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
