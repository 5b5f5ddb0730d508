// Stand-in for the game's own types (its Il2Cpp interop assembly): one plain member for each thing the
// mod asks of the game, and a chat panel that prints each line as the game's chat would show it.
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Netcode;

namespace Il2Cpp
{
    /// <summary>A player's actor, human or bot.</summary>
    public class Beetle : NetworkBehaviour
    {
        public string playerName;
        public bool isBot;
    }

    public static class LobbyManager
    {
        public static bool IsCustomLobby;
    }

    public class ChatPanel : NetworkBehaviour
    {
        /// <summary>True while the player types into the game's chat input.</summary>
        public bool isTyping;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChatMessage(string message) => System.Console.WriteLine($"[chat] {message}");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChatMessage(string message, bool local) => System.Console.WriteLine($"[chat] {message}");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendChatMessage_ServerRpc(FixedString128Bytes message, RpcParams rpcParams)
        {
            if (__rpc_exec_stage == __RpcExecStage.Server)
                System.Console.WriteLine($"[chat] client {rpcParams.Receive.SenderClientId}: {message}");
        }

        /// <summary>Netcode's part: a client's message reaches the server's RPC in the server stage.</summary>
        public void DeliverServerRpc(ulong sender, string message)
        {
            __rpc_exec_stage = __RpcExecStage.Server;
            try { SendChatMessage_ServerRpc(message, new RpcParams { Receive = { SenderClientId = sender } }); }
            finally { __rpc_exec_stage = __RpcExecStage.None; }
        }
    }
}
