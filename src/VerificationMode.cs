namespace Copy2Deck;

/// <summary>Follows the items of the verification box.</summary>
internal enum VerificationMode { Size, Sha256, None }
