using Renci.SshNet;

namespace Copy2Deck;

internal sealed partial class MainForm
{
    // cat waits on its stdin: it ends on the TERM signal that cancelling the command sends (OpenSSH passes it to the
    // command's process group) and also when the SSH connection closes (stdin reaches EOF), where sleep infinity would
    // outlive a dropped connection and hold the Deck awake.
    private const string SleepInhibitCommand = "systemd-inhibit --what=sleep:idle --who=Copy2Deck --why=\"Copying files\" --mode=block cat";

    private void ChooseLocalFile()
    {
        using var dialog = new OpenFileDialog { Title = "Choose a file to copy to the Steam Deck", CheckFileExists = true, Multiselect = false, Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) SelectLocalPath(dialog.FileName, "file");
    }

    private void ChooseLocalFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose a folder to copy to the Steam Deck", UseDescriptionForTitle = true, ShowNewFolderButton = false };
        if (dialog.ShowDialog(this) == DialogResult.OK) SelectLocalPath(dialog.SelectedPath, "folder");
    }

    private void ConfigureLocalDropTarget()
    {
        localBox.AllowDrop = true;
        localBox.DragEnter += (_, e) => UpdateDropEffect(e, transferCancellation is null, localBox);
        localBox.DragOver += (_, e) => UpdateDropEffect(e, transferCancellation is null, localBox);
        localBox.DragLeave += (_, _) => ResetDropTarget(localBox);
        localBox.DragDrop += (_, e) =>
        {
            ResetDropTarget(localBox);
            if (transferCancellation is null && ValidateSingleDroppedPath(e) is { } path)
                SelectLocalPath(path, Directory.Exists(path) ? "folder" : "file");
        };
    }

    // Keeps the Deck awake during a copy; null (logged) when the Deck can't, and the copy goes on without it.
    private async Task<SleepInhibitor?> TryStartSleepInhibitorAsync(CancellationToken token)
    {
        SshClient? ssh = null;
        SshCommand? command = null;
        CancellationTokenSource? cancellation = null;
        try
        {
            ssh = new SshClient(client!.ConnectionInfo);
            await Task.Run(() => Connect(ssh, "Steam Deck sleep prevention"), token);
            command = ssh.CreateCommand(SleepInhibitCommand);
            cancellation = new CancellationTokenSource();
            Log("Starting Steam Deck sleep prevention: " + SleepInhibitCommand);
            var execution = command.ExecuteAsync(cancellation.Token);
            // A missing or refused systemd-inhibit ends at once; a working one keeps running.
            if (await Task.WhenAny(execution, Task.Delay(1000)) != execution)
            {
                Log("Steam Deck sleep prevention active: the Deck will not sleep during this copy.");
                return new SleepInhibitor(ssh, command, cancellation, execution, Log);
            }
            Log($"Steam Deck sleep prevention unavailable: systemd-inhibit ended at once (exit status {command.ExitStatus?.ToString() ?? "none"}) {command.Error.Trim()}. The copy continues without it.");
        }
        catch (Exception ex)
        {
            LogException("Steam Deck sleep prevention unavailable; the copy continues without it", ex);
        }
        cancellation?.Dispose();
        command?.Dispose();
        ssh?.Dispose();
        return null;
    }
}
