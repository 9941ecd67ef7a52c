/*
 * Immutable value holding one game's name, launch settings, user id and app id.
 */
namespace Copy2Deck;

/// <summary>
/// Record equality compares all six properties, including AppId.
/// </summary>
internal sealed record NonSteamGame(string Name, string Executable, string StartDirectory, string LaunchOptions, string SteamUserId, uint AppId);
