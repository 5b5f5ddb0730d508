using System.Linq;

namespace ChatCommands.Commands;

/// <summary>Command text parsed as the chat path parses a message.</summary>
public class CommandSpec
{
    public string Name;
    public string[] Args;

    /// <summary>Drops a leading '!', splits on any whitespace and lowercases the arguments.</summary>
    public static bool Parse(string text, out CommandSpec spec, out string detail)
    {
        text = text?.Trim() ?? "";
        var parts = (text.StartsWith('!') ? text[1..] : text).Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        spec = parts.Length == 0 ? null
            : new CommandSpec { Name = parts[0], Args = parts.Skip(1).Select(s => s.ToLowerInvariant()).ToArray() };
        detail = spec == null ? "Type a command name and its arguments." : null;
        return spec != null;
    }
}
