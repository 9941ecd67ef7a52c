/*
 * Holds one backup job's settings as plain mutable properties. The defaults are a "Copy2Deck
 * Backups" folder under Documents, five kept versions and size checking switched on.
 */
namespace Copy2Deck;

internal sealed class BackupProfile
{
    public string Name { get; set; } = "";
    public string RemoteSource { get; set; } = "";
    public string LocalDestination { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Copy2Deck Backups");
    public string IncludePatterns { get; set; } = "";
    public string ExcludePatterns { get; set; } = "";
    public int VersionsToKeep { get; set; } = 5;
    public bool CompressToZip { get; set; }
    public bool VerifySizes { get; set; } = true;
    public DateTime? LastBackup { get; set; }
}
