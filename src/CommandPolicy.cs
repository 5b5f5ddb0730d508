namespace ChatCommands;

public static class CommandPolicy
{
    /// <summary>
    /// Host-only commands are allowed only from the host client.
    /// </summary>
    public static bool Allows(bool hostOnly, ulong sender, ulong hostClient)
        => !hostOnly || sender == hostClient;

    /// <summary>
    /// Host tools are available in an existing match and in a locally-hosted custom lobby before play.
    /// </summary>
    public static bool SessionAllowed(bool host, bool match, bool customLobby) => host && (match || customLobby);

    /// <summary>Validates the game's custom lobby range and its current occupants before mutation.</summary>
    public static void ValidateCapacity(int capacity, int occupants)
    {
        // Range is inclusive: 2 and 32 are accepted.
        if (capacity < 2 || capacity > 32)
            throw new System.InvalidOperationException("Choose a lobby capacity from 2 to 32.");
        // Equal capacity and occupants is allowed; only a lower capacity fails.
        if (capacity < occupants)
            throw new System.InvalidOperationException("Capacity cannot be lower than the current player/bot count.");
    }
    /// <summary>
    /// Returns the requested player if human; otherwise the local player when the sender is the
    /// local client and that player is human.
    /// </summary>
    public static T HumanTarget<T>(T player, T local, ulong sender, ulong localClient, System.Func<T, bool> isHuman)
        where T : class
    {
        // A non-human requested player falls through to the local-player fallback instead of
        // returning null at once.
        if (player != null && isHuman(player)) return player;
        // Only the local client may be redirected to its own player; any other sender gets null.
        return sender == localClient && local != null && isHuman(local) ? local : null;
    }
}
