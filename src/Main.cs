/*
 * Runs '!' chat commands on the host and lets the local player bind registered commands to keys
 * through an in-game panel. A Harmony prefix on the chat server RPC queues '!' messages with the
 * sender's client id. While hosting, OnUpdate calls every command's Update, then runs the queued
 * messages after any per-command permission check. Key bindings go through Resolve, which parses
 * the text, finds the command and applies any validator. ExecuteDirect then runs the command as
 * the local beetle, with chat output captured into Feedback. Bindings and the menu key are saved
 * to a JSON settings file.
 */
using ChatCommands.Commands;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using MelonLoader.Utils;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

[assembly: MelonInfo(typeof(ChatCommands.Main), "ChatCommands Plus", "1.0.0", "ChatCommands")]

namespace ChatCommands;

using BeetleUtils = BeetleUtils.BeetleUtils;

public class Main : MelonMod
{
    public static Main Instance;
    /// <summary>
    /// Client id of whoever triggered the command now running, so command code can read it; it is
    /// null outside a command run.
    /// </summary>
    public static ulong? ExecutingClientId;
    /// <summary>
    /// When true, the SendChatMessage patches below keep chat text in Feedback instead of sending
    /// it.
    /// </summary>
    public static bool SilentExecution;
    /// <summary>
    /// Last chat message produced during a silent run; each new message overwrites the previous
    /// one.
    /// </summary>
    public static string Feedback = "";
    /// <summary>
    /// Filled by the ReceiveChat prefix and drained in OnUpdate, but only while this client is
    /// host.
    /// </summary>
    private readonly Queue<(string text, ulong sender)> pending = new();
    private readonly Dictionary<string, ChatCommand> commands =
        new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, System.Func<ulong, bool>> permissions =
        new(System.StringComparer.OrdinalIgnoreCase);
    public BindingSettings Settings = new();
    public readonly PlusPanel Panel = new("CHATCOMMANDS PLUS");
    private string commandText = "dung 3";
    private string keyText = "", menuEdit = "";
    private string status = "Type a command, pick a key, then add the binding.";
    private bool capture;
    /// <summary>
    /// menuFrame starts at -1 so that no frame matches it before the first toggle.
    /// </summary>
    private int page, menuFrame = -1;
    private string settingsPath;
    /// <summary>
    /// Keys currently held according to IMGUI events, used to ignore repeated KeyDown events while
    /// a key stays down.
    /// </summary>
    private readonly HashSet<KeyCode> heldGui = new();
    /// <summary>
    /// Last unscaled time at which each key string fired a binding, used by Fire's repeat guard.
    /// </summary>
    private readonly Dictionary<string, float> activated = new();
    /// <summary>
    /// Binding actions queued from OnGUI, run or discarded at the start of the next TickPlus.
    /// </summary>
    private readonly Queue<System.Action> localQueue = new();
    /// <summary>
    /// Caches each binding's resolved action so parsing and validation are not repeated on every
    /// press; entries are dropped when a binding is removed.
    /// </summary>
    private readonly Dictionary<CommandBinding, System.Action> resolved = new();
    private readonly Dictionary<string, System.Func<string[], string>> validators =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A later registration for the same name replaces the earlier one, whereas RegisterCommand
    /// throws on a duplicate.
    /// </summary>
    public void RegisterPermission(string command, System.Func<ulong, bool> permission)
    {
        permissions[command] = permission;
    }

    /// <summary>
    /// Registers a command. The dictionary is case-insensitive, so duplicate names differing only
    /// by case are still rejected.
    /// </summary>
    public void RegisterCommand(string command, ChatCommand chatCommand)
    {
        commands.Add(command, chatCommand);
    }

