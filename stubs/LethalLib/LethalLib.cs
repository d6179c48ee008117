// Stand-in for the LethalLib library: its plug-in, network prefab and enemy registration, since the real library needs the game.
using System;
using System.Collections.Generic;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "0.16.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake() => Logger.LogInfo("LethalLib loaded: network prefabs and enemy registration ready.");
    }
}

namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();

        // A NetworkManager that wakes later gets every prefab registered so far.
        static NetworkPrefabs()
        {
            NetworkManager.OnInstantiated += nm => { foreach (var p in prefabs) if (p != null) nm.AddNetworkPrefab(p); };
        }

        public static GameObject CreateNetworkPrefab(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>();
            UnityEngine.Object.DontDestroyOnLoad(go);
            RegisterNetworkPrefab(go);
            return go;
        }

        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefabs.Contains(prefab)) return;
            prefabs.Add(prefab);
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.AddNetworkPrefab(prefab);
        }
    }

    public static class Levels
    {
        [Flags]
        public enum LevelTypes
        {
            None = 0,
            ExperimentationLevel = 1 << 0, AssuranceLevel = 1 << 1, VowLevel = 1 << 2, OffenseLevel = 1 << 3,
            MarchLevel = 1 << 4, RendLevel = 1 << 5, DineLevel = 1 << 6, TitanLevel = 1 << 7,
            AdamanceLevel = 1 << 8, ArtificeLevel = 1 << 9, EmbrionLevel = 1 << 10,
            Vanilla = (1 << 11) - 1,
            Modded = 1 << 11,
            All = ~0
        }
    }

    public static class Enemies
    {
        public enum SpawnType { Default, Daytime, Outside }

        public class SpawnableEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
            public SpawnType spawnType;
            public TerminalNode terminalNode;
            public TerminalKeyword infoKeyword;
        }

        // Every registered enemy with its bestiary entry; placing them on levels is left to the caller.
        public static List<SpawnableEnemy> spawnableEnemies = new List<SpawnableEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags, SpawnType spawnType,
            TerminalNode infoNode = null, TerminalKeyword infoKeyword = null)
        {
            if (enemy == null) throw new ArgumentNullException(nameof(enemy));
            if (spawnableEnemies.Exists(e => e.enemy == enemy)) return;
            spawnableEnemies.Add(new SpawnableEnemy
            {
                enemy = enemy, rarity = rarity, spawnLevels = levelFlags, spawnType = spawnType,
                terminalNode = infoNode, infoKeyword = infoKeyword
            });
        }
    }
}
