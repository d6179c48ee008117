// Stand-in for Unity Netcode for GameObjects: network variables, object references and message buffers of the one host process.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkVariable<T>
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);
        public OnValueChangedDelegate OnValueChanged;
        T value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            this.value = value;   // the host owns everything and is the server, so every write is allowed
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null) throw new ArgumentNullException(nameof(networkObject));
            if (!networkObject.IsSpawned) throw new ArgumentException($"{networkObject.name} must be spawned to be referenced.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            var nm = networkManager != null ? networkManager : NetworkManager.Singleton;
            if (nm == null || !nm.spawned.TryGetValue(NetworkObjectId, out var no) || no == null) return false;
            networkObject = no;
            return true;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject)
        {
            if (gameObject == null) throw new ArgumentNullException(nameof(gameObject));
            return new NetworkObjectReference(gameObject.GetComponent<NetworkObject>());
        }
        public static implicit operator NetworkObject(NetworkObjectReference reference) => reference.TryGet(out var no) ? no : null;
        public static implicit operator GameObject(NetworkObjectReference reference) => reference.TryGet(out var no) ? no.gameObject : null;
    }

    public struct FastBufferWriter : IDisposable
    {
        MemoryStream stream;
        /// <summary>
        /// Only a backing stream is held and nothing can be written to it, so ToArray always yields
        /// an empty array, unlike Netcode's writer with its WriteValue methods.
        /// </summary>
        public FastBufferWriter(int initialSize) { stream = new MemoryStream(initialSize); }
        public byte[] ToArray() => stream != null ? stream.ToArray() : Array.Empty<byte>();
        public void Dispose() { stream?.Dispose(); stream = null; }
    }

    public struct FastBufferReader
    {
        readonly byte[] data;
        public FastBufferReader(byte[] data) { this.data = data; }
    }
}
