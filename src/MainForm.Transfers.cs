/*
 * Copies a local file or folder to the connected Steam Deck over SFTP, and also fills the Deck
 * Manager listing, the quick locations and the two game lists. StartTransferAsync checks the
 * inputs, scans the selection on a worker thread and checks free space. It then runs UploadTree on
 * the shared client, or UploadTreeParallel, where up to three extra SFTP connections drain one
 * queue through RunParallelUploadOnce. Both paths decide each file with ShouldUpload, try each
 * upload up to three times, check it with VerifyFile, and post progress to UpdateProgress through
 * BeginInvoke, throttled by the shared lastProgressUiTick field. transferCancellation must exist
 * while workers run, because UpdateProgress drops updates once it is null or cancelled.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Copy2Deck;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs on the UI thread. Each failed input check shows a message and returns before any
    /// transfer state is created; the scan and the upload run on the thread pool, and control
    /// returns here for the result dialogs.
    /// </summary>
    async Task StartTransferAsync()
    {
        // A null client fails this test too, because the comparison with true treats null as not
        // connected.
        if (client?.IsConnected != true) { MessageBox.Show("Connect to the Steam Deck first.", Text); return; }
        bool isFile = File.Exists(localBox.Text);
        bool isFolder = Directory.Exists(localBox.Text);
        if (!isFile && !isFolder) { MessageBox.Show("Choose a file or folder that exists.", Text); return; }
        // The trimmed text is only tested for a leading slash; the path actually used comes from
        // NormalizeRemote.
        if (string.IsNullOrWhiteSpace(remoteBox.Text) || !remoteBox.Text.Trim().StartsWith('/'))
        { MessageBox.Show("Enter an absolute Steam Deck path, such as /home/deck/Downloads/.", Text); return; }
        string selectedPath = localBox.Text; string destination = NormalizeRemote(remoteBox.Text);
        // Created before any work starts and disposed in the finally block; the upload code,
        // ShouldUpload and UpdateProgress all read this field.
        transferCancellation = new CancellationTokenSource(); SetTransferring(true);
        progress.Value = managerProgress.Value = 0; progress.Style = managerProgress.Style = ProgressBarStyle.Marquee;
        progressLabel.Text = managerStatus.Text = "Scanning selected items…";
        try
        {
            // Enumerating a large tree can take a while, so it runs off the UI thread; the token
            // only stops the task from starting if cancellation came first.
            var prepared = await Task.Run(() =>
            {
                // For a file, the local root is its parent folder, so relative paths reduce to the
                // file name. For a folder, the folder's own name is appended remotely. Example
                // with destination /home/deck/Downloads: folder C:\Games\Mods gives remote root
                // /home/deck/Downloads/Mods, and file C:\Games\a.zip gives final target
                // /home/deck/Downloads/a.zip.
                string localRoot = isFile ? Path.GetDirectoryName(selectedPath)! : selectedPath;
                // Trimming separators lets a folder path ending in a slash still yield its name
                // instead of an empty string.
                string itemName = Path.GetFileName(selectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                string remoteRoot = isFile ? destination : (destination == "/" ? "/" + itemName : destination + "/" + itemName);
                string finalTargetForItem = isFile ? CombineRemote(destination, itemName) : remoteRoot;
                List<FileInfo> files = isFile ? [new FileInfo(selectedPath)] : Directory.EnumerateFiles(localRoot, "*", SearchOption.AllDirectories).Select(p => new FileInfo(p)).ToList();
                // Directories are listed separately so that folders holding no files can still be
                // recreated after the files are sent.
                List<string> dirs = isFile ? [] : Directory.EnumerateDirectories(localRoot, "*", SearchOption.AllDirectories).ToList();
                return (localRoot, remoteRoot, finalTargetForItem, files, dirs, files.Sum(f => f.Length));
            }, transferCancellation.Token);
            progress.Style = managerProgress.Style = ProgressBarStyle.Continuous;
            var (localRoot, remoteRoot, finalTarget, files, directories, totalBytes) = prepared;
            Log($"Prepared transfer: {files.Count:N0} files, {directories.Count:N0} subfolders, {FormatBytes(totalBytes)}. Destination: {finalTarget}");
            // Space is queried on the destination, which already exists, not on remoteRoot, which
            // may not exist yet.
            await CheckFreeSpaceAsync(client, destination, totalBytes, transferCancellation.Token);
            // The combo boxes' item indexes are cast straight to the enums, so their item order
            // must match the enum order.
            var conflictPolicy = (ConflictPolicy)conflictBox.SelectedIndex;
            var verification = (VerificationMode)verificationBox.SelectedIndex;
            // High-speed mode is used only for larger batches and never when each overwrite must be confirmed.
            bool useParallel = files.Count >= 8 && totalBytes >= 8L * 1024 * 1024 && conflictPolicy != ConflictPolicy.Ask;
            // Example: 20 files totalling 5 MiB stay serial because they are under 8 MiB; 10 files
            // totalling 50 MiB go parallel unless the policy is Ask.
            if (useParallel) progressLabel.Text = managerStatus.Text = "High-speed mode — preparing parallel transfer channels…";
            // Declared inside the try block, so it is disposed when that block ends, after the
            // result dialog closes.
            using var sleepInhibitor = await TryStartSleepInhibitorAsync(transferCancellation.Token);
            // Both upload methods block until done, so they run on the thread pool to keep the
            // form responsive.
            var result = await Task.Run(() => useParallel ? UploadTreeParallel(client!, localRoot, remoteRoot, directories, files, totalBytes, conflictPolicy, verification, transferCancellation.Token) : UploadTree(client!, localRoot, remoteRoot, directories, files, totalBytes, conflictPolicy, verification, transferCancellation.Token));
            // Forced to full because throttled updates may never post the final value.
            progress.Value = managerProgress.Value = 1000;
            if (result.Failed.Count == 0)
            {
                Log($"Transfer completed: {result.Uploaded:N0} uploaded, {result.Skipped:N0} skipped, no failures. Destination: {finalTarget}");
                progressLabel.Text = $"Complete — {result.Uploaded:N0} uploaded, {result.Skipped:N0} skipped";
                MessageBox.Show($"{(isFile ? "File" : "Folder")} copied successfully to:\n{finalTarget}\n\nUploaded: {result.Uploaded:N0}\nSkipped: {result.Skipped:N0}", "Copy complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                Log($"Transfer finished with {result.Failed.Count:N0} failed files.");
                progressLabel.Text = $"Finished with {result.Failed.Count:N0} failures";
                MessageBox.Show($"The transfer finished, but {result.Failed.Count:N0} files could not be copied after three attempts.\n\nUploaded: {result.Uploaded:N0}\nSkipped: {result.Skipped:N0}\n\nSee the Debug log for every failed path. Running the copy again with Smart resume will retry only missing or changed files.", "Copy completed with errors", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (OperationCanceledException) { progressLabel.Text = "Copy cancelled"; Log("Transfer cancelled by user."); }
        catch (Exception ex) { progressLabel.Text = "Copy failed"; LogException("Transfer failed", ex); MessageBox.Show(FriendlyError(ex) + "\n\nFull details are in the Debug log.", "Copy failed", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { progress.Style = managerProgress.Style = ProgressBarStyle.Continuous; transferCancellation.Dispose(); transferCancellation = null; SetTransferring(false); }
    }

    /// <summary>
    /// Reads filesystem statistics for the destination and multiplies block size by available
    /// blocks in decimal, so the product cannot overflow. Too little space throws IOException.
    /// Using more than 90% asks the user, and "No" becomes a cancellation. Example: 100 GB free and
    /// 95 GB to send prompts the user; 120 GB to send fails. Only SSH and not-supported errors are
    /// swallowed; any other error reaches the caller's general catch.
    /// </summary>
    async Task CheckFreeSpaceAsync(SftpClient sftp, string destination, long requiredBytes, CancellationToken token)
    {
        try
        {
            var status = await Task.Run(() => sftp.GetStatus(destination), token);
            decimal available = (decimal)status.BlockSize * status.AvailableBlocks;
            // Clamped before the cast to long so a huge reported size cannot overflow the logged
            // value.
            Log($"Space check: {FormatBytes((long)Math.Min(available, long.MaxValue))} available; transfer size {FormatBytes(requiredBytes)}.");
            if (requiredBytes > available) throw new IOException($"The selected Steam Deck storage has only {FormatBytes((long)available)} available, but this transfer may require {FormatBytes(requiredBytes)}.");
            // The await in the caller keeps this on the UI thread, so the dialog is owned by the
            // form's thread.
            if (requiredBytes > available * 0.9m && MessageBox.Show($"This transfer may use most of the available storage.\n\nAvailable: {FormatBytes((long)available)}\nTransfer: {FormatBytes(requiredBytes)}\n\nContinue?", "Low Steam Deck storage", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) throw new OperationCanceledException(token);
        }
        catch (Exception ex) when (ex is SshException or NotSupportedException)
        {
            // Space information is an extra kind of SFTP response; continuing is safer
            // than blocking the whole transfer on one small protocol check.
            Log("Space check unavailable on this server; continuing. " + ex.Message);
        }
    }

    /// <summary>
    /// Serial upload over the caller's connection. completed counts bytes of every processed file,
    /// whether uploaded, skipped or failed, so the bar reaches 100%. networkCompleted counts only
    /// successful uploads and drives the speed shown. Returns counts of uploaded and skipped files
    /// and the local paths that failed.
    /// </summary>
    TransferResult UploadTree(SftpClient sftp, string localRoot, string remoteRoot, List<string> directories, List<FileInfo> files, long totalBytes, ConflictPolicy conflictPolicy, VerificationMode verification, CancellationToken token)
    {
        // Do not preflight thousands of mkdir round trips before the first file. Create the
        // root immediately, then create each subfolder only when its first file arrives; a
        // later pass covers folders that hold no files.
        EnsureRemoteDirectory(sftp, remoteRoot);
        Log("Created or verified remote root: " + remoteRoot + ". Directories will be created on demand so uploading can begin immediately.");
        // Shared by the file loop and the later directory pass, seeded with the root that was just
        // ensured.
        HashSet<string> createdDirectories = new(StringComparer.Ordinal) { remoteRoot };
        List<string> failed = [];
        long completed = 0, networkCompleted = 0;
        int filesDone = 0, uploaded = 0, skipped = 0;
        Stopwatch timer = Stopwatch.StartNew();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            string relativePath = Path.GetRelativePath(localRoot, file.FullName);
            string remotePath = CombineRemote(remoteRoot, relativePath);
            // The parent is everything before the last slash, e.g.
            // /home/deck/Downloads/Mods/a/b.txt gives /home/deck/Downloads/Mods/a.
            string parent = remotePath[..remotePath.LastIndexOf('/')];
            EnsureRemoteDirectoryCached(sftp, parent, remoteRoot, createdDirectories, token);
            // ShouldUpload runs outside the retry try block, so a Cancel answer there leaves the
            // method at once.
            if (!ShouldUpload(sftp, file, remotePath, conflictPolicy))
            {
                completed += file.Length; filesDone++; skipped++;
                Log("Skipped existing: " + remotePath);
                BeginInvoke(() => UpdateProgress(completed, totalBytes, networkCompleted, timer.Elapsed, filesDone, files.Count, file.Name));
                continue;
            }
            bool success = false;
            // Up to three attempts, with waits of 1 s and then 2 s between them; the wait on the
            // token's handle ends early on cancellation.
            for (int attempt = 1; attempt <= 3 && !success; attempt++)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // Reconnects a connection that dropped during an earlier attempt before
                    // retrying.
                    if (!sftp.IsConnected) sftp.Connect();
                    Log($"Uploading{(attempt > 1 ? $" (attempt {attempt}/3)" : "")}: {file.FullName} -> {remotePath} ({FormatBytes(file.Length)})");
                    using var stream = file.OpenRead();
                    // Disposing the stream on cancel makes the blocking UploadFile fail on its
                    // next read; the filter below turns that failure into a cancellation instead
                    // of a retry.
                    using var stopOnCancel = token.Register(stream.Dispose);
                    // Snapshot of bytes already sent, to which this file's running count is added
                    // in the callback.
                    long baseNetwork = networkCompleted;
                    // The callback gets this file's cumulative uploaded bytes. Updates post at
                    // most about every 150 ms, except when the overall total is reached, which
                    // always posts.
                    sftp.UploadFile(stream, remotePath, true, uploaded =>
                    {
                        if (token.IsCancellationRequested) return;
                        long done = completed + (long)uploaded;
                        long network = baseNetwork + (long)uploaded;
                        long now = Environment.TickCount64;
                        if (done >= totalBytes || now - Interlocked.Read(ref lastProgressUiTick) >= 150)
                        {
                            Interlocked.Exchange(ref lastProgressUiTick, now);
                            BeginInvoke(() => UpdateProgress(done, totalBytes, network, timer.Elapsed, filesDone, files.Count, file.Name));
                        }
                    });
                    // Copies the local modification time so that a later Smart run sees matching
                    // times and skips the file.
                    sftp.SetLastWriteTimeUtc(remotePath, file.LastWriteTimeUtc);
                    // A verification failure throws like any other error, so the file is uploaded
                    // again on the next attempt.
                    VerifyFile(sftp, file, remotePath, verification, token);
                    success = true;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
                catch (Exception ex)
                {
                    LogException($"Attempt {attempt}/3 failed for {remotePath}", ex);
                    if (attempt < 3) { token.WaitHandle.WaitOne(TimeSpan.FromSeconds(attempt)); token.ThrowIfCancellationRequested(); }
                }
            }
            // Failed files still count as done so the percentage and the file count finish.
            completed += file.Length; filesDone++;
            if (success) { networkCompleted += file.Length; uploaded++; Log("Uploaded and verified: " + remotePath); }
            else { failed.Add(file.FullName); Log("FAILED after three attempts: " + file.FullName + " -> " + remotePath); }
            BeginInvoke(() => UpdateProgress(completed, totalBytes, networkCompleted, timer.Elapsed, filesDone, files.Count, file.Name));
        }
        // Recreates folders that hold no files, using the same cache as the file loop.
        foreach (var directory in directories)
        {
            token.ThrowIfCancellationRequested();
            EnsureRemoteDirectoryCached(sftp, CombineRemote(remoteRoot, Path.GetRelativePath(localRoot, directory)), remoteRoot, createdDirectories, token);
        }
        Log($"Directory pass complete: {createdDirectories.Count:N0} remote folders verified or created.");
        // With no files nothing posted progress, so this reports 1 of 1 to show the bar as
        // complete.
        if (files.Count == 0) BeginInvoke(() => UpdateProgress(1, 1, 0, timer.Elapsed, 0, 0, "Empty folder structure created"));
        return new TransferResult(uploaded, skipped, failed);
    }

    /// <summary>
    /// State shared by every parallel channel. Gate guards the counters and Failed; Pending is a
    /// concurrent queue, so channels dequeue without the lock.
    /// </summary>
    sealed class Work
    {
        public readonly object Gate = new();
        public readonly List<string> Failed = [];
        public long Completed, NetworkCompleted = 0;
        public int FilesDone = 0, Uploaded = 0, Skipped = 0;
        public ConcurrentQueue<(FileInfo File, string RemotePath)> Pending = new();
    }

    /// <summary>
    /// Ensures the root on the coordinating connection and queues every file with its remote path.
    /// It then opens up to three new connections with the same host, port and credentials, pinned
    /// to the fingerprint the user already trusted. Task.WaitAll blocks until the channels end: a
    /// cancelled token makes it throw OperationCanceledException, and a faulted channel makes it
    /// throw AggregateException once all have finished. Afterwards the coordinator creates folders
    /// that contain no files.
    /// </summary>
    TransferResult UploadTreeParallel(
        SftpClient coordinator,
        string localRoot,
        string remoteRoot,
        List<string> directories,
        List<FileInfo> files,
        long totalBytes,
        ConflictPolicy conflictPolicy,
        VerificationMode verification,
        CancellationToken token)
    {
        EnsureRemoteDirectory(coordinator, remoteRoot);
        var work=new Work();
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            string remotePath = CombineRemote(remoteRoot, Path.GetRelativePath(localRoot, file.FullName));
            work.Pending.Enqueue((file,remotePath));
        }
        // With no files queued, no channel is opened and the bar is set full.
        if(work.Pending.IsEmpty)
        {
            BeginInvoke(()=>UpdateProgress(totalBytes,totalBytes,0,TimeSpan.Zero,0,0,"High-speed dialogs complete"));
            return new TransferResult(0,work.Skipped,[]);
        }
        // This runs on a worker thread, so the password box is read through Invoke on the UI
        // thread.
        string host=coordinator.ConnectionInfo.Host,username=coordinator.ConnectionInfo.Username,password=(string)Invoke(()=>passwordBox.Text);
        int port=coordinator.ConnectionInfo.Port;
        // Channels are built non-interactive, so without a stored fingerprint for the lowercase
        // host:port key there is no way to confirm the host, and the method throws.
        var identities=LoadTrustedHosts();
        string fingerprintKey=$"{host.ToLowerInvariant()}:{port}";
        if(!identities.TryGetValue(fingerprintKey,out string? trustedFingerprint))
            throw new InvalidOperationException("Copy2Deck could not confirm the trusted Steam Deck identity needed for high-speed transfer channels. Reconnect and try again.");
        // Use at most three parallel channels.
        int channelCount=Math.Min(3,work.Pending.Count);
        Log($"High-speed mode selected: {channelCount} parallel SFTP channels for {work.Pending.Count:N0} files; buffer size 256 KB per channel.");
        var timer=Stopwatch.StartNew();
        // Each task runs one channel until the shared queue is empty.
        Task.WaitAll(Enumerable.Range(1,channelCount).Select(channelNumber=>Task.Run(()=>ParallelUploadChannel(channelNumber,host,port,username,password,trustedFingerprint,localRoot,remoteRoot,conflictPolicy,verification,work,totalBytes,files.Count,timer,token),token)).ToArray(),token);
        // Preserve structure-only folders on the coordinating channel so they are not lost
        // merely because no file was nested underneath them.
        int emptyCreated=0;
        var createdDirectories=new HashSet<string>(StringComparer.Ordinal){remoteRoot};
        // Files have already created their ancestors. Do not issue one remote mkdir for every
        // parent in a large directory tree; structure-only folders still use the create-on-demand path.
        var directoriesWithFiles=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var file in files)
        {
            var directory=file.Directory;
            while(directory!=null&&directory.FullName.StartsWith(localRoot,StringComparison.OrdinalIgnoreCase))
            {
                directoriesWithFiles.Add(directory.FullName);
                if(string.Equals(directory.FullName,localRoot,StringComparison.OrdinalIgnoreCase))break;
                directory=directory.Parent;
            }
        }
        // Shortest paths first, so a parent is ensured before its children; folders already marked
        // were created by file uploads and are skipped.
        foreach(string directory in directories.OrderBy(path=>path.Length))
        {
            token.ThrowIfCancellationRequested();
            string directoryPath=CombineRemote(remoteRoot,Path.GetRelativePath(localRoot,directory));
            if(directoriesWithFiles.Contains(directory))continue;
            EnsureRemoteDirectoryCached(coordinator,directoryPath,remoteRoot,createdDirectories,token);
            emptyCreated++;
        }
        if(emptyCreated>0)Log($"Preserved {emptyCreated:N0} empty remote folders.");
        Log($"High-speed transfer complete: {channelCount} channels, {FormatBytes(work.NetworkCompleted)} sent in {FormatDuration(timer.Elapsed)}.");
        // Channels finish in any order, so failed paths are sorted for a stable report.
        return new TransferResult(work.Uploaded,work.Skipped,work.Failed.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>
    /// One channel: its own SftpClient with a 256 KiB buffer, a 30 s keep-alive and a 60 s timeout,
    /// plus its own folder cache, so two channels may each ensure the same folder. It dequeues
    /// until the queue is empty. The client is disposed when the loop ends or throws; an exception
    /// here faults only this task while the others keep draining the queue.
    /// </summary>
    void ParallelUploadChannel(
        int channelNumber,
        string host,
        int port,
        string username,
        string password,
        string trustedFingerprint,
        string localRoot,
        string remoteRoot,
        ConflictPolicy conflictPolicy,
        VerificationMode verification,
        Work work,
        long totalBytes,
        int fileCount,
        Stopwatch timer,
        CancellationToken token)
    {
        var createdDirectories=new HashSet<string>(StringComparer.Ordinal){remoteRoot};
        ConnectionInfo connectionInfo=BuildConnectionInfo(
            host,port,username,password,trustedFingerprint,
            interactive:false);
        using var sftp=new SftpClient(connectionInfo);
        sftp.BufferSize=256*1024;
        sftp.KeepAliveInterval=TimeSpan.FromSeconds(30);
        sftp.ConnectionInfo.Timeout=TimeSpan.FromSeconds(60);
        Connect(sftp,$"Steam Deck high-speed channel {channelNumber}");
        EnsureRemoteDirectory(sftp,remoteRoot);
        while (work.Pending.TryDequeue(out var item))
        {
            token.ThrowIfCancellationRequested();
            RunParallelUploadOnce(channelNumber,sftp,item,localRoot,remoteRoot,createdDirectories,conflictPolicy,verification,work,totalBytes,fileCount,timer,token);
        }
    }

    /// <summary>
    /// Per-file body of a channel, following the serial loop, but the shared totals change only
    /// under Gate and are copied into locals before BeginInvoke, so each UI update gets one
    /// consistent set of values.
    /// </summary>
    void RunParallelUploadOnce(int channelNumber, SftpClient sftp, (FileInfo File, string RemotePath) item, string localRoot, string remoteRoot, HashSet<string> createdDirectories, ConflictPolicy conflictPolicy, VerificationMode verification, Work work, long totalBytes, int fileCount, Stopwatch timer, CancellationToken token)
    {
        var file = item.File;
        var remotePath = item.RemotePath;
        string parent = remotePath[..remotePath.LastIndexOf('/')];
        EnsureRemoteDirectoryCached(sftp, parent, remoteRoot, createdDirectories, token);
        if (!ShouldUpload(sftp, file, remotePath, conflictPolicy))
        {
            int fileNumber;
            long skippedBytes;
            long skippedNetwork;
            lock (work.Gate)
            {
                work.Completed += file.Length;
                fileNumber = ++work.FilesDone;
                work.Skipped++;
                skippedBytes = work.Completed;
                skippedNetwork = work.NetworkCompleted;
            }
            Log($"Skipped existing: {remotePath}");
            BeginInvoke(() => UpdateProgress(skippedBytes, totalBytes, skippedNetwork, timer.Elapsed, fileNumber, fileCount, file.Name));
            return;
        }
        bool success = false;
        for (int attempt = 1; attempt <= 3 && !success; attempt++)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (!sftp.IsConnected) sftp.Connect();
                // Each channel runs on its own thread, and the log call is made while holding
                // Gate.
                lock (work.Gate) Log($"[channel {channelNumber}] Uploading{(attempt > 1 ? $" (attempt {attempt}/3)" : "")}: {file.FullName} -> {remotePath} ({FormatBytes(file.Length)})");
                using var stream = file.OpenRead();
                long baseTotal, baseNetwork;
                // In-flight progress is this snapshot plus this file's bytes; bytes that other
                // channels finish meanwhile show up in their own completion updates.
                lock (work.Gate) { baseTotal = work.Completed; baseNetwork = work.NetworkCompleted; }
                using var stopOnCancel = token.Register(stream.Dispose);
                sftp.UploadFile(stream, remotePath, true, uploaded =>
                {
                    if (token.IsCancellationRequested) return;
                    long done = baseTotal + (long)uploaded, network = baseNetwork + (long)uploaded;
                    long now = Environment.TickCount64;
                    // lastProgressUiTick is shared by all channels, so together they post about
                    // one update per 150 ms; Interlocked keeps the reads and writes atomic across
                    // threads.
                    if (done >= totalBytes || now - Interlocked.Read(ref lastProgressUiTick) >= 150)
                    {
                        Interlocked.Exchange(ref lastProgressUiTick, now);
                        // FilesDone is written under the lock by other threads, so it is read here
                        // with Volatile.Read rather than by taking Gate.
                        int filesDone = Volatile.Read(ref work.FilesDone);
                        BeginInvoke(() => UpdateProgress(done, totalBytes, network, timer.Elapsed, filesDone, fileCount, file.Name));
                    }
                });
                sftp.SetLastWriteTimeUtc(remotePath, file.LastWriteTimeUtc);
                VerifyFile(sftp, file, remotePath, verification, token);
                success = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            catch (Exception ex)
            {
                LogException($"[channel {channelNumber}] Attempt {attempt}/3 failed for {remotePath}", ex);
                if (attempt < 3) { token.WaitHandle.WaitOne(TimeSpan.FromSeconds(attempt)); token.ThrowIfCancellationRequested(); }
            }
        }
        int progressFile;
        long progressBytes;
        long progressNetwork;
        lock (work.Gate)
        {
            // Successes and failures both advance Completed and FilesDone; only successes add to
            // NetworkCompleted.
            work.Completed += file.Length;
            progressFile = ++work.FilesDone;
            if (success) { work.NetworkCompleted += file.Length; work.Uploaded++; } else work.Failed.Add(file.FullName);
            progressBytes = work.Completed;
            progressNetwork = work.NetworkCompleted;
        }
        if (success) Log($"[channel {channelNumber}] Uploaded and verified: {remotePath}");
        else Log($"[channel {channelNumber}] FAILED after three attempts: {file.FullName} -> {remotePath}");
        BeginInvoke(() => UpdateProgress(progressBytes, totalBytes, progressNetwork, timer.Elapsed, progressFile, fileCount, file.Name));
    }

    /// <summary>
    /// OverwriteAll or a missing remote file means upload. SkipAll skips any existing file. Smart
    /// uploads when the sizes differ or the modification times differ by more than 2 s; example:
    /// same size and the remote 1.5 s older means skip. Otherwise the Ask policy blocks the worker
    /// on a UI dialog, and Cancel cancels the whole transfer.
    /// </summary>
    bool ShouldUpload(SftpClient sftp, FileInfo local, string remotePath, ConflictPolicy policy)
    {
        if (policy == ConflictPolicy.OverwriteAll || !sftp.Exists(remotePath)) return true;
        if (policy == ConflictPolicy.SkipAll) return false;
        var remote = sftp.GetAttributes(remotePath);
        if (policy == ConflictPolicy.Smart) return remote.Size != local.Length || Math.Abs((remote.LastWriteTimeUtc - local.LastWriteTimeUtc).TotalSeconds) > 2;
        var answer = DialogResult.No; Invoke(() => answer = MessageBox.Show($"The Steam Deck already has:\n{remotePath}\n\nOverwrite it?", "File already exists", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question));
        // Cancelling the shared source also wakes any wait on the token; the exception ends the
        // current upload method at once.
        if (answer == DialogResult.Cancel) { transferCancellation?.Cancel(); throw new OperationCanceledException(); }
        return answer == DialogResult.Yes;
    }

    /// <summary>
    /// Throws IOException on any mismatch, which the callers treat as a failed attempt. Size is
    /// always checked unless the mode is None.
    /// </summary>
    static void VerifyFile(SftpClient sftp, FileInfo local, string remotePath, VerificationMode mode, CancellationToken token)
    {
        if (mode == VerificationMode.None) return;
        var remote = sftp.GetAttributes(remotePath);
        if (remote.Size != local.Length) throw new IOException("Size verification failed for " + remotePath + ".");
        if (mode == VerificationMode.Sha256)
        {
            // SHA-256 is opt-in because it reads both files again.
            token.ThrowIfCancellationRequested();
            using var localStream = local.OpenRead();
            // The remote hash requires reading the whole file back over the same SFTP connection.
            using var remoteStream = sftp.OpenRead(remotePath);
            byte[] localHash = System.Security.Cryptography.SHA256.HashData(localStream);
            byte[] remoteHash = System.Security.Cryptography.SHA256.HashData(remoteStream);
            // Both hashes are compared byte for byte in constant time.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(localHash, remoteHash)) throw new IOException("SHA-256 verification failed for " + remotePath + ".");
        }
    }

    /// <summary>
    /// Runs on the UI thread through BeginInvoke. The bar uses a 0–1000 scale. Speed is sent bytes
    /// divided by elapsed time and is shown as zero during the first half second. ETA is the
    /// remaining bytes divided by that speed. Example: 600 of 1000 MB done, with 300 MB sent in 30
    /// s, gives 10 MB/s and an ETA of 40 s. Skipped bytes raise the percentage but not the speed.
    /// </summary>
    void UpdateProgress(long done, long total, long networkBytes, TimeSpan elapsed, int filesDone, int totalFiles, string fileName)
    {
        if(transferCancellation?.IsCancellationRequested!=false)return;
        // Clamp to 100% and avoid dividing by zero for empty transfers.
        double percent=total<=0?1:Math.Min(1,(double)done/total);
        progress.Value=managerProgress.Value=Math.Clamp((int)(percent*1000),0,1000);
        double rate=elapsed.TotalSeconds<0.5?0:networkBytes/elapsed.TotalSeconds;
        string eta=rate<=0?"calculating…":FormatDuration(TimeSpan.FromSeconds(Math.Max(0,total-done)/rate));
        progressLabel.Text=managerStatus.Text=$"{percent:P0}  •  {filesDone:N0}/{totalFiles:N0} files  •  {FormatBytes((long)rate)}/s  •  ETA {eta}  •  {fileName}";
    }

    /// <summary>
    /// Enables the cancel button only while busy, and disables the inputs, the connect button and
    /// the other tabs while a transfer runs.
    /// </summary>
    void SetTransferring(bool busy)
    {
        startButton.Enabled = !busy; cancelButton.Enabled = busy; connectButton.Enabled = !busy;
        localBrowseButton.Enabled = remoteBrowseButton.Enabled = remoteBox.Enabled = conflictBox.Enabled = verificationBox.Enabled = !busy;
        localFileButton.Enabled = !busy; SetManagerBusy(busy, busy ? "Transfer in progress…" : null);
        gamesTab.Enabled = !busy;
        nonSteamGamesTab.Enabled = !busy;
        backupsTab.Enabled = !busy;
    }

    /// <summary>
    /// Lists the folder and reads disk totals on a worker thread; -1 marks disk information as
    /// unavailable. A listing failure is thrown before the list is cleared, so the previous
    /// contents stay on screen.
    /// </summary>
    async Task LoadManagerDirectoryAsync(string requestedPath)
    {
        if (client?.IsConnected != true) { managerStatus.Text = "Connect to your Steam Deck first."; return; }
        string path = NormalizeRemote(requestedPath);
        SetManagerBusy(true, "Loading " + path + "…");
        try
        {
            var result = await Task.Run(() =>
            {
                var list = DeckManager.List(client, path);
                var info = DiskInformation.TryGet(client, path, out var disk) ? disk : null;
                return (list, free: info?.FreeBytes ?? -1L, total: info?.TotalBytes ?? -1L);
            });
            var entries = result.list;
            // BeginUpdate and EndUpdate batch the refill into one redraw.
            managerList.BeginUpdate();
            managerList.Items.Clear();
            foreach (var entry in entries)
            {
                // The entry object is kept in Tag alongside its row.
                var item = new ListViewItem(entry.IsDirectory ? "📁 " + entry.Name : entry.Name) { Tag = entry };
                item.SubItems.Add(entry.IsDirectory ? "Folder" : "File");
                item.SubItems.Add(entry.IsDirectory ? "" : FormatBytes(entry.Size));
                item.SubItems.Add(entry.Modified.ToString("g"));
                managerList.Items.Add(item);
            }
            managerList.EndUpdate(); managerPathBox.Text = path;
            // Free and total space appear only when the disk query succeeded.
            managerStatus.Text = result.free >= 0 ? $"{entries.Count:N0} items  •  {FormatBytes(result.free)} free of {FormatBytes(result.total)}  •  {path}" : $"{entries.Count:N0} items in {path}";
            Log($"Deck Manager listed {path} ({entries.Count:N0} items).");
        }
        catch (Exception ex) { LogException("Deck Manager could not open " + path, ex); MessageBox.Show(FriendlyError(ex), "Could not open folder", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { SetManagerBusy(false, null); }
    }

    /// <summary>
    /// Silently does nothing when disconnected; failures are only logged and leave the existing
    /// items untouched.
    /// </summary>
    async Task RefreshManagerQuickLocationsAsync()
    {
        if (client?.IsConnected != true) return;
        try
        {
            var locations = await Task.Run(() => QuickLocationDiscovery.Discover(client));
            managerQuickLocations.BeginUpdate();
            managerQuickLocations.Items.Clear();
            foreach (var location in locations) managerQuickLocations.Items.Add(location);
            managerQuickLocations.EndUpdate();
            Log($"Detected {locations.Count:N0} Steam Deck quick locations.");
        }
        catch (Exception exception) { LogException("Could not discover quick locations", exception); }
    }

    /// <summary>
    /// Disables its button during the scan; the finally block re-enables it only if the connection
    /// is still up.
    /// </summary>
    async Task RefreshGamesAsync()
    {
        if (client?.IsConnected != true) return;
        gamesRefreshButton.Enabled = false;
        gamesStatus.Text = "Scanning Steam libraries and game manifests…";
        try
        {
            // The result is stored in the field before the list is rebuilt from it.
            discoveredGames = await Task.Run(() => SteamGameDiscovery.Discover(client));
            PopulateGamesList();
            gamesStatus.Text = $"Found {discoveredGames.Count:N0} installed Steam games.";
            Log($"Games scan found {discoveredGames.Count:N0} installed games.");
        }
        catch (Exception exception)
        {
            LogException("Games scan failed", exception);
            gamesStatus.Text = "Game scan failed.";
            MessageBox.Show(FriendlyError(exception), "Could not scan games", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { gamesRefreshButton.Enabled = client?.IsConnected == true; }
    }

    /// <summary>
    /// Same pattern as the Steam games scan, reading shortcut libraries instead of game manifests.
    /// </summary>
    async Task RefreshNonSteamGamesAsync()
    {
        if (client?.IsConnected != true) return;
        nonSteamRefreshButton.Enabled = false;
        nonSteamStatus.Text = "Reading Steam shortcut libraries…";
        try
        {
            // The result is stored in the field before the list is rebuilt from it.
            discoveredNonSteamGames = await Task.Run(() => SteamShortcutLibrary.Discover(client));
            PopulateNonSteamGamesList();
            nonSteamStatus.Text = $"Found {discoveredNonSteamGames.Count:N0} Non-Steam games across Steam user profiles.";
            Log($"Non-Steam Games scan found {discoveredNonSteamGames.Count:N0} shortcuts.");
        }
        catch (Exception exception)
        {
            LogException("Non-Steam Games scan failed", exception);
            nonSteamStatus.Text = "Non-Steam Games scan failed.";
            MessageBox.Show(FriendlyError(exception), "Could not scan Non-Steam games", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { nonSteamRefreshButton.Enabled = client?.IsConnected == true; }
    }
}
