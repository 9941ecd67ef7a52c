/*
 * Asks the SFTP server for the space on the file system that holds a path. Any failure, or a
 * reported total of zero, yields false and no result.
 */
using System.Diagnostics.CodeAnalysis;
using Renci.SshNet;

namespace Copy2Deck;

internal sealed record DiskInformation(long FreeBytes, long TotalBytes)
{
    // statvfs counts blocks in fragment-size units (f_frsize, SSH.NET's BlockSize); free = available to the user.
    public static bool TryGet(SftpClient client, string path, [MaybeNullWhen(false)] out DiskInformation info)
    {
        try
        {
            var status = client.GetStatus(path);
            info = new DiskInformation(Bytes(status.BlockSize, status.AvailableBlocks), Bytes(status.BlockSize, status.TotalBlocks));
            return info.TotalBytes > 0;
        }
        catch (Exception)
        {
            info = null;
            return false;
        }
    }

    /// <summary>
    /// Multiplies in decimal so huge counts can't overflow, then caps at long.MaxValue. For
    /// example, 4096 × 1,000,000 gives 4,096,000,000.
    /// </summary>
    private static long Bytes(ulong blockSize, ulong blocks) => (long)Math.Min((decimal)blockSize * blocks, long.MaxValue);
}
