namespace Copy2Deck;

/// <summary>Follows the items of the conflict box.</summary>
internal enum ConflictPolicy { Smart, OverwriteAll, SkipAll, Ask }
