namespace ChatCommands;

/// <summary>A key with the modifiers held with it, written as Ctrl+Alt+Shift+Key.</summary>
public record Shortcut(string Key, bool Control, bool Alt, bool Shift)
{
    public override string ToString() => (Control ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + Key;
}