    public override void OnInitializeMelon()
    {
        Instance = this;
        InitializePlus();
        LoggerInstance.Msg("ChatCommands Plus ready. F5 opens keybinds.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        PlusInput.ResetSceneCache();
    }

    public override void OnUpdate()
    {
        TickPlus();
        if (!BeetleUtils.IsHost())
        {
            // Data can arrive from the network after losing host; never execute it retroactively.
            pending.Clear();
            return;
        }
        // Custom commands get an Update before queued messages run.
        foreach (var cmd in commands.Values)
        {
            // Each Update runs in its own try, so one failing command neither stops the others nor
            // blocks the message queue.
            try { cmd.Update(); }
            catch (System.Exception e) { LoggerInstance.Error(e); }
        }

        // Drain only the messages queued before this frame. A command may enqueue a follow-up,
        // which intentionally waits until the next update rather than extending this loop forever.
        for (int remaining = pending.Count; remaining-- > 0;)
        {
            var (text, sender) = pending.Dequeue();
            // The leading '!' is dropped and a null separator splits on any whitespace. For
            // example, "!Give  5 Apple" gives ["Give", "5", "Apple"].
            var parts = text[1..].Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;

            ExecutingClientId = sender;
            try
            {
                // The player name is looked up before the command lookup, so a failure in that
                // lookup reaches the catch below.
                var player = BeetleUtils.GetPlayerName(BeetleUtils.GetCommandActor(sender));
                if (parts[0].Equals("help", System.StringComparison.OrdinalIgnoreCase))
                {
                    BeetleUtils.SendChatMessage("Quill commands:");
                    foreach (var command in commands.Values)
                        BeetleUtils.SendChatMessage($"{command.Name} - {command.Description}");
                    // This continue still runs the finally block, so ExecutingClientId is reset
                    // after help as well.
                    continue;
                }
                if (commands.TryGetValue(parts[0], out var cmd))
                {
                    // A command with no registered permission is allowed for everyone; a refusal
                    // is dropped without any chat reply.
                    if (permissions.TryGetValue(parts[0], out var allowed) && !allowed(sender))
                        continue;
                    // Only the arguments are lower-cased, since the name lookup ignores case
                    // anyway. In the example above, Give receives ["5", "apple"].
                    cmd.Execute(parts.Skip(1).Select(s => s.ToLowerInvariant()).ToArray(), player);
                }
                else
                    BeetleUtils.SendChatMessage($"Unknown command: {parts[0]}");
            }
            catch (System.Exception e)
            {
                LoggerInstance.Error(e);
                BeetleUtils.SendChatMessage("Command failed; see MelonLoader log.");
            }
            finally { ExecutingClientId = null; }
        }
    }

    /// <summary>
    /// A validator returns null to accept the arguments, or a message that Resolve shows as the
    /// rejection reason.
    /// </summary>
    public void RegisterValidator(string name, System.Func<string[], string> validator)
    {
        validators[name] = validator;
    }
    private void InitializePlus()
    {
        settingsPath = System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "ChatCommandsPlus", "settings.json");
        if (System.IO.File.Exists(settingsPath))
            try
            {
                Settings = PlusFiles.Read<BindingSettings>(settingsPath);
                // A file with no list, more than 100 bindings, or a null or oversized key or
                // command is treated as corrupt. Settings are then reset to defaults and a warning
                // is logged.
                if (Settings.Bindings == null || Settings.Bindings.Count > 100 || Settings.Bindings.Any(b =>
                        b == null || b.Command == null || b.Command.Length > 256 || b.Key == null || b.Key.Length > 40))
                    throw new System.IO.InvalidDataException("Invalid binding list.");
            }
            catch (System.Exception exception)
            {
                LoggerInstance.Warning(exception.Message);
                Settings = new BindingSettings();
            }
        // An invalid menu key, or one that clashes with another key in the "chat" scope, is
        // replaced with the first free key from the listed candidates.
        if (!PlusInput.Valid(Settings.MenuKey, out _) || PlusInput.Conflict(Settings.MenuKey, "chat") != null)
            Settings.MenuKey = PlusInput.FreeMenuKey("chat", "F5", "Ctrl+F5", "Shift+F5", "Ctrl+Shift+F5");
        PlusInput.MenuKeys["chat"] = Settings.MenuKey;
        menuEdit = Settings.MenuKey;
        // Closing the panel also ends key capture, so a later key press is not taken as a new
        // binding key.
        Panel.Closed = () => capture = false;
    }

