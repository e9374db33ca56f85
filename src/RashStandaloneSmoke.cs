/// <summary>
/// Set for a standalone smoke run of the player. While it is set, RashPrototype neither reads nor
/// writes saved player data (PersistentPlayer), so the run leaves the player's saves alone.
/// </summary>
public static class RashStandaloneSmoke
{
    public static bool Active;
}
