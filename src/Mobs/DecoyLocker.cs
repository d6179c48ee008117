/*
 * Places harmless locker props inside the facility each round and lets players open and close them
 * over the network, sometimes with scrap inside. Build creates the network prefab once.
 * TrySpawnForLevel runs on the server, ignores repeat calls for the same level and seed, and
 * starts SpawnRoutine. SpawnRoutine finds wall spots, spawns the lockers, initialises them, and
 * later fills some with scrap. When a player presses the trigger, a ServerRpc flips the shared
 * open flag, a ClientRpc plays the sound on every client, and each client's Update swings the door
 * toward the new state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MobPack.Mobs
{
    /// <summary>
    /// Spawn tuning read by the spawn routine: Chance is the probability that any lockers appear in
    /// a round, Min and Max bound the count, and ScrapChance and ScrapMaxValue control the
    /// contents.
    /// </summary>
    internal static class DecoySettings
    {
        internal static bool Enabled = true;
        internal static float Chance = 0.75f;
        internal static float ScrapChance = 1f;
        internal static int Min = 1, Max = 3, ScrapMaxValue = 60;
        internal static string Moons = "All";
    }

    /// <summary>Mimic but safe: interact to open/close like any storage locker, optionally holding scrap.</summary>
    public class DecoyLocker : NetworkBehaviour
    {
        internal static GameObject Prefab;
        internal static readonly HashSet<DecoyLocker> All = new HashSet<DecoyLocker>();
        public MobRig rig;
        public InteractTrigger trigger;
        public ScanNodeProperties scan;
        public AudioSource sfx;
        /// <summary>
        /// Only the server writes this flag, and every client reads it in Init and Update, so all
        /// clients agree on the door state.
        /// </summary>
        readonly NetworkVariable<bool> open = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Stays -1 until Init looks up the door part on the rig.
        /// </summary>
        int iDoor = -1;
        bool inited;
        /// <summary>
        /// The door's current shown angle in degrees, kept apart from the target so the door can
        /// swing over several frames instead of snapping.
        /// </summary>
        float door;

        /// <summary>
        /// Runs once to create the registered network prefab and fill Prefab, which the spawn
        /// routine needs before it can spawn anything.
        /// </summary>
        internal static void Build()
        {
            var go = NetworkPrefabs.CreateNetworkPrefab("MobPack_DecoyLocker");
            if (go.activeInHierarchy) go.transform.SetParent(MobFactory.Holder.transform, false);
            go.layer = MobFactory.EnemiesLayer;
            var rig = MobModels.Build("MimicLocker", go.transform, MobFactory.EnemiesLayer);
            LockerKit.BuildShell(go.transform, rig, out var trigger, out _, out _);
            var scan = MobFactory.MakeScan(go.transform, LockerKit.ScanPos, "Storage locker", "", 35);
            scan.nodeType = 0;
            var a = go.AddComponent<AudioSource>();
            a.playOnAwake = false; a.spatialBlend = 1f; a.dopplerLevel = 0f; a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 3f; a.maxDistance = 30f;
            var dl = go.AddComponent<DecoyLocker>();
            dl.rig = rig; dl.trigger = trigger; dl.scan = scan; dl.sfx = a;
            Prefab = go;
        }

        void Init()
        {
            // Init is reached from OnNetworkSpawn, Start and the spawn routine, so without this
            // guard the interact listener would be added more than once and one press would send
            // several toggles.
            if (inited) return;
            inited = true;
            MobCleanup.Normalize(gameObject);
            All.Add(this);
            try { rig.ApplyMaterials(); } catch (Exception ex) { Plugin.Log.LogError("MobPack decoy materials: " + ex); }
            LockerKit.ShowMouth(rig, false);
            rig.SetVisible(true);
            iDoor = rig.PartIndex("Door");
            if (trigger != null)
            {
                MobFactory.FixIcon(trigger);
                trigger.onInteract.AddListener(OnInteract);
                trigger.interactable = true;
            }
            try
            {
                var me = MobAI.LocalPlayer;
                if (me != null && me.itemAudio != null && sfx != null) sfx.outputAudioMixerGroup = me.itemAudio.outputAudioMixerGroup;
            }
            catch { }
            // Setting the door straight to the current state shows a locker that is already open
            // at its open angle, with no swing.
            door = open.Value ? LockerKit.OpenAngle : 0f;
            rig.Pose(iDoor, new Vector3(0f, -door, 0f));
        }

        public override void OnNetworkSpawn() { base.OnNetworkSpawn(); Init(); }
        void Start() => Init();

        void OnInteract(PlayerControllerB p)
        {
            if (p != null) ToggleServerRpc();
        }

        /// <summary>
        /// With RequireOwnership off, any client can toggle a locker that the server owns.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void ToggleServerRpc()
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            // The flag is flipped first, so the new value tells clients whether to play the creak
            // or the slam.
            open.Value = !open.Value;
            SoundClientRpc(open.Value);
        }

        [ClientRpc]
        void SoundClientRpc(bool opened)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) return;
            var c = MobAudio.Get(opened ? "locker_creak" : "locker_slam");
            if (c == null || sfx == null) return;
            sfx.pitch = opened ? UnityEngine.Random.Range(0.95f, 1.08f) : UnityEngine.Random.Range(1.15f, 1.3f);
            sfx.PlayOneShot(c, (opened ? 0.7f : 0.35f) * Plugin.MasterVolume);
        }

        void Update()
        {
            if (!inited) return;
            float target = open.Value ? LockerKit.OpenAngle : 0f;
            // The door moves toward its target at 240 degrees per second when opening and 300 when
            // closing, and stops once it is within 0.01 degrees.
            if (Mathf.Abs(door - target) > 0.01f)
            {
                door = Mathf.MoveTowards(door, target, (open.Value ? 240f : 300f) * Time.deltaTime);
                rig.Pose(iDoor, new Vector3(0f, -door, 0f));
            }
            if (trigger != null) trigger.hoverTip = open.Value ? "Close locker : [E]" : LockerKit.Tip;
        }

        /// <summary>
        /// Turns off rendering and collision on this client only; the networked object and its
        /// state stay in place.
        /// </summary>
        internal void HideLocal()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            base.OnDestroy();
        }

        static string lastKey;

        internal static void TrySpawnForLevel(RoundManager rm)
        {
            if (!DecoySettings.Enabled || Prefab == null || rm == null || !rm.IsServer) return;
            var level = rm.currentLevel;
            if (level == null || !level.spawnEnemiesAndScrap || !MobSpawns.MoonMatches(level, DecoySettings.Moons)) return;
            // Combining the level and the map seed means repeat calls in the same round match
            // lastKey and spawn nothing more.
            var key = level.levelID + ":" + StartOfRound.Instance.randomMapSeed;
            if (key == lastKey) return;
            lastKey = key;
            rm.StartCoroutine(SpawnRoutine(rm));
        }

        static IEnumerator SpawnRoutine(RoundManager rm)
        {
            // The spawn is delayed 1.5 seconds before the placement work begins.
            yield return new WaitForSeconds(1.5f);
            bool test = MobSpawns.TestDecoys;
            // With Chance 0.75, a roll above 0.75 skips the round, which happens about a quarter
            // of the time; test mode never skips.
            if (!test && UnityEngine.Random.value > DecoySettings.Chance)
            {
                Plugin.Log.LogInfo("[MobPack] no decoy lockers this round.");
                yield break;
            }
            // Random.Range with integers excludes the upper bound, so the +1 makes Max reachable;
            // with 1 and 3, the count is 1, 2 or 3.
            int n = test ? Mathf.Max(1, DecoySettings.Max) : UnityEngine.Random.Range(DecoySettings.Min, DecoySettings.Max + 1);
            var nodes = LockerKit.InsideNodes();
            if (nodes.Count == 0) yield break;
            // Finds the main entrance (id 0, inside side); if there is none, FirstOrDefault gives
            // Vector3.zero and the nodes are sorted by distance from the origin.
            var entrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>().Where(t => t.entranceId == 0 && !t.isEntranceToBuilding).Select(t => t.transform.position).FirstOrDefault();
            var byEntrance = nodes.OrderBy(p => Vector3.Distance(p, entrance)).ToList();
            int placed = 0;
            var spawned = new List<DecoyLocker>();
            // Allows at most four wall searches per locker, so n = 3 gives up after 12 tries even
            // if fewer were placed.
            for (int attempt = 0; attempt < n * 4 && placed < n; attempt++)
            {
                // Test mode pokes at the corridors close to the main entrance; the first wall you come to.
                if (!LockerKit.FindWallSpot(test ? byEntrance[Mathf.Min(byEntrance.Count - 1, 2 + attempt * 2)] : nodes[UnityEngine.Random.Range(0, nodes.Count)], nodes, null, out var pos, out var yaw, test ? 18f : 30f)) continue;
                try
                {
                    var go = UnityEngine.Object.Instantiate(Prefab, pos, Quaternion.Euler(0f, yaw, 0f));
                    MobCleanup.Normalize(go);
                    go.GetComponent<NetworkObject>().Spawn(true);
                    var d = go.GetComponent<DecoyLocker>();
                    // The server initialises the locker right away, and the inited guard makes the
                    // later Start call do nothing.
                    d.Init();
                    placed++;
                    spawned.Add(d);
                    Plugin.Log.LogInfo($"[MobPack] decoy locker {placed}/{n} at {pos}.");
                }
                catch (Exception ex) { Plugin.Log.LogError("[MobPack] decoy spawn: " + ex); }
                // Yields one frame after each attempt, so heavy placement is spread over several
                // frames.
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
            // A ScrapChance of 1 or more always adds scrap, and 0 or less never does; in between,
            // each locker rolls on its own.
            foreach (var d in spawned)
                if (d != null && DecoySettings.ScrapChance > 0f && (DecoySettings.ScrapChance >= 1f || UnityEngine.Random.value < DecoySettings.ScrapChance))
                    d.SpawnScrapInside(rm);
        }

        void SpawnScrapInside(RoundManager rm)
        {
            try
            {
                // Only one-handed scrap with a spawn prefab and a maximum value of at most 120 can
                // end up in the locker.
                var pool = rm.currentLevel.spawnableScrap?.Where(s => s != null && s.spawnableItem != null && s.spawnableItem.isScrap && !s.spawnableItem.twoHanded && s.spawnableItem.spawnPrefab != null && s.spawnableItem.maxValue <= 120).ToList();
                if (pool == null || pool.Count == 0) return;
                var item = pool[UnityEngine.Random.Range(0, pool.Count)].spawnableItem;
                // The integer roll includes maxValue; for example, min 20 and max 40 with a 0.4
                // multiplier rolling 30 gives 12, which the clamp to 2..60 keeps.
                int value = Mathf.Clamp((int)(UnityEngine.Random.Range(item.minValue, item.maxValue + 1) * rm.scrapValueMultiplier), 2, DecoySettings.ScrapMaxValue);
                // A local point a little above the floor and slightly toward the back, turned into
                // world space so the item sits inside the locker.
                var pos = transform.TransformPoint(new Vector3(0f, 0.45f, -0.08f));
                var go = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.Euler(item.restingRotation), rm.spawnedScrapContainer);
                var gr = go.GetComponent<GrabbableObject>();
                gr.fallTime = 0f; gr.scrapValue = value; gr.isInFactory = true;
                var no = go.GetComponent<NetworkObject>();
                no.Spawn();
                // Sends the rolled value to clients so every player sees the same scrap value.
                rm.SyncScrapValuesClientRpc(new NetworkObjectReference[] { no }, new int[] { value });
                Plugin.Log.LogInfo($"[MobPack] decoy locker holds {item.itemName} ({value}).");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[MobPack] decoy scrap: " + ex.Message); }
        }
    }
}
