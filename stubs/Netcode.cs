// Stand-in for Unity's Netcode for GameObjects and Unity.Collections: no network runs here; the host
// sets who is server, host and owner, and delivers a client's RPC in the server stage.
namespace Unity.Collections
{
    public struct FixedString128Bytes
    {
        private readonly string value;
        public FixedString128Bytes(string source) => value = source;
        public static implicit operator FixedString128Bytes(string source) => new(source);
        public override string ToString() => value ?? "";
    }
}

namespace Unity.Netcode
{
    public class NetworkManager : UnityEngine.MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsHost { get; set; }
        public ulong LocalClientId { get; set; }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public enum __RpcExecStage { None = 0, Server = 1, Client = 2 }
        public __RpcExecStage __rpc_exec_stage;
        public bool IsServer { get; set; }
        public bool IsLocalPlayer { get; set; }
        public ulong OwnerClientId { get; set; }
    }

    public struct RpcReceiveParams { public ulong SenderClientId; }
    public struct RpcParams { public RpcReceiveParams Receive; }
}
