using ChatCommands;
using Il2Cpp;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace BeetleUtils;

/// <summary>The game lookups that chat commands need: host state, player actors, names and chat.</summary>
public static class BeetleUtils
{
    /// <summary>Host tools need this machine to host, in a match or in its own custom lobby.</summary>
    public static bool IsHost() => NetworkManager.Singleton is { } network
        && CommandPolicy.SessionAllowed(network.IsHost, GetLocalBeetle() != null, LobbyManager.IsCustomLobby);

    public static Beetle GetLocalBeetle() => Object.FindObjectsOfType<Beetle>().FirstOrDefault(b => b.IsLocalPlayer);

    /// <summary>The sender's human actor; bots belong to the server, so the host's own sender falls back to its player.</summary>
    public static Beetle GetCommandActor(ulong sender) => CommandPolicy.HumanTarget(
        Object.FindObjectsOfType<Beetle>().FirstOrDefault(b => b.OwnerClientId == sender), GetLocalBeetle(),
        sender, NetworkManager.Singleton.LocalClientId, b => !b.isBot);

    public static string GetPlayerName(Beetle actor) => actor == null ? "Unknown player" : actor.playerName;

    public static void SendChatMessage(string message) => Object.FindObjectOfType<ChatPanel>()?.SendChatMessage(message);
}
