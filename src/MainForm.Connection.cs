/*
 * Opens SSH and SFTP connections to the Steam Deck with password and keyboard-interactive login,
 * and checks every server host key before trusting it. Connect attaches VerifyHostKey before
 * connecting, so each client passes through the same check whether it is built on the UI thread or
 * a worker thread. VerifyHostKey compares the key with a fingerprint pinned in
 * TrustedConnectionInfo or saved in a JSON file keyed by host and port, and asks the user on a
 * first interactive connection. Host, port and user name, never the password, can be saved and
 * reloaded, and the Connection Doctor runs five checks in order on a worker thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Copy2Deck;

internal sealed partial class MainForm
{
    /// <summary>
    /// Serialises the load, compare and write of the trusted-hosts file when several clients verify
    /// host keys at the same time from different threads.
    /// </summary>
    private readonly object trustedHostsGate = new();

    private async Task ConnectAsync()
    {
        // The password is used untrimmed, since spaces can be part of it; the user name may be
        // empty here.
        string host = hostBox.Text.Trim(), username = userBox.Text.Trim(), password = passwordBox.Text;
        int port = (int)portBox.Value;
        if (host.Length == 0 || password.Length == 0)
        {
            MessageBox.Show(host.Length == 0 ? "Enter the Steam Deck's name or IP address." : "Enter the Steam Deck password. On the Steam Deck, set one with the passwd command.",
                "Connect", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        connectButton.Enabled = false;
        connectionStatus.Text = $"Connecting to {username}@{host}…";
        try
        {
            // The old client is disposed and the field cleared before the new one is built, so a
            // failure in construction leaves no disposed client in the field.
            client?.Dispose();
            client = null;
            // No pinned fingerprint and interactive mode: a host already in the trusted-hosts file
            // is checked against it, and an unknown one prompts the user.
            var sftp = client = new SftpClient(BuildConnectionInfo(host, port, username, password, null, interactive: true));
            // The blocking connect runs on the thread pool so the window stays responsive; any
            // host-key prompt is marshalled back by ShowOnUiThread.
            await Task.Run(() => Connect(sftp, "Steam Deck"));
            connectionStatus.Text = $"Connected to {username}@{host}";
            SetConnectedControls(true);
            // Details are saved only after a successful connection.
            if (saveConnectionCheckBox.Checked) SaveConnection(host, port, username);
            await RefreshManagerQuickLocationsAsync();
            await LoadManagerDirectoryAsync(managerPathBox.Text);
        }
        catch (Exception ex)
        {
            LogException($"Connection to {username}@{host}:{port} failed", ex);
            connectionStatus.Text = "Not connected";
            SetConnectedControls(false);
            MessageBox.Show(FriendlyError(ex), "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { connectButton.Enabled = true; }
    }

    private void SetConnectedControls(bool connected)
    {
        remoteBrowseButton.Enabled = connected;
        // Start needs a connection, a local path and no transfer in progress.
        startButton.Enabled = connected && !string.IsNullOrWhiteSpace(localBox.Text) && transferCancellation is null;
        gamesRefreshButton.Enabled = nonSteamRefreshButton.Enabled = connected;
        UpdateManagerButtons();
        UpdateBackupButtons();
    }

    // Connects one client under the host-key check; callable from worker threads.
    private void Connect(BaseClient sshClient, string description)
    {
        var info = sshClient.ConnectionInfo;
        Log($"{description}: connecting to {info.Username}@{info.Host}:{info.Port}…");
        // The handler must be attached before Connect, because the host key arrives during the
        // handshake inside Connect.
        sshClient.HostKeyReceived += VerifyHostKey;
        sshClient.Connect();
        Log($"{description}: connected to {info.Username}@{info.Host}:{info.Port}.");
    }

    private static ConnectionInfo BuildConnectionInfo(string host, int port, string username, string password, string? trustedFingerprint, bool interactive)
    {
        // Every keyboard-interactive prompt gets the same password, so a server offering either
        // method is answered with it.
        var keyboard = new KeyboardInteractiveAuthenticationMethod(username);
        keyboard.AuthenticationPrompt += (_, e) => { foreach (var prompt in e.Prompts) prompt.Response = password; };
        return new TrustedConnectionInfo(host, port, username, trustedFingerprint, interactive, new PasswordAuthenticationMethod(username, password), keyboard);
    }

    private void VerifyHostKey(object? sender, HostKeyEventArgs e)
    {
        // A sender that is not an SSH.NET client gives no host or port to look up, so the key is
        // refused.
        if ((sender as BaseClient)?.ConnectionInfo is not { } info)
        {
            e.CanTrust = false;
            return;
        }
        var pinned = info as TrustedConnectionInfo;
        // A plain ConnectionInfo, not built by BuildConnectionInfo, counts as interactive.
        bool interactive = pinned?.Interactive ?? true;
        // Entries are keyed by lower-case host and port, e.g. "SteamDeck" on 22 becomes
        // "steamdeck:22"; a host name and its IP address are separate entries.
        string key = $"{info.Host.ToLowerInvariant()}:{info.Port}", fingerprint = e.FingerPrintSHA256;
        lock (trustedHostsGate)
        {
            var trustedHosts = LoadTrustedHosts();
            // A fingerprint pinned on the connection takes precedence over the saved one.
            string? expected = pinned?.TrustedFingerprint ?? trustedHosts.GetValueOrDefault(key);
            if (expected is not null)
            {
                // An exact match of the SHA-256 fingerprint text is required; any difference
                // refuses the connection.
                e.CanTrust = expected == fingerprint;
                if (e.CanTrust) return;
                Log($"WARNING — the host key of {key} has changed. Trusted: SHA256:{expected}; presented: SHA256:{fingerprint}. Connection refused.");
                // Only interactive connections show the warning; others only log it.
                if (interactive)
                    ShowOnUiThread($"The identity of {key} has changed since Copy2Deck last trusted it.\n\nTrusted: SHA256:{expected}\nPresented: SHA256:{fingerprint}\n\nThis can mean the Steam Deck was reinstalled, or that another device is answering at this address. Copy2Deck refused the connection. If the change is expected, remove the entry for {key} from:\n{trustedHostsPath}",
                        "Steam Deck identity changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Without a saved or pinned fingerprint, a non-interactive connection is refused
            // rather than prompting.
            if (!interactive)
            {
                e.CanTrust = false;
                Log($"Host key of {key} (SHA256:{fingerprint}) is not trusted; connection refused.");
                return;
            }
            Log($"First connection to {key}; host key {e.HostKeyName} SHA256:{fingerprint}. Asking whether to trust it.");
            // The worker thread blocks here until the user answers, with the lock held, so other
            // verifications wait for this answer.
            e.CanTrust = ShowOnUiThread($"Copy2Deck has not connected to {key} before.\n\nHost key ({e.HostKeyName}):\nSHA256:{fingerprint}\n\nTrust this Steam Deck and connect?",
                "Trust this Steam Deck?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (!e.CanTrust)
            {
                Log($"Host key of {key} was not trusted; connection cancelled.");
                return;
            }
            // The whole map, loaded inside the lock, is written back so entries saved by other
            // connections are kept.
            trustedHosts[key] = fingerprint;
            Directory.CreateDirectory(Path.GetDirectoryName(trustedHostsPath)!);
            File.WriteAllText(trustedHostsPath, JsonSerializer.Serialize(trustedHosts, new JsonSerializerOptions { WriteIndented = true }));
            Log($"Trusted host key of {key} saved.");
        }
    }

    /// <summary>
    /// Invoke runs the message box on the UI thread and blocks the calling thread until it closes,
    /// returning the button pressed.
    /// </summary>
    private DialogResult ShowOnUiThread(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => InvokeRequired
            ? (DialogResult)Invoke(() => MessageBox.Show(text, caption, buttons, icon))
            : MessageBox.Show(text, caption, buttons, icon);

    /// <summary>
    /// A missing file or a JSON null gives an empty map; malformed JSON throws out of this method.
    /// </summary>
    private Dictionary<string, string> LoadTrustedHosts()
        => File.Exists(trustedHostsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(trustedHostsPath)) ?? new()
            : new();

    /// <summary>
    /// Failures are only logged, so a save problem never turns a successful connection into an
    /// error.
    /// </summary>
    private void SaveConnection(string host, int port, string username)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(connectionSettingsPath)!);
            File.WriteAllText(connectionSettingsPath, JsonSerializer.Serialize(new SavedConnection(host, port, username)));
            Log("Saved connection details (without the password).");
        }
        catch (Exception ex) { LogException("Could not save connection details", ex); }
    }

    private void LoadSavedConnection()
    {
        if (!File.Exists(connectionSettingsPath)) return;
        try
        {
            if (JsonSerializer.Deserialize<SavedConnection>(File.ReadAllText(connectionSettingsPath)) is not { } saved) return;
            hostBox.Text = saved.Host;
            // Out-of-range saved ports are clamped, e.g. 0 becomes 1 and 70000 becomes 65535.
            portBox.Value = Math.Clamp(saved.Port, 1, 65535);
            userBox.Text = saved.Username;
            // Ticking the box keeps saving on the next connection.
            saveConnectionCheckBox.Checked = true;
            Log($"Loaded saved connection details for {saved.Username}@{saved.Host}:{saved.Port}.");
        }
        catch (Exception ex) { LogException("Could not read saved connection details", ex); }
    }

    private void DeleteSavedConnection()
    {
        try
        {
            if (!File.Exists(connectionSettingsPath)) return;
            File.Delete(connectionSettingsPath);
            Log("Deleted saved connection details.");
        }
        catch (Exception ex) { LogException("Could not delete saved connection details", ex); }
    }

    private async Task RunConnectionDoctorAsync()
    {
        string host = hostBox.Text.Trim(), username = userBox.Text.Trim(), password = passwordBox.Text;
        int port = (int)portBox.Value;
        connectionDoctorButton.Enabled = false;
        Log($"Connection Doctor started for {username}@{host}:{port}.");
        try
        {
            // The checks block on network I/O, so they run off the UI thread; host-key prompts
            // still reach the user through ShowOnUiThread.
            var (report, passed) = await Task.Run(() => DiagnoseConnection(host, port, username, password));
            Log("Connection Doctor report:" + Environment.NewLine + report);
            MessageBox.Show(report, "Connection Doctor", MessageBoxButtons.OK, passed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            LogException("Connection Doctor failed", ex);
            MessageBox.Show(FriendlyError(ex), "Connection Doctor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { connectionDoctorButton.Enabled = true; }
    }

    // Runs each check in order and stops at the first one that fails.
    private (string Report, bool Passed) DiagnoseConnection(string host, int port, string username, string password)
    {
        // Passed checks append a ✓ line; Fail appends the failing step and the result line and
        // returns the finished text.
        var report = new StringBuilder($"Connection Doctor: {username}@{host}:{port}\n\n");
        (string, bool) Fail(int step, string message, Exception? ex = null)
        {
            if (ex is not null) LogException($"Connection Doctor step {step} failed", ex);
            report.AppendLine($"✗ {step}. {message}").AppendLine().Append($"Result: step {step} failed.");
            return (report.ToString(), false);
        }

        if (host.Length == 0) return Fail(1, "No host name or IP address is entered.");
        IPAddress[] addresses;
        try { addresses = Dns.GetHostAddresses(host); }
        catch (Exception ex) { return Fail(1, $"The host name {host} does not resolve: {ex.Message}", ex); }
        // A lookup that succeeds but yields no address is reported as a failure of step 1 too.
        if (addresses.Length == 0) return Fail(1, $"The host name {host} does not resolve to any address.");
        report.AppendLine($"✓ 1. {host} resolves to {string.Join(", ", addresses.Select(x => x.ToString()))}.");

        string? reached = null, tcpError = null;
        // Addresses are tried in resolver order and the loop stops at the first that accepts
        // within 5 seconds; tcpError keeps only the last failure.
        foreach (var address in addresses)
        {
            try
            {
                using var tcp = new TcpClient(address.AddressFamily);
                // Wait returns false on timeout; a refused connection makes Wait throw, and
                // GetBaseException unwraps the socket error from the AggregateException.
                if (tcp.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(5))) { reached = address.ToString(); break; }
                tcpError = $"{address}: no answer within 5 seconds";
            }
            catch (Exception ex) { tcpError = $"{address}: {ex.GetBaseException().Message}"; }
        }
        if (reached is null) return Fail(2, $"Port {port} does not accept a TCP connection ({tcpError}). Check the address, and that SSH is running on the Steam Deck (sudo systemctl start sshd).");
        report.AppendLine($"✓ 2. Port {port} on {reached} accepts TCP connections.");

        if (username.Length == 0 || password.Length == 0) return Fail(3, "SSH login needs a user name and a password; one of them is empty.");
        // One ConnectionInfo serves both the SSH and SFTP checks; once the user trusts an unknown
        // key in step 3, the saved entry lets step 4 pass without asking again.
        var info = BuildConnectionInfo(host, port, username, password, null, interactive: true);
        try
        {
            using var ssh = new SshClient(info);
            Connect(ssh, "Connection Doctor SSH login");
            report.AppendLine($"✓ 3. SSH login as {username} succeeded ({info.ServerVersion}).");
            ssh.Disconnect();
        }
        catch (Exception ex) { return Fail(3, $"SSH login as {username} failed: {FriendlyError(ex)}", ex); }

        using var sftp = new SftpClient(info);
        string home;
        try
        {
            Connect(sftp, "Connection Doctor SFTP");
            // Right after connecting, the working directory is the folder the login starts in,
            // used here as the home folder.
            home = sftp.WorkingDirectory;
            int count = sftp.ListDirectory(home).Count(x => x.Name is not "." and not "..");
            report.AppendLine($"✓ 4. SFTP started; the home folder {home} lists {count:N0} items.");
        }
        catch (Exception ex) { return Fail(4, $"SFTP could not start or list the home folder: {FriendlyError(ex)}", ex); }

        try
        {
            var status = sftp.GetStatus(home);
            // The product is computed in decimal and capped at long.MaxValue, e.g. 4096-byte
            // blocks × 1,000,000 available gives 4,096,000,000 bytes.
            long available = (long)Math.Min((decimal)status.BlockSize * status.AvailableBlocks, long.MaxValue);
            long total = (long)Math.Min((decimal)status.BlockSize * status.TotalBlocks, long.MaxValue);
            report.AppendLine($"✓ 5. Free space in {home}: {FormatBytes(available)} of {FormatBytes(total)}.");
        }
        catch (Exception ex) { return Fail(5, $"The free space in {home} could not be read: {FriendlyError(ex)}", ex); }
        sftp.Disconnect();
        report.AppendLine().Append("Result: all checks passed.");
        return (report.ToString(), true);
    }

    /// <summary>
    /// Holds only what is written to the settings file; the password is never part of it.
    /// </summary>
    private sealed record SavedConnection(string Host, int Port, string Username);

    // Carries the host-key policy with the ConnectionInfo so VerifyHostKey can apply it to any client built from it.
    private sealed class TrustedConnectionInfo(string host, int port, string username, string? trustedFingerprint, bool interactive, params AuthenticationMethod[] methods)
        : ConnectionInfo(host, port, username, methods)
    {
        /// <summary>
        /// When set, VerifyHostKey accepts only this fingerprint and ignores the trusted-hosts
        /// file.
        /// </summary>
        public string? TrustedFingerprint { get; } = trustedFingerprint;
        /// <summary>
        /// False makes an unknown or changed host key fail silently, without any dialog.
        /// </summary>
        public bool Interactive { get; } = interactive;
    }
}
