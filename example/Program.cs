// The example host: does MelonLoader's and the game's part through the stand-ins in stubs/. It hosts
// a match, loads the mod, registers two commands as another mod would, then runs one frame for each
// line of standard input.
using ChatCommands;
using Il2Cpp;
using MelonLoader.Utils;
using Unity.Netcode;
using UnityEngine;

// Each line of standard input drives exactly one Frame, until input ends.
Host.Start(MelonEnvironment.UserDataDirectory);
while (System.Console.ReadLine() is string line) Host.Frame(line);

public static class Host
{
    public static ChatPanel Chat;
    private static Main mod;
    private static Event released;

    /// <summary>This machine hosts a match: its own player, a bot (owned by the server) and a remote player.</summary>
    public static Main Start(string userData)
    {
        // Clearing every live object first lets Start run again without beetles or chat panels
        // from an earlier match still turning up in FindObjectsOfType.
        foreach (var item in Object.FindObjectsOfType<Object>()) Object.Destroy(item);
        MelonEnvironment.UserDataDirectory = userData;
        NetworkManager.Singleton = new NetworkManager { IsHost = true, LocalClientId = 0 };
        // The bot is created before the host player and has the same owner id 0, so a lookup of
        // sender 0 by owner finds the bot first.
        new Beetle { playerName = "Bot", isBot = true, OwnerClientId = 0 };
        new Beetle { playerName = "HostPlayer", IsLocalPlayer = true, OwnerClientId = 0 };
        new Beetle { playerName = "RemotePlayer", OwnerClientId = 1 };
        Chat = new ChatPanel { IsServer = true };
        // Load creates Main, applies its Harmony patches only on the first load in this process,
        // then initializes it.
        mod = (Main)MelonLoader.Loader.Load(typeof(Main).Assembly);
        void Ping(string[] args, string player) => BeetleUtils.BeetleUtils.SendChatMessage($"pong {player}: {string.Join(" ", args)}");
        mod.RegisterCommand("ping", new ChatCommand("ping", "Replies with your name and arguments.", Ping, 0));
        // A validator returns an error text to refuse the arguments, or null to accept them.
        mod.RegisterValidator("ping", args => args.Length > 3 ? "ping takes at most three arguments." : null);
        mod.RegisterCommand("hostping", new ChatCommand("hostping", "Ping for the host only.", Ping, 0));
        mod.RegisterPermission("hostping", sender => CommandPolicy.Allows(true, sender, NetworkManager.Singleton.LocalClientId));
        return mod;
    }

    /// <summary>One engine frame: chat ID TEXT, key SHORTCUT, type FIELD TEXT, click TEXT, or nothing.</summary>
    public static void Frame(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        // Held keys last one frame, so GetKeyDown is true only in the frame whose line named the
        // key.
        Input.Held.Clear();
        // The previous frame's KeyUp reaches OnGUI before this frame's events, so each key press
        // is released one frame later.
        if (released != null) { Event.current = released; mod.OnGUI(); released = null; }
        Event.current = new Event { type = EventType.Repaint };
        Time.frameCount++;
        Time.unscaledTime += 1 / 60f;
        switch (words[0])
        {
            case "chat":
                var message = rest.Split(' ', 2);
                // "chat 1 hi there" sends "hi there" as client 1 through the server RPC; with no
                // text, an empty message is sent.
                Chat.DeliverServerRpc(ulong.Parse(message[0]), message.Length > 1 ? message[1] : "");
                break;
            case "key":
                var keys = rest.Split('+');
                // For "ctrl+shift+f6", keys[^1] gives F6 and the words before it are modifiers;
                // names match in any case.
                var key = System.Enum.Parse<KeyCode>(keys[^1], true);
                var e = new Event { type = EventType.KeyDown, keyCode = key };
                foreach (var modifier in keys[..^1])
                    switch (modifier.ToLowerInvariant())
                    {
                        case "ctrl": e.control = Input.Held.Add(KeyCode.LeftControl); break;
                        case "alt": e.alt = Input.Held.Add(KeyCode.LeftAlt); break;
                        case "shift": e.shift = Input.Held.Add(KeyCode.LeftShift); break;
                    }
                Input.Held.Add(key);
                Event.current = e;
                released = new Event { type = EventType.KeyUp, keyCode = key };
                break;
            case "type":
                var field = rest.Split(' ', 2);
                GUI.Typed[field[0]] = field.Length > 1 ? field[1] : "";
                break;
            case "click":
                GUI.Clicked = rest;
                break;
        }
        mod.OnUpdate();
        // Drawn is cleared just before this OnGUI, so the panel line leaves out the KeyUp pass.
        GUI.Drawn.Clear();
        mod.OnGUI();
        // Clearing the click and typed text keeps them from carrying into the next frame if no
        // matching control was drawn.
        GUI.Clicked = null;
        GUI.Typed.Clear();
        // Prints, for example, "[panel] Title | [Close] | field=text".
        if (GUI.Drawn.Count > 0) System.Console.WriteLine("[panel] " + string.Join(" | ", GUI.Drawn));
    }
}
