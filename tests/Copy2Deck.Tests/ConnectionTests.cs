/*
 * Tests connecting to the Deck through Harness: trusting a host key on first use, saving and
 * reloading connection details, refusing empty and wrong passwords, rejecting a changed
 * fingerprint, pinning fingerprints on the high-speed channels, and the Connection Doctor report.
 * The trusted-hosts and saved-connection files live in the shared settings folder, so each test
 * that writes one deletes it in a finally block.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Copy2Deck.Tests;

public sealed class ConnectionTests
{
    private static readonly string Folder = Path.Combine(Harness.Settings, "Copy2Deck");
    private static readonly string TrustedHosts = Path.Combine(Folder, "trusted-hosts.json");
    private static readonly string Saved = Path.Combine(Folder, "connection.json");

    /// <summary>
    /// Flushes on the UI thread before reading the debug log box, so the returned text includes
    /// lines that were still pending.
    /// </summary>
    private static string Log(Harness harness) => harness.Ui(() => { harness.Call("FlushPendingLogs"); return harness.Field<RichTextBox>("debugLog").Text; });

    [Fact]
    public void FirstConnectTrustsTheKeyListsHomeAndSavesDetailsUntilUnchecked()
    {
        // Without trusted-hosts.json the connect is a first contact and must show the trust
        // prompt.
        File.Delete(TrustedHosts);
        try
        {
            using (var harness = new Harness())
            {
                // The box is checked before connecting so that the successful connect writes
                // connection.json.
                harness.Ui(() => harness.Field<CheckBox>("saveConnectionCheckBox").Checked = true);
                harness.Connect();
                Assert.Contains(harness.Messages, m => m.StartsWith("Trust this Steam Deck?: ") && m.Contains("SHA256:"));
                // The accepted key is stored under host:port.
                Assert.Contains("\"127.0.0.1:2222\"", File.ReadAllText(TrustedHosts));
                Assert.Equal("Connected to deck@127.0.0.1", harness.Ui(() => harness.Field<Label>("connectionStatus").Text));
                var listed = harness.Ui(() => harness.Field<ListView>("managerList").Items.Cast<ListViewItem>().Select(i => i.Text).ToList());
                Assert.Contains("📁 Downloads", listed);
                var quick = harness.Ui(() => harness.Field<ListBox>("managerQuickLocations").Items.Cast<object>().Select(x => x.ToString()).ToList());
                Assert.Contains("Home", quick);
                Assert.True(harness.Ui(() => harness.Field<Button>("gamesRefreshButton").Enabled && harness.Field<Button>("remoteBrowseButton").Enabled));
                string saved = File.ReadAllText(Saved);
                Assert.Contains("2222", saved);
                Assert.DoesNotContain("steamdeck", saved);
            }
            // A second Harness reads the same settings, as a restarted program would.
            using (var restarted = new Harness())
            {
                Assert.True(restarted.Ui(() => restarted.Field<CheckBox>("saveConnectionCheckBox").Checked));
                Assert.Contains("Loaded saved connection details for deck@127.0.0.1:2222", Log(restarted));
                restarted.Connect();
                // The key is already trusted, so no prompt appears.
                Assert.Empty(restarted.Messages);
                restarted.Ui(() => restarted.Field<CheckBox>("saveConnectionCheckBox").Checked = false);
                // Unchecking deletes connection.json at once.
                Assert.False(File.Exists(Saved));
            }
        }
        finally { File.Delete(Saved); }
    }

    [Fact]
    public void EmptyPasswordIsNotTriedAndWrongPasswordGetsTheFriendlyMessage()
    {
        using var harness = new Harness();
        // The empty password is refused before any client is created, as the null client field
        // below shows.
        harness.Ui(() => harness.Field<TextBox>("passwordBox").Text = "");
        harness.Call("ConnectAsync");
        Assert.Equal(["Connect: Enter the Steam Deck password. On the Steam Deck, set one with the passwd command."], harness.Messages);
        Assert.Null(harness.Field<object?>("client"));
        harness.Ui(() => harness.Field<TextBox>("passwordBox").Text = "wrong");
        harness.Messages.Clear();
        harness.Call("ConnectAsync");
        Assert.Contains(harness.Messages, m => m.StartsWith("Connection failed: Authentication failed."));
        Assert.Equal("Not connected", harness.Ui(() => harness.Field<Label>("connectionStatus").Text));
    }

    [Fact]
    public void AChangedFingerprintIsRefusedWithAWarningAndPinnedChannelsNeverAsk()
    {
        Directory.CreateDirectory(Folder);
        // This fingerprint does not match the server's key for this endpoint.
        File.WriteAllText(TrustedHosts, "{\"127.0.0.1:2222\":\"changedkey\"}");
        try
        {
            using var harness = new Harness();
            harness.Call("ConnectAsync");
            Assert.False(harness.Ui(() => harness.Field<Renci.SshNet.SftpClient?>("client")?.IsConnected == true));
            Assert.Contains(harness.Messages, m => m.StartsWith("Steam Deck identity changed: ") && m.Contains("Trusted: SHA256:changedkey"));
            Assert.Contains(harness.Messages, m => m.StartsWith("Connection failed: "));
            string log = Log(harness);
            Assert.Contains("WARNING — the host key of 127.0.0.1:2222 has changed", log);
            // The refusal leaves the stored fingerprint untouched.
            Assert.Equal("{\"127.0.0.1:2222\":\"changedkey\"}", File.ReadAllText(TrustedHosts));

            // The high-speed channels pin a fingerprint and never ask, whatever the trusted hosts hold.
            string real = $"{{\"127.0.0.1:2222\":\"{Regex.Match(log, @"presented: SHA256:(\S+)\. Connection").Groups[1].Value}\"}}";
            // The fingerprint captured from the warning now makes trusted-hosts.json match the
            // server, so the failure below can only come from the pinned value.
            File.WriteAllText(TrustedHosts, real);
            harness.Messages.Clear();
            // "changedkey" is passed as the pinned fingerprint in this channel's connection info.
            var info = harness.Call("BuildConnectionInfo", "127.0.0.1", 2222, "deck", "steamdeck", "changedkey", false);
            using var channel = new Renci.SshNet.SftpClient((Renci.SshNet.ConnectionInfo)info!);
            var connect = typeof(MainForm).GetMethod("Connect", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Reflection wraps the failure in TargetInvocationException, which ThrowsAny accepts.
            Assert.ThrowsAny<Exception>(() => connect.Invoke(harness.Form, [channel, "High-speed channel 1"])); // from a worker thread, as they do
            Assert.False(channel.IsConnected);
            // The pin mismatch raises no prompt or message and leaves the trusted hosts as
            // written.
            Assert.Empty(harness.Messages);
            Assert.Equal(real, File.ReadAllText(TrustedHosts));
        }
        finally { File.Delete(TrustedHosts); }
    }

    [Fact]
    public void DoctorPassesEveryStepAgainstTheDeckAndNamesTheClosedPort()
    {
        // Binding port 0 takes a free port from the system, and stopping the listener leaves that
        // port closed for the second run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closed = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var harness = new Harness();
        harness.Call("RunConnectionDoctorAsync");
        string passed = harness.Messages.Last();
        // The message caption and the report's first line both read Connection Doctor.
        Assert.StartsWith("Connection Doctor: Connection Doctor: deck@127.0.0.1:2222", passed);
        foreach (string step in new[] { "✓ 1.", "✓ 2.", "✓ 3.", "✓ 4. SFTP started; the home folder /home/deck lists", "✓ 5. Free space in /home/deck", "Result: all checks passed." })
            Assert.Contains(step, passed);

        harness.Ui(() => harness.Field<NumericUpDown>("portBox").Value = closed);
        harness.Messages.Clear();
        harness.Call("RunConnectionDoctorAsync");
        // Single proves that the closed port produces exactly one message, the report.
        string report = Assert.Single(harness.Messages);
        Assert.Contains("✓ 1. 127.0.0.1 resolves to 127.0.0.1.", report);
        Assert.Contains($"✗ 2. Port {closed} does not accept a TCP connection", report);
        Assert.EndsWith("Result: step 2 failed.", report);
        Assert.Contains("Connection Doctor report:", Log(harness));
        Assert.Contains($"✗ 2. Port {closed}", Log(harness));
    }
}