    /// <summary>
    /// Returns true with an action that runs the command directly. On failure it returns false and
    /// detail holds the parse error, the list of registered names, or the validator's message.
    /// </summary>
    private bool Resolve(string text, out System.Action action, out string detail)
    {
        action = null;
        if (!CommandSpec.Parse(text, out var spec, out detail))
            return false;
        if (!commands.TryGetValue(spec.Name, out var handler))
        {
            detail = "Unknown command. Registered: " + string.Join(", ", commands.Keys);
            return false;
        }
        if (validators.TryGetValue(spec.Name, out var validate) && validate(spec.Args) is string rule)
        {
            detail = rule;
            return false;
        }
        detail = $"{handler.Name} — {handler.Description}";
        // The closure keeps the handler and the parsed arguments, so a cached action always reruns
        // with the same arguments.
        action = () => ExecuteDirect(handler, spec.Args);
        return true;
    }

    public bool ExecuteTextSilently(string text)
    {
        if (!Resolve(text, out var action, out var detail)) { status = detail; return false; }
        action(); return true;
    }
    private void ExecuteDirect(ChatCommand handler, string[] args)
    {
        // Status text is the only feedback here, because without host rights there is no chat
        // message to send.
        if (!BeetleUtils.IsHost()) { status = "Host a match before using command shortcuts."; return; }
        var actor = BeetleUtils.GetLocalBeetle();
        // Without a local beetle the call returns silently and status keeps its previous text.
        if (actor == null) return;
        // The previous client id and silent flag are saved and restored in the finally block, so a
        // direct run nested inside another command leaves the outer state intact.
        var priorClient = ExecutingClientId; var priorSilent = SilentExecution;
        Feedback = "";
        // Status shows the last chat message the command produced, or "Activated: name" when it
        // produced none.
        try { ExecutingClientId = actor.OwnerClientId; SilentExecution = true; handler.Execute(args, BeetleUtils.GetPlayerName(actor)); status = string.IsNullOrEmpty(Feedback) ? $"Activated: {handler.Name}" : Feedback; }
        catch (System.Exception exception) { status = exception.Message; LoggerInstance.Error(exception); }
        finally { SilentExecution = priorSilent; ExecutingClientId = priorClient; }
    }
    private void SaveSettings() => PlusFiles.Write(settingsPath, Settings);
    private void TickPlus()
    {
        Panel.Tick();
        // Queued binding actions are discarded rather than delayed while the user is typing or a
        // panel is open, so they cannot fire later by surprise.
        if (PlusInput.Typing || PlusPanel.Active != null)
            localQueue.Clear();
        else
            while (localQueue.Count > 0) localQueue.Dequeue()();
        // While capturing a key with the panel open, the captured text becomes the key field and
        // no menu key or binding reacts.
        if (capture && Panel.Visible)
        {
            if (PlusInput.Captured() is string text) { keyText = text; capture = false; }
            return;
        }
        if (PlusInput.Typing) return;
        // Recording the frame keeps PumpGui from toggling the panel a second time in the same
        // frame.
        if (PlusInput.Pressed(Settings.MenuKey)) { Panel.Toggle(); menuFrame = Time.frameCount; return; }
        if (PlusPanel.Active != null) return;
        foreach (var binding in Settings.Bindings)
        {
            if (!binding.Enabled || !PlusInput.Pressed(binding.Key) || PlusInput.Conflict(binding.Key, "binding") != null) continue;
            // A binding that fails to resolve is not cached, so it is resolved again on its next
            // press and status shows the current reason.
            if (!resolved.TryGetValue(binding, out var action) && !Resolve(binding.Command, out action, out var reason))
            { status = reason; continue; }
            resolved[binding] = action; Fire(binding.Key, action);
        }
    }

