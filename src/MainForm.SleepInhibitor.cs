/*
 * Tears down an SSH session running a remote command, exactly once, and logs the release.
 */
using Renci.SshNet;

namespace Copy2Deck;

/// <summary>SSH/SFTP uploader.</summary>
sealed partial class MainForm : Form
{
    private sealed class SleepInhibitor(SshClient client, SshCommand command, CancellationTokenSource cancellation,
        Task execution, Action<string> log) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Exchange ensures only the first Dispose call, even a concurrent one, performs the
            // teardown.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            try { cancellation.Cancel(); } catch { }
            // Cancels the remote command with a 1000 ms timeout before the client disconnects.
            try { command.CancelAsync(false, 1000); } catch { }
            try { if (client.IsConnected) client.Disconnect(); } catch { }
            try { command.Dispose(); } catch { }
            try { client.Dispose(); } catch { }
            cancellation.Dispose();
            // Reads a faulted task's exception so it is observed; successful and cancelled runs
            // are skipped.
            execution.ContinueWith(task => task.Exception, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            log("Steam Deck sleep prevention released.");
        }
    }
}
