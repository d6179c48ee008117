// Stand-in for Unity Netcode for GameObjects: the NetworkManager, run as host in this one process since no network exists here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: InternalsVisibleTo("MobPack")]
[assembly: InternalsVisibleTo("Assembly-CSharp")]

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        // Raised when a NetworkManager wakes, so libraries can register their prefabs with it.
        public static event Action<NetworkManager> OnInstantiated;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId => ServerClientId;

        [NonSerialized] public readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        [NonSerialized] internal readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();
        [NonSerialized] internal ulong nextObjectId = 1;

        void Awake()
        {
            if (Singleton == null) Singleton = this;
            OnInstantiated?.Invoke(this);
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null)
                throw new ArgumentException($"Network prefab {prefab.name} has no NetworkObject.");
            if (!NetworkPrefabs.Contains(prefab)) NetworkPrefabs.Add(prefab);
        }

        /// <summary>
        /// In this stub, starting the host only sets the four state flags and makes this manager
        /// the Singleton. Unity's StartHost also starts the network transport, and it can fail
        /// there.
        /// </summary>
        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("[Netcode] Cannot start host while an instance is already running."); return false; }
            Singleton = this;
            IsServer = IsHost = IsClient = IsListening = true;
            return true;
        }

        // As host: every spawned object is despawned and destroyed, then the session ends.
        public void Shutdown()
        {
            if (!IsListening) return;
            foreach (var no in new List<NetworkObject>(spawned.Values))
                if (no != null && no.IsSpawned) no.Despawn(true);
            spawned.Clear();
            IsServer = IsHost = IsClient = IsListening = false;
        }

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }
    }
}
