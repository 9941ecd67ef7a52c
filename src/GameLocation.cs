/*
 * Six game folder kinds; each name mirrors a path field of SteamGame.
 */
namespace Copy2Deck;

internal enum GameLocation { Install, Compatdata, ProtonUser, Shader, Workshop, UserData }
