// Every test drives the mod as the example host does: loaded through the MelonLoader stand-in with its
// Harmony patches, chat arriving at the game's server RPC, keys, clicks and typing one frame at a time.
using ChatCommands;
using ChatCommands.Commands;
using System;
using System.IO;
using Unity.Netcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ModTests : IDisposable
{
    private readonly string userData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly StringWriter output = new();
    private Main mod;

    /// <summary>
    /// Redirecting in the constructor captures output from loading too; xUnit builds a new instance
    /// for each test.
    /// </summary>
    public ModTests() => Console.SetOut(output);

    private string SettingsPath => Path.Combine(userData, "ChatCommandsPlus", "settings.json");

    /// <summary>
    /// Deinitializing first lets a second Start in the same test reload settings from disk as a
    /// restart would; given settings text is written to SettingsPath before loading.
    /// </summary>
    private Main Start(string settings = null)
    {
        mod?.OnDeinitializeMelon();
        if (settings != null) { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)); File.WriteAllText(SettingsPath, settings); }
        return mod = Host.Start(userData);
    }

    /// <summary>
    /// Clears earlier output, feeds each line to Host.Frame as one frame, and returns only what
    /// those frames printed.
    /// </summary>
    private string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (var line in lines) Host.Frame(line);
        return output.ToString();
    }

    public void Dispose()
    {
        mod?.OnDeinitializeMelon();
        // MenuKeys is static and outlives a test, so a key claimed here would otherwise conflict
        // in the next test.
        PlusInput.MenuKeys.Clear();
        if (Directory.Exists(userData)) Directory.Delete(userData, true);
    }

    [Fact]
    public void ChatCommandsRunForTheirSender()
    {
        Start();
        // Client 1 is the remote player and client 0 the host; the arguments come back lowercased.
        var text = Run("chat 1 !help", "chat 1 !ping A b", "chat 0 !ping");
        // ReplaceLineEndings keeps the multi-line help check independent of the platform's
        // newline.
        Assert.Contains("[chat] Quill commands:\n[chat] ping - Replies with your name and arguments.\n[chat] hostping - ", text.ReplaceLineEndings("\n"));
        Assert.Contains("[chat] pong RemotePlayer: a b", text);
        // Client 0 owns the bot too; the host's own player answers.
        Assert.Contains("[chat] pong HostPlayer: ", text);
    }

    [Fact]
    public void RefusedUnknownAndFailingCommands()
    {
        Start().RegisterCommand("boom", new ChatCommand("boom", "Fails.", (args, player) => throw new InvalidOperationException("kaboom"), 0));
        // hostping gives client 1 no reply but answers client 0, the host.
        Assert.DoesNotContain("pong", Run("chat 1 !hostping"));
        Assert.Contains("pong HostPlayer", Run("chat 0 !hostping"));
        Assert.Contains("[chat] Unknown command: nosuch", Run("chat 1 !nosuch"));
        var failed = Run("chat 1 !boom");
        Assert.Contains("[chat] Command failed; see MelonLoader log.", failed);
        Assert.Contains("kaboom", failed);
        // PING collides with the existing ping, so command names clash regardless of case.
        Assert.Throws<ArgumentException>(() => mod.RegisterCommand("PING", new ChatCommand("PING", "", (a, p) => { }, 0)));
    }

    [Fact]
    public void OnlyServerStageMessagesRunAndOnlyOnTheHost()
    {
        Start();
        // Called directly, the RPC runs outside the server stage, as it would on a client, and no
        // command runs.
        Host.Chat.SendChatMessage_ServerRpc("!ping client", new RpcParams());
        Assert.DoesNotContain("pong", Run(""));
        Host.Chat.DeliverServerRpc(1, "!ping late");
        // The message arrives in the server stage, but hosting stops before the next frame; no
        // pong appears even after hosting resumes.
        NetworkManager.Singleton.IsHost = false;
        Run("");
        NetworkManager.Singleton.IsHost = true;
        Assert.DoesNotContain("pong", Run(""));
    }

    [Fact]
    public void CommandPolicyRules()
    {
        Assert.True(CommandPolicy.Allows(false, 3, 0));
        Assert.True(CommandPolicy.Allows(true, 0, 0));
        Assert.False(CommandPolicy.Allows(true, 3, 0));
        // Arguments follow BeetleUtils.IsHost: is host, has a local player, is a custom lobby.
        // Hosting is required, then either a player or a custom lobby suffices.
        Assert.True(CommandPolicy.SessionAllowed(true, true, false));
        Assert.True(CommandPolicy.SessionAllowed(true, false, true));
        Assert.False(CommandPolicy.SessionAllowed(true, false, false));
        Assert.False(CommandPolicy.SessionAllowed(false, true, true));
        // Capacities from 2 to 32 pass, and the second value may not exceed the first, so (4, 5)
        // throws.
        CommandPolicy.ValidateCapacity(2, 2);
        CommandPolicy.ValidateCapacity(32, 5);
        Assert.Throws<InvalidOperationException>(() => CommandPolicy.ValidateCapacity(1, 0));
        Assert.Throws<InvalidOperationException>(() => CommandPolicy.ValidateCapacity(33, 0));
        Assert.Throws<InvalidOperationException>(() => CommandPolicy.ValidateCapacity(4, 5));
        string human = "human", bot = "bot", local = "local";
        // A human actor is returned as is; a bot sent by the local client (0 equals 0) falls back
        // to the local player; a bot from another client gives null.
        Assert.Same(human, CommandPolicy.HumanTarget(human, local, 1, 0, p => p != bot));
        Assert.Same(local, CommandPolicy.HumanTarget(bot, local, 0, 0, p => p != bot));
        Assert.Null(CommandPolicy.HumanTarget(bot, local, 1, 0, p => p != bot));
    }

    [Fact]
    public void PanelAddsAndSavesABinding()
    {
        Start();
        // F5 is the default menu key, so one key frame opens the panel.
        Assert.Contains("CHATCOMMANDS PLUS", Run("key F5"));
        Assert.Contains("ping — Replies with your name and arguments.", Run("type command ping hi"));
        Assert.Contains("Bound F6 to ping hi", Run("type key F6", "click Add binding"));
        // "a b c d" is four arguments, one over ping's limit.
        Assert.Contains("ping takes at most three arguments.", Run("type command ping a b c d", "type key F8", "click Add binding"));
        Assert.Contains("Unknown command.", Run("type command nosuch", "click Add binding"));
        Assert.Contains("'Ctrl+Nope' is not a key.", Run("type command ping", "type key Ctrl+Nope", "click Add binding"));
        Assert.Contains("F5 opens the chat menu.", Run("type key F5", "click Add binding"));
        // Lowercase f6 still matches the F6 binding, because keys compare as parsed shortcuts.
        Assert.Contains("F6 is already bound to ping hi.", Run("type key f6", "click Add binding"));
        // Capture key writes the next key pressed, with its held modifiers, into the key field.
        Assert.Contains("key=Ctrl+K", Run("click Capture key", "key Ctrl+K"));
        Assert.Contains("Menu key updated.", Run("type menukey F7", "click Change key"));
        // Restarting reloads from disk: the new menu key and the one accepted binding were saved,
        // and the rejected attempts left nothing.
        Start();
        Assert.Equal("F7", mod.Settings.MenuKey);
        Assert.Equal("ping hi", Assert.Single(mod.Settings.Bindings).Command);
    }

    [Fact]
    public void BindingFiresSilentlyOnceAPress()
    {
        Start("""{"Bindings":[{"Key":"F6","Command":"count x"},{"Key":"F5","Command":"count y"}],"MenuKey":"F5"}""");
        var runs = 0;
        mod.RegisterCommand("count", new ChatCommand("count", "Counts.", (args, player) => { runs++; BeetleUtils.BeetleUtils.SendChatMessage($"{player} {args[0]}"); }, 0));
        // F6 held across two consecutive frames runs the command once and prints nothing to chat;
        // after nine empty frames a new F6 runs it again.
        Assert.DoesNotContain("[chat]", Run("key F6", "key F6"));
        Assert.Equal(1, runs);
        Run("", "", "", "", "", "", "", "", "", "key F6");
        Assert.Equal(2, runs);
        // F5 is the menu key, so its binding is skipped; the status shows the last silent reply.
        Assert.Contains("HostPlayer x", Run("key F5"));
        Assert.Equal(2, runs);
        // Once the machine stops hosting, a silent run is refused with a status message instead of
        // running.
        NetworkManager.Singleton.IsHost = false;
        mod.ExecuteTextSilently("count z");
        Assert.Contains("Host a match before using command shortcuts.", Run(""));
        Assert.Equal(2, runs);
    }

    [Fact]
    public void KeyTextRules()
    {
        // Modifier order, case and spaces don't matter; output always lists Ctrl, Alt, Shift, then
        // the key.
        Assert.Equal("Ctrl+Alt+Shift+K", PlusInput.Normalize(" shift+alt + CTRL+k"));
        // A modifier alone, a modifier key as the main key, and an unknown modifier name are each
        // invalid.
        Assert.False(PlusInput.Valid("Ctrl", out _));
        Assert.False(PlusInput.Valid("Shift+LeftControl", out _));
        Assert.False(PlusInput.Valid("Meta+K", out _));
        Assert.Throws<InvalidOperationException>(() => PlusInput.Normalize("Ctrl+Nope"));
        PlusInput.MenuKeys["chat"] = "F5";
        PlusInput.MenuKeys["other"] = "Ctrl+F5";
        var on = new CommandBinding { Key = "F6", Command = "ping" };
        var off = new CommandBinding { Key = "F7", Command = "ping", Enabled = false };
        // An owner's own menu key is no conflict for that owner, and matching ignores case.
        Assert.Null(PlusInput.Conflict("f5", "chat"));
        Assert.NotNull(PlusInput.Conflict("f5", "binding"));
        Assert.NotNull(PlusInput.Conflict("ctrl+F5", "chat"));
        Assert.NotNull(PlusInput.Conflict("F6", "chat", new[] { on, off }));
        // The binding being edited is excluded, and a disabled binding such as F7 causes no
        // conflict.
        Assert.Null(PlusInput.Conflict("F6", "binding", new[] { on, off }, on));
        Assert.Null(PlusInput.Conflict("F7", "binding", new[] { on, off }));
        // F5 and Ctrl+F5 are taken by chat and other, so the first free candidate is Shift+F5.
        Assert.Equal("Shift+F5", PlusInput.FreeMenuKey("chat2", "F5", "Ctrl+F5", "Shift+F5"));
    }

    /// <summary>
    /// Malformed JSON, null bindings, a null command and a key that names no key each make loading
    /// warn and start with no bindings.
    /// </summary>
    [Theory]
    [InlineData("{broken")]
    [InlineData("""{"Bindings":null}""")]
    [InlineData("""{"Bindings":[{"Key":"F6","Command":null}]}""")]
    [InlineData("""{"Bindings":[{"Key":"F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6F6","Command":"ping"}]}""")]
    public void BrokenSettingsAreReplacedWithEmptyOnes(string settings)
    {
        Start(settings);
        Assert.Contains("[warning]", output.ToString());
        Assert.Empty(mod.Settings.Bindings);
    }

    [Fact]
    public void MenuKeyFallsBackToTheFirstFreeCandidate()
    {
        // Nope names no key, so the menu key becomes F5.
        Start("""{"Bindings":[],"MenuKey":"Nope"}""");
        Assert.Equal("F5", mod.Settings.MenuKey);
        // With F5 claimed by another owner, the saved F5 falls back to Ctrl+F5.
        PlusInput.MenuKeys["other"] = "F5";
        Start("""{"Bindings":[],"MenuKey":"F5"}""");
        Assert.Equal("Ctrl+F5", mod.Settings.MenuKey);
    }

    [Fact]
    public void CommandTextParsesAsChatDoes()
    {
        // Outer spaces and the '!' are dropped and a tab separates like a space; the name keeps
        // its case while the arguments are lowercased.
        Assert.True(CommandSpec.Parse("  !Ping  A\tb ", out var spec, out _));
        Assert.Equal("Ping", spec.Name);
        Assert.Equal(new[] { "a", "b" }, spec.Args);
        // A lone '!' leaves no name, so parsing fails with a hint.
        Assert.False(CommandSpec.Parse(" ! ", out _, out var detail));
        Assert.NotEmpty(detail);
    }
}
