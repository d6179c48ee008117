// Stand-in for Unity Netcode for GameObjects: NetworkBehaviour and its RPC plumbing, delivering to this host's own client since no network exists here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public delegate void RpcReceiveHandler(NetworkBehaviour behaviour, FastBufferReader reader, __RpcParams parameters);

    public enum __RpcExecStage { None, Send, Execute }
    public enum RpcDelivery { Reliable, Unreliable }
    public struct __RpcParams { }
    public struct ClientRpcParams { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute { public bool RequireOwnership { get; set; } = true; }
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] internal __RpcExecStage __rpc_exec_stage = __RpcExecStage.None;
        [NonSerialized] readonly Dictionary<uint, RpcReceiveHandler> rpcHandlers = new Dictionary<uint, RpcReceiveHandler>();
        [NonSerialized] NetworkObject netObject;

        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; netObject == null && t != null; t = t.parent) netObject = t.GetComponent<NetworkObject>();
                return netObject;
            }
        }
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { rpcHandlers.Clear(); }

        internal void InitializeNetworking()
        {
            rpcHandlers.Clear();
            __initializeVariables();
            __initializeRpcs();
        }

        protected virtual void __initializeVariables() { }
        protected virtual void __initializeRpcs() { }
        protected internal virtual string __getTypeName() => nameof(NetworkBehaviour);

        protected void __registerRpc(uint id, RpcReceiveHandler handler, string name)
        {
            rpcHandlers[id] = handler;
        }

        protected FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            // The writer has no write methods in this stub, so every client RPC reaches its
            // handler with an empty payload, unlike Netcode, which carries the serialized
            // arguments.
            return new FastBufferWriter(256);
        }

        // The only client is the host's own: the message is handed to its registered handler here.
        protected void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery)
        {
            var reader = new FastBufferReader(bufferWriter.ToArray());
            bufferWriter.Dispose();
            if (!IsSpawned) { Debug.LogError($"[Netcode] {__getTypeName()} sent client RPC {rpcMethodId} while not spawned."); return; }
            if (!IsClient) return;
            if (!rpcHandlers.TryGetValue(rpcMethodId, out var handler))
            {
                Debug.LogError($"[Netcode] {__getTypeName()} has no handler for RPC {rpcMethodId}.");
                return;
            }
            handler(this, reader, default);
        }
    }
}
