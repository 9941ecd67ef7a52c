/*
 * Remote folder paths for one discovered Steam game, with its name and app id.
 */
namespace Copy2Deck;

internal sealed record SteamGame(
    string Name,
    string AppId,
    string Library,
    string InstallPath,
    string CompatdataPath,
    string ProtonUserPath,
    string ShaderPath,
    string WorkshopPath,
    List<string> UserDataPaths);
