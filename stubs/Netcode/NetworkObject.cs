// Stand-in for Unity Netcode for GameObjects: NetworkObject spawning on the one host process, since no network exists here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        [NonSerialized] NetworkManager manager;
        public NetworkManager NetworkManager => manager != null ? manager : NetworkManager.Singleton;
        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; } = NetworkManager.ServerClientId;
        public bool DestroyWithScene { get; set; }
        public bool IsOwner => NetworkManager != null && NetworkManager.IsListening && OwnerClientId == NetworkManager.LocalClientId;

        List<NetworkBehaviour> Behaviours()
        {
            var list = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) list.Add(b);
            return list;
        }

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager.Singleton;
            // Both failures throw InvalidOperationException in this stub, unlike Netcode for
            // GameObjects, which throws its own NotListeningException and NotServerException, so a
            // catch for those types misses these.
            if (nm == null || !nm.IsListening) throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning.");
            if (!nm.IsServer) throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            if (IsSpawned) throw new InvalidOperationException($"{name} is already spawned.");
            manager = nm;
            DestroyWithScene = destroyWithScene;
            NetworkObjectId = nm.nextObjectId++;
            nm.spawned[NetworkObjectId] = this;
            IsSpawned = true;
            var bs = Behaviours();
            foreach (var b in bs) b.InitializeNetworking();
            foreach (var b in bs) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            // These also throw InvalidOperationException, unlike Netcode's own exception types.
            if (!IsSpawned) throw new InvalidOperationException($"{name} is not spawned.");
            if (!NetworkManager.IsServer) throw new InvalidOperationException("Only the server can despawn NetworkObjects.");
            Unspawn();
            if (destroy) Destroy(gameObject);
        }

        void Unspawn()
        {
            IsSpawned = false;
            manager.spawned.Remove(NetworkObjectId);
            foreach (var b in Behaviours())
            {
                try { b.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // A spawned object destroyed directly (scene unload, Destroy) is despawned first, as the host does.
        void OnDestroy()
        {
            if (IsSpawned) Unspawn();
        }
    }
}