    public override void OnGUI()
    {
        try
        {
            // A GUI exception closes the panel and shows the error in status, so a failing draw
            // does not repeat every frame.
            PumpGui();
            Panel.Draw(Settings.MenuKey, DrawPlus);
        }
        catch (System.Exception exception) { status = "Menu error: " + exception.Message; Panel.Close(); LoggerInstance.Error(exception); }
    }
    private void Fire(string key, System.Action action)
    {
        // Ignore a repeat of the same key within 150 ms.
        if (activated.TryGetValue(key, out var time) && Time.unscaledTime - time < .15f) return;
        // Example: a key fires at 10.00 s; a repeat at 10.10 s is ignored and one at 10.20 s runs.
        // This also keeps TickPlus and PumpGui from both firing the same press.
        activated[key] = Time.unscaledTime;
        action();
    }
    private void PumpGui()
    {
        var e = Event.current;
        if (e.type == EventType.KeyUp) { heldGui.Remove(e.keyCode); return; }
        // Add returns false if the key is already held, so OS key-repeat KeyDown events are
        // ignored until KeyUp.
        if (e.type != EventType.KeyDown || !heldGui.Add(e.keyCode)) return;
        // The combination is built from the key and the Ctrl, Alt and Shift flags; only a
        // combination that PlusInput accepts ends the capture.
        if (capture && Panel.Visible && PlusInput.Valid(new Shortcut(PlusInput.GuiKeyName(e.keyCode), e.control, e.alt, e.shift).ToString(), out _))
        { keyText = new Shortcut(PlusInput.GuiKeyName(e.keyCode), e.control, e.alt, e.shift).ToString(); capture = false; e.Use(); return; }
        if (PlusInput.Typing) return;
        if (PlusInput.EventPressed(Settings.MenuKey))
        { if (menuFrame != Time.frameCount) { Panel.Toggle(); menuFrame = Time.frameCount; } e.Use(); return; }
        if (PlusPanel.Active != null) return;
        foreach (var binding in Settings.Bindings.Where(b => b.Enabled))
        {
            if (!PlusInput.EventPressed(binding.Key) || PlusInput.Conflict(binding.Key, "binding") != null) continue;
            if (!resolved.TryGetValue(binding, out var action) && !Resolve(binding.Command, out action, out var reason))
            { status = reason; return; }
            resolved[binding] = action;
            // Run the binding from the next Update rather than from the IMGUI callback.
            localQueue.Enqueue(() => Fire(binding.Key, action));
            e.Use(); return;
        }
    }

