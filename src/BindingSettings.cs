using System.Collections.Generic;

namespace ChatCommands;

/// <summary>The keybind panel's saved state: its bindings and the key that opens it.</summary>
public class BindingSettings
{
    public List<CommandBinding> Bindings { get; set; } = new();
    public string MenuKey { get; set; } = "F5";
}

/// <summary>A key bound to command text; a class, so cached actions can be keyed by reference.</summary>
public class CommandBinding
{
    public string Key { get; set; }
    public string Command { get; set; }
    public bool Enabled { get; set; } = true;
}
