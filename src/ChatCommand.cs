/*
 * Holds a command's name, description, an execute callback that receives the arguments and the
 * player name, and an optional update callback; Update does nothing when no update callback was
 * given.
 */
namespace ChatCommands;

/// <summary>
/// Represents a registered chat command.
/// </summary>
public class ChatCommand
{
    public string Name;
    public string Description;
    private readonly System.Action<string[], string> _execute;
    private readonly System.Action _update;

    public ChatCommand(string name, string description, System.Action<string[], string> execute, int args, System.Action Update = null)
    {
        this.Name = name;
        this.Description = description;
        this._execute = execute;
        this._update = Update;
    }

    public void Execute(string[] args, string player)
    {
        _execute(args, player);
    }

    public void Update()
    {
        _update?.Invoke();
    }
}
