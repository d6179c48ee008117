using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MobPack.Mobs;
using Unity.Netcode;
using UnityEngine;

namespace MobPack.Core
{
    /// <summary>
    /// Per-moon spawning: each registered mob's entry goes into the level's indoor or outdoor list
    /// before the level loads, and SpawnOnLanding puts one of each mob under test on the map.
    /// </summary>
    internal static class MobSpawns
    {
        internal class Entry
        {
            public EnemyType type;
            public int rarity;
            public string moons = "All";
            /// <summary>Outdoor list only; both = indoor and outdoor lists.</summary>
            public bool outside, both;
        }

        internal static readonly List<Entry> Entries = new List<Entry>();
        internal static bool TestSpawn;
        // Spec ids without spaces, lower case. Empty = every mob.
        private static readonly HashSet<string> testList = new HashSet<string>();
        private static bool inited;

        private static string Norm(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        internal static void SetTestList(string csv)
        {
            testList.Clear();
            foreach (string n in (csv ?? "").Split(','))
                if (Norm(n).Length > 0) testList.Add(Norm(n));
        }

        private static bool Listed(string id) => testList.Count == 0 || testList.Contains(Norm(id));

        /// <summary>The spec id from the type name "MobPack_&lt;id&gt;" that MobFactory gives.</summary>
        private static bool UnderTest(Entry e)
        {
            string n = e.type != null ? e.type.name ?? "" : "";
            return TestSpawn && Listed(n.StartsWith("MobPack_") ? n.Substring(8) : n);
        }

        /// <summary>Test spawning covers the decoy lockers when it covers the Mimic Locker.</summary>
        internal static bool TestDecoys => TestSpawn && Listed("MimicLocker");

        /// <summary>"All", planet-name fragments (any case), comma separated; "!" excludes. A level without enemies never matches.</summary>
        internal static bool MoonMatches(SelectableLevel level, string moons)
        {
            if (level == null || !level.spawnEnemiesAndScrap) return false;
            string name = (level.PlanetName ?? "").ToLowerInvariant();
            bool match = false;
            foreach (string raw in (moons ?? "").Split(','))
            {
                string t = raw.Trim().ToLowerInvariant();
                if (t.Length == 0) continue;
                // An exclusion wins over anything else in the list.
                if (t.StartsWith("!")) { t = t.Substring(1).Trim(); if (t.Length > 0 && name.Contains(t)) return false; }
                else if (t == "all" || name.Contains(t)) match = true;
            }
            return match;
        }

        internal static void Init()
        {
            if (inited) return;
            inited = true;
            new Harmony("alravio.mobpack.spawns").PatchAll(typeof(MobSpawns));
        }

        // Before the level loads: our entries into its lists, replacing the previous round's.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel)), HarmonyPrefix]
        static void LoadNewLevel(SelectableLevel newLevel)
        {
            try { Fill(newLevel); }
            catch (Exception e) { Plugin.Log.LogError("[MobPack] spawn lists failed: " + e); }
        }

        private static void Fill(SelectableLevel level)
        {
            if (level == null) return;
            if (level.Enemies == null) level.Enemies = new List<SpawnableEnemyWithRarity>();
            if (level.OutsideEnemies == null) level.OutsideEnemies = new List<SpawnableEnemyWithRarity>();
            var ours = new HashSet<EnemyType>(Entries.Select(e => e.type).Where(t => t != null));
            level.Enemies.RemoveAll(s => s != null && ours.Contains(s.enemyType));
            level.OutsideEnemies.RemoveAll(s => s != null && ours.Contains(s.enemyType));
            int inside = 0, outside = 0;
            foreach (var e in Entries)
            {
                // Rarity 0 never spawns; a mob under test gets a weight of at least 100.
                if (e.type == null || e.rarity <= 0 || !MoonMatches(level, e.moons)) continue;
                int r = UnderTest(e) ? Mathf.Max(e.rarity, 100) : e.rarity;
                if (e.both || !e.outside) { level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = e.type, rarity = r }); inside++; }
                if (e.both || e.outside) { level.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = e.type, rarity = r }); outside++; }
            }
            if (inside + outside > 0) Plugin.Log.LogInfo($"[MobPack] {level.PlanetName}: {inside} indoor, {outside} outdoor spawn entries.");
        }

        // After the level is generated: the server spawns the mobs under test and the decoy lockers.
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc)), HarmonyPostfix]
        static void FinishGenerating(RoundManager __instance)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsServer) return;
                if (TestSpawn) SpawnTests(__instance);
                DecoyLocker.TrySpawnForLevel(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError("[MobPack] landing spawns failed: " + e); }
        }

        // The postfix runs twice on a host (the ClientRpc is sent, then executed): one test spawn per landing.
        private static string lastTestKey;

        private static void SpawnTests(RoundManager rm)
        {
            var level = rm.currentLevel;
            var key = level?.levelID + ":" + StartOfRound.Instance.randomMapSeed;
            if (key == lastTestKey) return;
            lastTestKey = key;
            var vents = (rm.allEnemyVents ?? new EnemyVent[0]).Where(v => v != null && v.floorNode != null).ToArray();
            var nodes = (rm.outsideAINodes ?? new GameObject[0]).Where(o => o != null).ToArray();
            int vi = 0, oi = 0;
            foreach (var e in Entries)
            {
                if (e.type == null || !UnderTest(e) || !MoonMatches(level, e.moons)) continue;
                Vector3 pos;
                if (e.outside)
                {
                    if (nodes.Length == 0) { Plugin.Log.LogWarning($"[MobPack] test spawn: no outside nodes for {e.type.enemyName}."); continue; }
                    pos = nodes[oi++ % nodes.Length].transform.position;
                }
                else
                {
                    if (vents.Length == 0) { Plugin.Log.LogWarning($"[MobPack] test spawn: no vents for {e.type.enemyName}."); continue; }
                    pos = vents[vi++ % vents.Length].floorNode.position;
                }
                rm.SpawnEnemyGameObject(pos, 0f, -1, e.type);
                Plugin.Log.LogInfo($"[MobPack] test spawn: {e.type.enemyName} at {pos} ({(e.outside ? "outside" : "inside")}).");
            }
        }
    }
}
