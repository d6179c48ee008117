/*
 * A storage locker that is really an indoor enemy: it stands against a wall, swallows a player who
 * opens it or who walks past it alone, chomps them several times, may make them drop the item in
 * their hands, then spits them out. Register reads and clamps the config, builds the prefab and
 * its locker shell, optionally builds decoys, and registers the spawn. At runtime the server picks
 * a wall spot and publishes it through three network variables, and each client applies it once.
 * The server decides when to eat and broadcasts EatClientRpc, so every client runs Eat; Eat writes
 * door and tongue values that MobUpdate turns into poses each frame. Hits reveal it for a while,
 * and death stops any meal and leaves it hanging open.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace MobPack.Mobs;
public class MimicLockerAI : MobAI
{
    /// <summary>
    /// Values of currentBehaviourStateIndex: Idle allows opening and walk-past grabs, Eating blocks
    /// both until the server switches back at the end of Eat.
    /// </summary>
    private enum State { Idle, Eating }

    /// <summary>
    /// Filled by LockerKit.BuildShell in Register; it is interactable only after placement and not
    /// during a meal or after death.
    /// </summary>
    public InteractTrigger openTrigger;
    /// <summary>
    /// Switched with the solid colliders in SetSolid and turned off for good in KillEnemy.
    /// </summary>
    public Collider doorCollider;
    /// <summary>
    /// Disabled on the prefab and enabled only by ApplyPlacement.
    /// </summary>
    public NavMeshObstacle obstacle;

    /// <summary>
    /// Counts down in MobUpdate, and Disguise runs when it runs out. Eat sets it to the cooldown
    /// length; a hit sets it to 8 s.
    /// </summary>
    private float revealTimer;
    /// <summary>
    /// Part indices and anchors come from the rig in OnMobStart; the victim is held at Hold and
    /// lands near Spit.
    /// </summary>
    private int iDoor;
    private int iTongue;
    private Transform hold;
    private Transform spit;
    /// <summary>
    /// Per client: until true the rig is hidden, nothing is solid and MobUpdate only polls
    /// nvPlaced.
    /// </summary>
    private bool placed;
    /// <summary>
    /// Door angle in degrees, posed as a negative Y rotation; tongue is a 0 to 1 weight.
    /// </summary>
    private float door;
    private float tongue;
    /// <summary>
    /// Only set and decremented on the server, so clients never see a cooldown.
    /// </summary>
    private float cooldown;
    /// <summary>
    /// Kept separately because the end of a meal hides the mouth but leaves revealed set, so the
    /// scan keeps the real name until Disguise.
    /// </summary>
    private bool revealed;
    private bool mouthShown;
    /// <summary>
    /// Handle to the running Eat, so a new EatClientRpc or death can stop it.
    /// </summary>
    private Coroutine eating;

    /// <summary>
    /// The wall spot is written only by the server. PlaceLater sets the flag after the position and
    /// yaw.
    /// </summary>
    private readonly NetworkVariable<bool> nvPlaced = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> nvPos = new NetworkVariable<Vector3>(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<float> nvYaw = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    internal bool IsPlaced => placed;

    /// <summary>
    /// Each value is clamped before it is stored. For example, Chomps 20 becomes 12, and a
    /// DecoysMax below DecoysMin is raised to DecoysMin.
    /// </summary>
    internal static void Register(ConfigFile cfg)
    {
        // When disabled, it returns before anything is built, so decoys are not registered either.
        if (!cfg.Bind("MimicLocker", "Enabled", true, "Add the Mimic Locker (indoor): a storage locker that eats whoever opens it.").Value) return;
        int rarity = cfg.Bind("MimicLocker", "Rarity", 30, "Indoor spawn weight on each allowed moon. Higher = more common (vanilla indoor weights are roughly 10-100). 0 = never spawns.").Value;
        string moons = cfg.Bind("MimicLocker", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments (e.g. Experimentation,Titan). Prefix ! to exclude (e.g. All,!Rend). Always indoors. The Company never spawns enemies.").Value;
        int maxCount = Mathf.Max(1, cfg.Bind("MimicLocker", "MaxCount", 2, "Most Mimic Lockers alive at once.").Value);
        MimicLockerSettings.HP = Mathf.Max(1, cfg.Bind("MimicLocker", "HP", 5, "Shovel hits to kill it (a dead locker hangs open, so anything it stole can be taken back).").Value);
        MimicLockerSettings.Damage = Mathf.Max(0, cfg.Bind("MimicLocker", "ChompDamage", 10, "Damage per chomp while you are inside. Player health is 100.").Value);
        MimicLockerSettings.Chomps = Mathf.Clamp(cfg.Bind("MimicLocker", "Chomps", 3, "Chomps per meal (about 0.55 s each).").Value, 1, 12);
        MimicLockerSettings.CanKill = cfg.Bind("MimicLocker", "CanKill", true, "false = the chomps never take you below 1 HP.").Value;
        MimicLockerSettings.StealChance = Mathf.Clamp01(cfg.Bind("MimicLocker", "StealChance", 0.6f, "Chance (0-1) it keeps the item in your hands. The item stays inside the locker until it opens again or dies.").Value);
        MimicLockerSettings.WalkPastChance = Mathf.Clamp01(cfg.Bind("MimicLocker", "WalkPastChance", 0.35f, "Chance (0-1) it grabs a player who walks past it alone (rolled at most once every 6 s per player). 0 = only when opened.").Value);
        MimicLockerSettings.WalkPastRange = Mathf.Clamp(cfg.Bind("MimicLocker", "WalkPastRange", 1.8f, "How close in front of it (metres) counts as walking past.").Value, 0.8f, 4f);
        MimicLockerSettings.AloneRadius = Mathf.Clamp(cfg.Bind("MimicLocker", "AloneRadius", 10f, "A player counts as alone if no living teammate is within this many metres.").Value, 0f, 60f);
        MimicLockerSettings.Cooldown = Mathf.Clamp(cfg.Bind("MimicLocker", "Cooldown", 25f, "Seconds after spitting someone out before it can eat again.").Value, 2f, 300f);
        MimicLockerSettings.Tells = cfg.Bind("MimicLocker", "Tells", true, "Give it one subtle tell: a faint rattle now and then when someone stands close. (It never looks different from a normal locker while disguised.)").Value;

        DecoySettings.Enabled = cfg.Bind("MimicLocker", "DecoyEnabled", true, "Also spawn harmless decoy storage lockers indoors that look exactly like the disguised Mimic Locker. They just open and close.").Value;
        DecoySettings.Chance = Mathf.Clamp01(cfg.Bind("MimicLocker", "DecoyChance", 0.75f, "Chance (0-1) per round that decoy lockers spawn at all.").Value);
        DecoySettings.Min = Mathf.Clamp(cfg.Bind("MimicLocker", "DecoysMin", 1, "Fewest decoy lockers in a round (when they spawn).").Value, 0, 20);
        DecoySettings.Max = Mathf.Clamp(cfg.Bind("MimicLocker", "DecoysMax", 3, "Most decoy lockers in a round.").Value, DecoySettings.Min, 20);
        DecoySettings.ScrapChance = Mathf.Clamp01(cfg.Bind("MimicLocker", "DecoyScrapChance", 1f, "Chance (0-1) that a decoy locker has a scrap item inside (1 = always).").Value);
        DecoySettings.ScrapMaxValue = Mathf.Clamp(cfg.Bind("MimicLocker", "DecoyScrapMaxValue", 60, "Highest value for scrap found in a decoy locker.").Value, 1, 500);
        // Decoys use the same moon filter as the mimic.
        DecoySettings.Moons = moons;
        const string bestiary = "MIMIC LOCKER\n\nSigurd's danger level: 55%\n\nScientific name: Armarium vorax\n\nLooks exactly like the steel lockers bolted to facility walls, right down to the dented door and the faded name card. It is a mouth. Open it, or wander past it on your own, and it swallows you whole, chews, and spits you back out a few seconds later - usually without whatever you were carrying.\n\nTells: a faint rattle when you stand close, a glint behind the top vents, and the scanner never quite agrees with its paperwork. A few good shovel hits make it give up and hang open, along with everything it stole.";

        // Speed 0 because it never moves; the scan header copies an ordinary locker.
        var d = MobFactory.Build<MimicLockerAI>(new MobSpec
        {
            id = "MimicLocker", enemyName = "Mimic Locker", model = "MimicLocker", keyword = "mimic locker",
            outside = false, hp = MimicLockerSettings.HP, maxCount = maxCount, power = 1f, agentRadius = 0.5f, agentHeight = 2.4f, speed = 0f,
            hitCenter = new Vector3(0f, 1.25f, 0.05f), hitSize = new Vector3(1.05f, 2.4f, 0.85f),
            scanPos = LockerKit.ScanPos, scanHeader = "Storage locker", scanSub = "",
            audioMax = 30f, voiceMax = 25f,
            bestiary = bestiary,
        }, out EnemyType type, out TerminalNode node, out TerminalKeyword infoKeyword);

        // BuildShell fills the three fields through out parameters; the obstacle stays off until
        // the locker is placed.
        LockerKit.BuildShell(d.transform, d.rig, out d.openTrigger, out d.doorCollider, out d.obstacle);
        d.obstacle.enabled = false;
        d.scan.headerText = "Storage locker";
        d.scan.subText = "";
        d.scan.nodeType = 0;

        if (DecoySettings.Enabled) DecoyLocker.Build();

        // Registered with LevelTypes.None. The weight and moon filter go into MobSpawns.Entries,
        // with a negative rarity stored as 0.
        Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.None, Enemies.SpawnType.Default, node, infoKeyword);
        MobSpawns.Entries.Add(new MobSpawns.Entry { type = type, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });
        Plugin.Log.LogInfo($"Mimic Locker registered (weight {rarity}, moons '{moons}', max {maxCount}).");
    }

    /// <summary>
    /// Starts at 3, so the first tell comes after 3 s of standing close.
    /// </summary>
    private float tellTimer = 3f;
    /// <summary>
    /// -1 means no snap is running; setting it to 0 starts a 0.3 s jolt of the door.
    /// </summary>
    private float chompT = -1f;
    /// <summary>
    /// The real scan id, kept while disguised and put back by Reveal.
    /// </summary>
    private int hiddenScanId = -1;

    // Server-only: the last time each player's walk-past was rolled.
    private readonly Dictionary<ulong, float> rolled = new Dictionary<ulong, float>();

    protected override void OnMobStart()
    {
        iDoor = rig.PartIndex("Door");
        iTongue = rig.PartIndex("Tongue");
        hold = rig.Anchor("Hold");
        spit = rig.Anchor("Spit");
        enemyHP = MimicLockerSettings.HP;
        // Disguised: no scan, no mouth.
        if (scan != null) { hiddenScanId = scan.creatureScanID; scan.creatureScanID = -1; scan.nodeType = 0; }
        if (openTrigger != null)
        {
            MobFactory.FixIcon(openTrigger);
            openTrigger.onInteract.AddListener(OnOpenInteract);
            // It stays closed to interaction until ApplyPlacement enables it.
            openTrigger.interactable = false;
        }
        DetachAgent();              // it never walks
        LockerKit.ShowMouth(rig, false);
        mouthShown = false;
        // Covers clients that spawn after the server has already placed it: the spot is applied at
        // once.
        if (nvPlaced.Value) ApplyPlacement(nvPos.Value, nvYaw.Value);
        if (!placed)
        {
            rig.SetVisible(false);
            SetSolid(false);
        }
        // Only the server searches for a wall, and only if no spot has been published yet.
        if (IsServer && !nvPlaced.Value) StartCoroutine(PlaceLater());
    }

    // Turns the solid colliders and the open trigger on or off.
    private void SetSolid(bool on)
    {
        // Inactive children are included. Only objects named "Solid" and the door collider are
        // switched.
        foreach (var col in GetComponentsInChildren<Collider>(true))
            if (col.gameObject.name == "Solid" || col == doorCollider) col.enabled = on;
        if (openTrigger)
        {
            var ic = openTrigger.GetComponent<Collider>();
            if (ic) ic.enabled = on;
        }
    }

    /// <summary>
    /// Waits 0.4 s, searches up to 30 m for a wall, and still publishes whatever spot FindWallSpot
    /// returns when it fails. The server applies the spot itself, and clients pick it up from the
    /// network variables.
    /// </summary>
    private IEnumerator PlaceLater()
    {
        yield return new WaitForSeconds(0.4f);
        Vector3 p = transform.position;
        float yaw = transform.eulerAngles.y;
        if (!LockerKit.FindWallSpot(transform.position, LockerKit.InsideNodes(), this, out p, out yaw, 30f))
            Plugin.Log.LogWarning($"[MobPack] Mimic Locker found no wall near {transform.position}; standing free.");
        nvPos.Value = p;
        nvYaw.Value = yaw;
        nvPlaced.Value = true;
        ApplyPlacement(p, yaw);
    }

    private void ApplyPlacement(Vector3 pos, float yaw)
    {
        // Runs only once per client, whether it is called from OnMobStart, PlaceLater or
        // MobUpdate.
        if (placed) return;
        DetachAgent();
        transform.position = pos;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // serverPosition and targetYRotation are set to the spot as well as the transform.
        serverPosition = pos;
        targetYRotation = yaw;
        placed = true;
        rig.SetVisible(true);
        SetSolid(true);
        if (obstacle != null) obstacle.enabled = true;
        if (openTrigger != null) openTrigger.interactable = true;
        Plugin.Log.LogInfo($"[MobPack] Mimic Locker placed at {pos} facing {yaw:F0}.");
    }

    private void OnOpenInteract(PlayerControllerB p)
    {
        // Ignored before placement and after death. Only the player id goes to the server.
        if (p == null || isEnemyDead || !placed) return;
        OpenServerRpc((int)p.playerClientId);
    }

    /// <summary>
    /// RequireOwnership false lets any client ask. The server checks again that the player is
    /// alive, the mob is alive and the state is Idle.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void OpenServerRpc(int playerId)
    {
        var p = PlayerById(playerId);
        if (!Alive(p) || isEnemyDead || currentBehaviourStateIndex != (int)State.Idle) return;
        // During the cooldown every client hears a rattle and sees a snap of the door instead of a
        // meal.
        if (cooldown > 0f) { RattleClientRpc(); return; }
        StartEat(p);
    }

    [ClientRpc]
    private void RattleClientRpc()
    {
        Play("locker_rattle", 0.8f, Random.Range(0.9f, 1.1f));
        chompT = 0f;
    }

    /// <summary>
    /// Server-side walk-past check. A player must be inside the factory, within WalkPastRange on
    /// the ground plane, in front of it (a dot of 0.25 is about 75 degrees off forward), and within
    /// 1.5 m in height. For example, a player 1.5 m away at 45 degrees gives a dot of about 0.71
    /// and passes; at 80 degrees the dot is about 0.17 and fails.
    /// </summary>
    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || !placed || removing || StartOfRound.Instance.allPlayersDead) return;
        if (currentBehaviourStateIndex != (int)State.Idle || cooldown > 0f || MimicLockerSettings.WalkPastChance <= 0f) return;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (!Alive(p) || !p.isInsideFactory || p.inAnimationWithEnemy != null) continue;
            Vector3 off = p.transform.position - transform.position;
            off.y = 0f;
            if (off.magnitude > MimicLockerSettings.WalkPastRange) continue;
            if (Vector3.Dot(off.normalized, transform.forward) < 0.25f) continue;            // must be infront
            if (Mathf.Abs(p.transform.position.y - transform.position.y) > 1.5f) continue;
            // The alone test uses full 3D distance to every living player. With AloneRadius 0, no
            // distance is below it, so everyone counts as alone.
            if (StartOfRound.Instance.allPlayerScripts.Any(o => o != p && Alive(o) && Vector3.Distance(o.transform.position, p.transform.position) < MimicLockerSettings.AloneRadius)) continue;
            if (rolled.TryGetValue(p.playerClientId, out var t) && Time.time - t < 6f) continue;
            // The time is stored before the roll, so a failed roll also waits 6 s. After the first
            // grab the loop returns.
            rolled[p.playerClientId] = Time.time;
            if (Random.value < MimicLockerSettings.WalkPastChance) { StartEat(p); return; }
        }
    }

    private void StartEat(PlayerControllerB p)
    {
        SwitchToBehaviourState((int)State.Eating);
        // The steal is rolled once on the server and sent, so every client agrees on it.
        EatClientRpc((int)p.playerClientId, Random.value < MimicLockerSettings.StealChance);
    }

    [ClientRpc]
    private void EatClientRpc(int playerId, bool steal)
    {
        // Each client looks up the victim itself; a meal already running is stopped first.
        var p = PlayerById(playerId);
        if (p == null) return;
        if (eating != null) StopCoroutine(eating);
        eating = StartCoroutine(Eat(p, steal));
    }

    private void Reveal()
    {
        // The mouth is shown on every call while hidden, but the scan is restored only once per
        // disguise.
        if (!mouthShown)
        {
            LockerKit.ShowMouth(rig, true);
            mouthShown = true;
        }
        if (revealed) return;
        revealed = true;
        if (scan != null)
        {
            scan.headerText = "Mimic Locker";
            scan.subText = "It bites.";
            scan.nodeType = 1;
            scan.creatureScanID = hiddenScanId;
        }
    }

    private void Disguise()
    {
        // After death it stays revealed and hanging open.
        if (isEnemyDead) return;
        LockerKit.ShowMouth(rig, false);
        mouthShown = false;
        revealed = false;
        rig.Swap("eye_off", "eye_glow");
        if (scan != null)
        {
            scan.headerText = "Storage locker";
            scan.subText = "";
            scan.nodeType = 0;
            scan.creatureScanID = -1;
        }
    }

    // The meal: jaw opens, the victim rides in until the steel closes around them - mouth shut,
    // chomp break, chomp break - then it spits them out in front a few seconds later. Runs on
    // every client; only the victim's own client moves them.
    private IEnumerator Eat(PlayerControllerB p, bool steal)
    {
        Reveal();
        LockVictim(p);
        bool local = IsLocal(p);
        // No opening during the meal; it is enabled again at the end unless the mob is dead.
        if (openTrigger) openTrigger.interactable = false;
        rig.Swap("eye_off", "eye_glow", true);        // angry red
        Play("locker_creak", 1f, 1.3f);
        Play("locker_gurgle", 0.8f, 1f, true);

        // Jaw opens, victim rides in to the end of the Hold anchor.
        Vector3 start = p.transform.position;
        // Over 0.45 s the door eases toward 112 at an exponential rate of 25 per second, and the
        // tongue arcs to its peak at the midpoint. The pull starts at 0.12 s; at 0.285 s it is
        // smoothstep(0.5), which is halfway.
        float t = 0f;
        while (t < 0.45f)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / 0.45f);
            door = Mathf.Lerp(door, 112f, 1f - Mathf.Exp(-Time.deltaTime * 25f));
            tongue = Mathf.Sin(Mathf.PI * k);
            if (local && Alive(p))
            {
                MobAI.PutLocal(p, Vector3.Lerp(start, hold.position, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.12f) / 0.33f))));
                // Turns the victim to face along the locker's forward at 600 degrees per second.
                p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation, Quaternion.LookRotation(transform.forward), 600f * Time.deltaTime);
            }
            yield return null;
        }

        // The mouth SHUTS around them and stays shut through the chomps.
        door = 0f;
        tongue = 0f;
        Play("locker_slam", 1.1f, 1f);
        MobAI.Shake(transform.position, 4f, 10f);
        // Each chomp lasts 0.55 s, so the default 3 chomps hold the victim for about 1.65 s.
        for (int i = 0; i < MimicLockerSettings.Chomps; i++)
        {
            chompT = 0f;
            Play("locker_chomp", 1f, Random.Range(0.85f, 1.1f));
            if (local && Alive(p))
            {
                MobAI.PutLocal(p, hold.position);
                MobAI.HurtLocal(p, MimicLockerSettings.Damage, MimicLockerSettings.CanKill, CauseOfDeath.Crushing);
                if (HUDManager.Instance) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                // The steal happens only on the first chomp, only on the victim's client, and only
                // if they are alive and holding something.
                if (steal && i == 0 && Alive(p) && p.currentlyHeldObjectServer != null)
                {
                    Plugin.Log.LogInfo($"[MobPack] Mimic Locker keeps {p.currentlyHeldObjectServer.itemProperties?.itemName}.");
                    p.DiscardHeldObject(false);
                }
            }
            float w = 0f;
            while (w < 0.55f)
            {
                w += Time.deltaTime;
                if (local && Alive(p))
                {
                    MobAI.PutLocal(p, hold.position);
                }
                yield return null;
            }
        }

        // Blown out of the Spit pipe: landed in front, forward and up.
        Play("locker_spit", 1.1f, 1f);
        t = 0f;
        Vector3 to = spit.position;
        // The landing point is moved onto the NavMesh if one lies within 1.2 m; otherwise the raw
        // Spit anchor is used.
        if (NavMesh.SamplePosition(to, out var hit, 1.2f, NavMesh.AllAreas)) to = hit.position;
        FreeVictimLocal();
        if (local && Alive(p))
        {
            MobAI.PutLocal(p, to);
            // Pushes the victim 9 forward and 2 up through externalForceAutoFade.
            p.externalForceAutoFade += (transform.forward * 9f + Vector3.up * 2f);
        }
        // The door swings toward 105 for 0.35 s.
        while (t < 0.35f)
        {
            t += Time.deltaTime;
            door = Mathf.Lerp(door, 105f, 1f - Mathf.Exp(-Time.deltaTime * 30f));
            yield return null;
        }

        // Let the victim get clear before the door closes - never clamped into a running player.
        yield return new WaitForSeconds(0.9f);

        // Closing at 90 degrees per second takes about 1.2 s from 105.
        while (door > 0.5f)
        {
            door = Mathf.MoveTowards(door, 0f, 90f * Time.deltaTime);
            yield return null;
        }
        door = 0f;
        rig.Swap("eye_off", "eye_glow");
        LockerKit.ShowMouth(rig, false);
        mouthShown = false;
        // Every client keeps the revealed scan for the cooldown length, while the server holds the
        // real cooldown and returns to Idle.
        revealTimer = MimicLockerSettings.Cooldown;
        if (openTrigger) openTrigger.interactable = !isEnemyDead;
        if (IsServer && !isEnemyDead)
        {
            cooldown = MimicLockerSettings.Cooldown;
            SwitchToBehaviourState((int)State.Idle);
        }
        eating = null;
    }

    /// <summary>
    /// A victim freed while still within 0.7 m of Hold is moved to Spit so they are not left inside
    /// the shell.
    /// </summary>
    protected override void OnVictimFreed(PlayerControllerB p)
    {
        if (IsLocal(p) && !p.isPlayerDead && hold != null && Vector3.Distance(p.transform.position, hold.position) < 0.7f && spit != null)
            MobAI.PutLocal(p, spit.position);
    }

    protected override void MobUpdate(float dt)
    {
        // The server is the only place the cooldown runs down.
        if (cooldown > 0f && IsServer) cooldown -= dt;
        if (!placed)
        {
            if (nvPlaced.Value) ApplyPlacement(nvPos.Value, nvYaw.Value);
            else return;
        }
        if (revealTimer > 0f)
        {
            revealTimer -= dt;
            // It disguises only when no meal is running, the mob is alive and the door is below 1
            // degree.
            if (revealTimer <= 0f && eating == null && !isEnemyDead && door < 1f) Disguise();
        }
        if (isEnemyDead)
        {
            // Dead: the door swings toward 100 at 120 degrees per second and the tongue settles at
            // 0.35.
            door = Mathf.MoveTowards(door, 100f, 120f * dt);
            tongue = Mathf.MoveTowards(tongue, 0.35f, dt);
        }
        // The snap: a sharp jolt at the start of each chomp, decaying over ~0.3 s.
        float snap = 0f;
        if (chompT >= 0f)
        {
            chompT += dt;
            // A half-sine over 0.3 s with a peak of 16 degrees. For example, at 0.15 s the door
            // gets an extra 16 degrees.
            snap = Mathf.Sin(Mathf.Clamp01(chompT / 0.30f) * Mathf.PI) * 16f;
            if (chompT > 0.30f) chompT = -1f;
        }
        rig.Pose(iDoor, new Vector3(0f, -(door + snap), 0f));
        // The tongue pitch is 77 times the weight, plus a wobble of up to 10 degrees times the
        // weight at 9 radians per second.
        rig.Pose(iTongue, new Vector3(77f * tongue, Mathf.Sin(Time.time * 9f) * 10f * tongue, 0f));

        // Occasional subtle tell while disguised: a faint rattle when the local player
        // stands close (6-14 s apart).
        if (MimicLockerSettings.Tells && !isEnemyDead && currentBehaviourStateIndex == (int)State.Idle
            && eating == null)
        {
            // Only the local player is checked, so the tell is not networked; each player hears
            // their own rattle.
            var lp = LocalPlayer;
            if (Alive(lp) && Vector3.Distance(lp.transform.position, transform.position) < 3.2f)
            {
                tellTimer -= dt;
                if (tellTimer <= 0f)
                {
                    tellTimer = Random.Range(6f, 14f);
                    Play("locker_rattle", 0.25f, Random.Range(0.8f, 1f));
                }
            }
        }
    }

    /// <summary>
    /// The reveal, the 8 s timer and the snap happen wherever the hit runs, but HP drops only on
    /// the owner. With HP 5, five hits of force 1 kill it.
    /// </summary>
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead) return;
        Reveal();
        revealTimer = 8f;
        Play("locker_hurt", 1f, Random.Range(0.9f, 1.1f));
        chompT = 0f;
        if (!IsOwner) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }

    public override void KillEnemy(bool destroy = false)
    {
        // The meal is stopped before base.KillEnemy, and the victim is read beforehand so the
        // victim's client can put them at Spit.
        if (eating != null) { StopCoroutine(eating); eating = null; }
        var v = victim;
        base.KillEnemy(destroy);
        if (IsLocal(v) && Alive(v) && spit != null) MobAI.PutLocal(v, spit.position);
        rig.Swap("eye_off", "eye_glow");
        if (openTrigger) openTrigger.interactable = false;
        // With the door collider off, the hanging-open locker can be reached.
        if (doorCollider) doorCollider.enabled = false;
        Play("locker_hurt", 1.2f, 0.7f);
        Reveal();
        if (scan) scan.subText = "Dead. Hanging open.";
    }
}
