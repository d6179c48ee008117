using System;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MobPack.Core
{
    internal class MobSpec
    {
        public string id, enemyName, model;
        public int hp = 3, maxCount = 1;
        public float power = 1f;
        public string keyword, scanHeader, scanSub, bestiary;
        public bool outside;
        public Vector3 hitCenter, hitSize;
        public Vector3 scanPos;
        public float agentRadius = 0.5f, agentHeight = 2f, speed = 3.5f, angular = 240f, accel = 10f;
        public float aiInterval = 0.2f, audioMax = 40f, voiceMax = 40f;
    }

    /// <summary>
    /// One place for everything that must never descend into the scene root: every runtime mob
    /// copy and every prop mesh we attach. Game teardown (moon change, ship leave, return) destroys
    /// whatever is parented to the scene — a mob left behind dies with it without going through
    /// despawn. Clean every listed mob, locker and loose object on each teardown.
    /// </summary>
    internal static class MobCleanup
    {
        internal static readonly HashSet<MobAI> Mobs = new HashSet<MobAI>();
        internal static readonly HashSet<GameObject> Loose = new HashSet<GameObject>();

        internal static void Init()
        {
            // Patches and scene hooks are installed only once.
            if (inited) return;
            inited = true;
            new Harmony("alravio.mobpack.cleanup").PatchAll(typeof(MobCleanup));
            // Cleans on every unload except the listed scenes, and again on loading the main menu
            // or company building.
            SceneManager.sceneUnloaded += s => { if (s.name != "SampleSceneRelay" && s.name != "MainMenu" && s.name != "InitScene" && s.name != "InitSceneLaunchOptions") CleanAll("scene unloaded: " + s.name); };
            SceneManager.sceneLoaded += (s, m) => { if (s.name == "MainMenu" || s.name == "CompanyBuilding") CleanAll("scene loaded: " + s.name); };
        }
        static bool inited;

        /// <summary>Clears the hide flags on the object and all its children.</summary>
        internal static void Normalize(GameObject go)
        {
            if (go == null) return;
            // Inactive children are included.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.hideFlags = HideFlags.None;
        }

        internal static void TrackLoose(GameObject go)
        {
            if (go == null) return;
            Normalize(go);
            Loose.Add(go);
            // an unparented prop moves into the current level's scene
            try
            {
                var lvl = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
                // Only root objects are moved. A parented prop already goes with its parent. If
                // the scene is invalid or not loaded, the object stays where it is.
                if (go.transform.parent == null && lvl != null && !string.IsNullOrEmpty(lvl.sceneName))
                {
                    var sc = SceneManager.GetSceneByName(lvl.sceneName);
                    if (sc.IsValid() && sc.isLoaded && go.scene != sc) SceneManager.MoveGameObjectToScene(go, sc);
                }
            }
            catch { }
        }

        internal static void CleanAll(string why)
        {
            int m = 0, l = 0;
            // Iterates over a copy because OnDestroy removes entries from Mobs.
            foreach (var r in new List<MobAI>(Mobs))
            {
                if (r == null) continue;
                m++;
                try
                {
                    r.FreeVictimLocal();
                    var no = r.NetworkObject;
                    var nm = NetworkManager.Singleton;
                    if (no != null && no.IsSpawned)
                    {
                        // A client only hides its copy and leaves the despawn to the server.
                        if (nm != null && nm.IsServer) no.Despawn();
                        else r.HideLocal(); // client-spawned copy: hide now, the server's despawn follows
                    }
                    else UnityEngine.Object.Destroy(r.gameObject);
                }
                catch { try { UnityEngine.Object.Destroy(r.gameObject); } catch { } }
            }
            // decoy lockers are not MobAI, so they are handled here.
            // Despawn on the server, hide locally otherwise.
            int de = 0;
            foreach (var d in new List<MobPack.Mobs.DecoyLocker>(MobPack.Mobs.DecoyLocker.All))
            {
                if (d == null) continue;
                de++;
                try
                {
                    var no = d.NetworkObject;
                    var nm = NetworkManager.Singleton;
                    if (no != null && no.IsSpawned) { if (nm != null && nm.IsServer) no.Despawn(); else d.HideLocal(); }
                    else UnityEngine.Object.Destroy(d.gameObject);
                }
                catch { try { UnityEngine.Object.Destroy(d.gameObject); } catch { } }
            }
            // Prunes entries whose objects are already gone.
            MobPack.Mobs.DecoyLocker.All.RemoveWhere(d => d == null);
            // The mob count in the log includes lockers.
            m += de;
            foreach (var go in new List<GameObject>(Loose))
            {
                if (go == null) continue;
                l++;
                UnityEngine.Object.Destroy(go);
            }
            // Every loose entry is dropped, including destroyed ones.
            Loose.Clear();
            try { Horror.ClearJams(); } catch { }
            Mobs.RemoveWhere(r => r == null);
            // Logs only when something was cleaned.
            if (m + l > 0) Plugin.Log.LogInfo($"[MobPack] cleanup ({why}): {m} mob(s)/locker(s) ({de} decoy), {l} loose object(s).");
        }

        // clean up at every round end, ship reset and disconnect
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft)), HarmonyPostfix] static void ShipHasLeft() => CleanAll("ship has left");
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.UnloadSceneObjectsEarly)), HarmonyPostfix] static void UnloadEarly() => CleanAll("UnloadSceneObjectsEarly");
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound)), HarmonyPostfix] static void DespawnProps() => CleanAll("DespawnPropsAtEndOfRound");
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip)), HarmonyPostfix] static void ResetShip() => CleanAll("ResetShip");
        /// <summary>
        /// As a prefix, cleanup runs before the disconnect tears the session down, so the server
        /// check still holds.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect)), HarmonyPrefix] static void Disconnect() => CleanAll("disconnect");
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnLocalDisconnect)), HarmonyPrefix] static void LocalDisconnect() => CleanAll("local disconnect");
    }
}
