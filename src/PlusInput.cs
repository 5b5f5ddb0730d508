using Il2Cpp;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChatCommands;

/// <summary>Shortcut text, key state and key conflicts for the menu keys and bindings.</summary>
public static class PlusInput
{
    /// <summary>Each owner's menu key; "chat" is this mod's.</summary>
    public static readonly Dictionary<string, string> MenuKeys = new();
    private static readonly KeyCode[] modifiers =
        { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift, KeyCode.RightShift };
    private static readonly string[] modifierNames = { "Ctrl", "Alt", "Shift" };
    private static ChatPanel chat;
    private static bool chatLooked;

    /// <summary>Reads Ctrl+Alt+Shift+Key, any case; a modifier key alone or an unknown key name is invalid.</summary>
    public static bool Valid(string text, out Shortcut shortcut)
    {
        shortcut = null;
        var parts = (text ?? "").Split('+', System.StringSplitOptions.TrimEntries);
        var held = parts[..^1];
        var key = System.Enum.GetNames(typeof(KeyCode)).FirstOrDefault(n => n.Equals(parts[^1], System.StringComparison.OrdinalIgnoreCase));
        if (key == null || key == nameof(KeyCode.None) || modifiers.Contains(System.Enum.Parse<KeyCode>(key))
            || held.Any(m => !modifierNames.Contains(m, System.StringComparer.OrdinalIgnoreCase)))
            return false;
        bool Has(string m) => held.Contains(m, System.StringComparer.OrdinalIgnoreCase);
        shortcut = new Shortcut(key, Has("Ctrl"), Has("Alt"), Has("Shift"));
        return true;
    }

    public static string Normalize(string text) => Valid(text, out var shortcut) ? shortcut.ToString()
        : throw new System.InvalidOperationException($"'{text}' is not a key. Use a key name such as F6, with Ctrl+, Alt+ or Shift+ in front.");

    private static bool Same(string a, string b) => Valid(a, out var x) && Valid(b, out var y) && x == y;

    /// <summary>Why key can't be used by owner: another owner's menu key, or an enabled binding's key other than except.</summary>
    public static string Conflict(string key, string owner, IEnumerable<CommandBinding> bindings = null, CommandBinding except = null)
    {
        foreach (var (other, menuKey) in MenuKeys)
            if (other != owner && Same(key, menuKey))
                return $"{key} opens the {other} menu.";
        var bound = bindings?.FirstOrDefault(b => b != except && b.Enabled && Same(key, b.Key));
        return bound == null ? null : $"{key} is already bound to {bound.Command}.";
    }

    public static string FreeMenuKey(string owner, params string[] candidates) => candidates.FirstOrDefault(k => Conflict(k, owner) == null);

    private static Shortcut Held(KeyCode key) => new(GuiKeyName(key),
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
        Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt),
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));

    /// <summary>The key went down this frame with exactly its modifiers held.</summary>
    public static bool Pressed(string key) => Valid(key, out var shortcut)
        && System.Enum.Parse<KeyCode>(shortcut.Key) is var code && Input.GetKeyDown(code) && Held(code) == shortcut;

    public static bool EventPressed(string key) => Event.current.type == EventType.KeyDown && Valid(key, out var shortcut)
        && shortcut == new Shortcut(GuiKeyName(Event.current.keyCode), Event.current.control, Event.current.alt, Event.current.shift);

    /// <summary>The shortcut of the first non-modifier key pressed this frame, else null.</summary>
    public static string Captured() => System.Enum.GetValues<KeyCode>()
        .Where(k => k != KeyCode.None && !modifiers.Contains(k) && Input.GetKeyDown(k)).Select(k => Held(k).ToString()).FirstOrDefault();

    public static string GuiKeyName(KeyCode key) => key.ToString();

    /// <summary>A text field has the keyboard: the panel's own or the game's chat input.</summary>
    public static bool Typing
    {
        get
        {
            if (!chatLooked) { chat = Object.FindObjectOfType<ChatPanel>(); chatLooked = true; }
            return GUIUtility.keyboardControl != 0 || chat != null && chat.isTyping;
        }
    }

    public static void ResetSceneCache() => chatLooked = false;
}
