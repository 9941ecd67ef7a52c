/*
 * Pushes backup progress to the UI thread, skipping updates under 150 ms apart unless the transfer
 * is complete.
 */
namespace Copy2Deck;

internal sealed partial class MainForm
{
    private CancellationTokenSource? backupCancellation;

    // Called from the download thread for every buffer; throttled like UploadTree's progress.
    private void ReportBackup(long done, long total, string name)
    {
        long now = Environment.TickCount64;
        if (done < total && now - Interlocked.Read(ref lastProgressUiTick) < 150) return;
        Interlocked.Exchange(ref lastProgressUiTick, now);
        BeginInvoke(() =>
        {
            // A total of 0 or less counts as finished. The bar runs from 0 to 1000, so 250 of 1000
            // bytes gives 250.
            double percent = total <= 0 ? 1 : Math.Min(1, (double)done / total);
            backupProgress.Value = Math.Clamp((int)(percent * 1000), 0, 1000);
            backupStatus.Text = $"{percent:P0}  •  {FormatBytes(done)} of {FormatBytes(total)}  •  {name}";
        });
    }
}