    public override void OnDeinitializeMelon() => Panel.Close();
    private void DrawPlus(Rect r)
    {
        float y = r.y;
        Panel.Label(new Rect(r.x, y, r.width, 25), "Bind a registered action directly • no chat message • inactive while typing", true);
        y += 32;
        Panel.Label(new Rect(r.x, y, 90, 34), "Command");
        commandText = Panel.Edit(new Rect(r.x + 95, y, r.width - 95, 34), "command", commandText, 160);
        y += 41;
        // Resolving on every draw keeps the preview line up to date while typing; ok also gates
        // the Add button below.
        var ok = Resolve(commandText, out _, out var detail);
        Panel.Label(new Rect(r.x, y, r.width, 40), detail, true);
        y += 47;
        keyText = Panel.Edit(new Rect(r.x, y, 160, 34), "key", keyText, 40);
        if (Panel.Button(new Rect(r.x + 170, y, 150, 34), capture ? "Press a key…" : "Capture key")) capture = true;
        if (Panel.Button(new Rect(r.x + 330, y, 160, 34), "Add binding"))
        {
            try
            {
                if (!ok) throw new System.InvalidOperationException(detail);
                var key = PlusInput.Normalize(keyText);
                // A new key is checked against the existing bindings before it is added, so two
                // bindings cannot share a key.
                if (PlusInput.Conflict(key, "binding", Settings.Bindings) is string conflict)
                    throw new System.InvalidOperationException(conflict);
                var binding = new CommandBinding { Key = key, Command = commandText.Trim() };
                Settings.Bindings.Add(binding);
                // The command was just validated through ok, so its action can be cached at once.
                Resolve(binding.Command, out var action, out _);
                resolved[binding] = action; SaveSettings();
                status = $"Bound {key} to {binding.Command}";
            }
            catch (System.Exception exception) { status = exception.Message; }
        }
        y += 48;
        Panel.Label(new Rect(r.x, y, r.width, 26), "YOUR KEYBINDS");
        y += 33;
        // rows is the number of 48-pixel rows that fit above the 125-pixel footer, and pages
        // rounds up. For example, 413 pixels of space gives (413-125)/48 = 6 rows, and 13 bindings
        // give (13+5)/6 = 3 pages.
        int rows = System.Math.Max(1, (int)((r.yMax - y - 125) / 48)),
            pages = System.Math.Max(1, (Settings.Bindings.Count + rows - 1) / rows);
        // The page index is clamped again each draw, because removing bindings can reduce the page
        // count.
        page = System.Math.Clamp(page, 0, pages - 1);
        // The page is copied to an array, so removing a binding inside the loop does not change
        // the collection being enumerated.
        foreach (var binding in Settings.Bindings.Skip(page * rows).Take(rows).ToArray())
        {
            Panel.Row(new Rect(r.x, y, r.width, 41));
            Panel.Label(new Rect(r.x + 10, y, 115, 41), binding.Key);
            Panel.Label(new Rect(r.x + 125, y, r.width - 335, 41), binding.Command);
            if (Panel.Button(new Rect(r.x + r.width - 195, y + 5, 90, 31), binding.Enabled ? "Enabled" : "Disabled"))
            {
                // Only enabling checks for a conflict, passing the binding itself as the last
                // argument; disabling is always allowed.
                var reason = binding.Enabled ? null
                    : PlusInput.Conflict(binding.Key, "binding", Settings.Bindings, binding);
                if (reason != null) status = reason;
                else { binding.Enabled = !binding.Enabled; SaveSettings(); }
            }
            if (Panel.Button(new Rect(r.x + r.width - 95, y + 5, 85, 31), "Remove")) { Settings.Bindings.Remove(binding); resolved.Remove(binding); SaveSettings(); }
            y += 48;
        }
        if (Settings.Bindings.Count == 0) Panel.Label(new Rect(r.x, y, r.width, 34), "No bindings yet.", true);
        // The pager and menu key row sit at fixed offsets from the bottom, whatever the number of
        // rows drawn.
        y = r.yMax - 113;
        if (Panel.Button(new Rect(r.x, y, 70, 31), "‹")) page = System.Math.Max(0, page - 1);
        Panel.Label(new Rect(r.x + 80, y, 100, 31), $"{page + 1} / {pages}", true);
        if (Panel.Button(new Rect(r.x + 180, y, 70, 31), "›")) page = System.Math.Min(pages - 1, page + 1);
        y += 39;
        Panel.Label(new Rect(r.x, y, 100, 32), "Menu key");
        menuEdit = Panel.Edit(new Rect(r.x + 105, y, 180, 32), "menukey", menuEdit, 40);
        if (Panel.Button(new Rect(r.x + 295, y, 115, 32), "Change key"))
        {
            try
            {
                var key = PlusInput.Normalize(menuEdit);
                // The new menu key is checked in the "chat" scope against the bindings before it
                // replaces the old one in the settings and PlusInput.MenuKeys.
                if (PlusInput.Conflict(key, "chat", Settings.Bindings) is string conflict)
                    throw new System.InvalidOperationException(conflict);
                Settings.MenuKey = key; PlusInput.MenuKeys["chat"] = key; SaveSettings(); status = "Menu key updated.";
            }
            catch (System.Exception exception) { status = exception.Message; }
        }
        Panel.Label(new Rect(r.x, r.yMax - 31, r.width, 31), status, true);
    }
    [HarmonyPatch(typeof(ChatPanel), nameof(ChatPanel.SendChatMessage_ServerRpc))]
    private static class ReceiveChat
    {
        private static void Prefix(ChatPanel __instance, FixedString128Bytes message, RpcParams rpcParams)
        {
            // Queue '!' commands only when the RPC executes on the server. The prefix never
            // suppresses or replaces the original body.
            if (!__instance.IsServer || __instance.__rpc_exec_stage != NetworkBehaviour.__RpcExecStage.Server) return;
            // The text is trimmed before the '!' check, so leading spaces do not stop a command
            // from being queued.
            var text = message.ToString().Trim();
            if (text.StartsWith('!')) Instance?.pending.Enqueue((text, rpcParams.Receive.SenderClientId));
        }
    }
    // During silent execution, chat output is kept as feedback instead of being sent; otherwise the
    // original method runs unchanged.
    [HarmonyPatch(typeof(ChatPanel), nameof(ChatPanel.SendChatMessage), typeof(string))]
    private static class SilentChatOne
    {
        /// <summary>
        /// Returning false skips the original SendChatMessage; returning true lets it run as
        /// normal.
        /// </summary>
        private static bool Prefix(string message)
        { if (SilentExecution) { Feedback = message; return false; } return true; }
    }
    [HarmonyPatch(typeof(ChatPanel), nameof(ChatPanel.SendChatMessage), typeof(string), typeof(bool))]
    private static class SilentChatTwo
    {
        private static bool Prefix(string message)
        { if (SilentExecution) { Feedback = message; return false; } return true; }
    }
}
