/*
 * Registers a vent-dwelling indoor enemy from config and runs it as a server-driven ambush. The
 * server homes it onto a vent through PickVent and HomeClientRpc. On each idle AI interval it
 * counts down its cooldown, rattle and relocation timers, and about once a second it rolls a
 * strike against a visible player in range. The victim and a precomputed NavMesh drag path go out
 * in StrikeClientRpc, so every client runs the same Strike coroutine: lunge, drag, then Retreat,
 * which returns the behaviour state to 0. MobUpdate poses the body each frame from the shared
 * trail list, which PushHead feeds at the front and Retreat eats away.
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
using static MobPack.Core.MobSpawns;

namespace MobPack.Mobs;

// A long, slimy eel that lives in the vents: you hear the rattle, then it lunges
// out, clamps onto a player and drags them a short way before letting go and
// slithering back in.  Any hit makes it let go at once; only CanKill=true will
// ever take anyone down.
//
// The body is a chain of segments posed procedurally every frame along a trail
// of way-points:
//   * in vent: hidden, hitbox off, sits where the vent is;
//   * strike: the head races from the vent to the victim along a quadratic
//     Bezier, then drags them along a NavMesh path;
//   * release: the trail streams back into the vent.
public class PipeEelAI : MobAI
{
    /// <summary>
    /// Reads each setting, clamps it into PipeEelSettings, then builds the enemy and adds its spawn
    /// entry. When Enabled is false it returns at once and nothing is registered.
    /// </summary>
    internal static void Register(ConfigFile cfg)
    {
        if (!cfg.Bind("PipeEel", "Enabled", true,
            "Add the Pipe Eel (indoor): lives in vents, lunges out, drags a player a short way, lets go.").Value) return;
        int rarity = cfg.Bind("PipeEel", "Rarity", 30,
            "Indoor spawn weight on each allowed moon. Higher = more common. 0 = never spawns.").Value;
        string moons = cfg.Bind("PipeEel", "Moons", "All",
            "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Always indoors (in vents).").Value;
        int maxCount = Mathf.Max(1, cfg.Bind("PipeEel", "MaxCount", 2,
            "Most Pipe Eels alive at once.").Value);
        PipeEelSettings.TriggerRange = Mathf.Clamp(cfg.Bind("PipeEel", "TriggerRange", 7f,
            "How far from its vent (metres) it can reach a player.").Value, 2f, 10f);
        PipeEelSettings.StrikeChance = Mathf.Clamp01(cfg.Bind("PipeEel", "StrikeChance", 0.35f,
            "Chance (0-1), rolled once a second, that it strikes a player in range it can see.").Value);
        PipeEelSettings.DragMin = Mathf.Clamp(cfg.Bind("PipeEel", "DragDistanceMin", 6f,
            "Shortest drag (metres).").Value, 1f, 25f);
        // The lower bound here is the already-clamped DragMin, so this line must stay after it:
        // DragMin 12 with DragMax 8 gives DragMax 12.
        PipeEelSettings.DragMax = Mathf.Clamp(cfg.Bind("PipeEel", "DragDistanceMax", 10f,
            "Longest drag (metres).").Value, PipeEelSettings.DragMin, 30f);
        PipeEelSettings.DragTime = Mathf.Clamp(cfg.Bind("PipeEel", "DragTime", 2.2f,
            "Seconds the drag lasts.").Value, 0.5f, 8f);
        // Strike splits this as the ceiling of half on the grab and the rest on release, so Damage
        // 11 deals 6 then 5, and Damage 0 deals nothing.
        PipeEelSettings.Damage = Mathf.Max(0, cfg.Bind("PipeEel", "Damage", 10,
            "Total damage per grab (half on the grab, half on release). Player health is 100.").Value);
        PipeEelSettings.CanKill = cfg.Bind("PipeEel", "CanKill", false,
            "false = never takes a player below 1 HP.").Value;
        PipeEelSettings.Cooldown = Mathf.Clamp(cfg.Bind("PipeEel", "Cooldown", 35f,
            "Seconds between strikes.").Value, 3f, 600f);
        PipeEelSettings.HP = Mathf.Max(1, cfg.Bind("PipeEel", "HP", 3,
            "Shovel hits to kill it (only hittable while it is out). Any hit makes it let go.").Value);
        PipeEelSettings.Relocate = Mathf.Clamp(cfg.Bind("PipeEel", "RelocateSeconds", 45f,
            "Seconds without a strike before it moves to another vent (0 = never moves).").Value, 0f, 3600f);

        MobSpec spec = new MobSpec
        {
            id = "PipeEel", enemyName = "Pipe Eel", model = "PipeEel", keyword = "pipe eel",
            outside = false,
            hp = PipeEelSettings.HP,
            maxCount = maxCount, power = 1f,
            agentRadius = 0.3f, agentHeight = 0.6f, speed = 0f,
            hitCenter = Vector3.zero, hitSize = new Vector3(0.8f, 0.8f, 1.2f),
            scanPos = Vector3.zero, scanHeader = "Pipe Eel", scanSub = "Let go!",
            audioMax = 32f, voiceMax = 28f,
            bestiary =
@"PIPE EEL

Sigurd's danger level: 25%

Scientific name: Siphonomuraena raptor

A long, pale, slimy eel that lives in the ventilation ducts of abandoned facilities. You'll hear it before you see it: a dry rattle in the vents.

It strikes from a vent, clamps onto an employee with a round mouth full of hooked teeth, and drags them a few metres across the floor before letting go and slithering back into the pipes. It rarely does serious harm - it seems to be testing you. A hit while it is out makes it let go at once."
        };
        MobFactory.Build<PipeEelAI>(spec, out EnemyType type, out TerminalNode info, out TerminalKeyword kw);
        // The raw rarity goes to RegisterEnemy, while the entry below stores it clamped to at
        // least 0.
        Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.None, Enemies.SpawnType.Default, info, kw);
        Entries.Add(new Entry { type = type, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });

        Plugin.Log.LogInfo($"Pipe Eel registered (weight {rarity}, moons '{moons}', range {PipeEelSettings.TriggerRange}, dmg {PipeEelSettings.Damage}, canKill {PipeEelSettings.CanKill}).");
    }

    protected override void OnMobStart()
    {
        head   = rig.Part("Head");
        // Looks up Seg00 to Seg11 and drops any the rig lacks, so segs may hold fewer than 12
        // parts. MobUpdate indexes this array, not the rig names.
        segs   = Enumerable.Range(0, 12).Select(i => rig.Part("Seg" + i.ToString("00"))).Where(t => t != null).ToArray();
        segLen = rig.segLength > 0 ? rig.segLength : 0.5f;
        // How far behind the body's origin the head sits while it rests ON that
        // origin - the lift while it is in the vent, and the rear gap when out.
        int s0 = rig.PartIndex("Seg00");
        // Keeps the default offset of 0.675 when the rig has no Seg00.
        if (s0 >= 0) segOffset = Mathf.Abs(rig.restPos[s0].z);
        hitbox = transform.Find("Hitbox");
        scanT  = transform.Find("ScanNode");
        enemyHP = PipeEelSettings.HP;

        // With the agent detached, the only thing that moves it is HomeClientRpc.
        DetachAgent();           // it is stationary; never let it drift off the vent
        SetOut(false);
        relocateTimer = PipeEelSettings.Relocate;
        // Only the server chooses a vent; clients get position and facing through HomeClientRpc.
        if (IsServer) StartCoroutine(HomeLater());
    }

    /// <summary>
    /// Visibility, hitbox colliders and scan node always switch together. outNow also gates
    /// MobUpdate, HitEnemy and the idle rattle.
    /// </summary>
    private void SetOut(bool on)
    {
        outNow = on;
        rig.SetVisible(on);
        if (hitbox) foreach (Collider c in hitbox.GetComponents<Collider>()) c.enabled = on;
        if (scanT) scanT.gameObject.SetActive(on);
    }

    private IEnumerator HomeLater()
    {
        yield return new WaitForSeconds(0.3f);     // let EnemyVent.Start finish generating spawnPosition
        PickVent(transform.position, false);
    }

    // Picks a vent - the nearest, or one that is elsewhere - and homes everyone to it.
    // `near` is where it should lean towards (its own spot when picking at spawn).
    private bool PickVent(Vector3 near, bool elsewhere)
    {
        // Falls back to a scene search when RoundManager is missing or lists no vents.
        EnemyVent[] all = RoundManager.Instance != null ? RoundManager.Instance.allEnemyVents : null;
        if (all == null || all.Length == 0) all = UnityEngine.Object.FindObjectsOfType<EnemyVent>();
        List<EnemyVent> pool = all.Where(v => v != null).ToList();
        if (elsewhere)
        {
            // New vent = one no other Pipe Eel is already using, and not this one's own.
            pool = pool.Where(v => Vector3.Distance(v.transform.position, mouth) > 4f
                && !MobCleanup.Mobs.OfType<PipeEelAI>().Any(o => o != this && o.homed
                    && Vector3.Distance(o.mouth, v.transform.position) < 3f)).ToList();
        }
        // With no candidate, an eel that was never homed homes on its spawn point with up as
        // outward. One that is already homed keeps its vent and gets false back.
        if (pool.Count == 0)
        {
            if (!homed)
            {
                Plugin.Log.LogWarning("[MobPack] Pipe Eel: no vents on this map; it will lurk where it spawned.");
                HomeClientRpc(transform.position, Vector3.up, transform.position);
            }
            return false;
        }
        // When relocating, up to 30 m of random slack is added to each distance, so the move does
        // not always pick the vent nearest the lead. For example, vents at 10 m and 25 m: the
        // farther one wins when its roll beats the nearer one's by more than 15.
        EnemyVent vent = elsewhere ? pool.OrderBy(v => Vector3.Distance(v.transform.position, near) + UnityEngine.Random.Range(0f, 30f)).First()
                                   : pool.OrderBy(v => Vector3.Distance(v.transform.position, near)).First();

        Vector3 m = vent.transform.position;
        Vector3 floor = vent.floorNode != null ? vent.floorNode.position : m;
        // The floor point is snapped to the NavMesh within 2 m, and outward is the direction from
        // the mouth to that floor.
        if (NavMesh.SamplePosition(floor, out NavMeshHit h, 2f, NavMesh.AllAreas)) floor = h.position;
        Vector3 o = floor - m;
        // If the floor lies within 0.2 m of the mouth (squared 0.04), the direction would be
        // unreliable, so the vent's own up axis is used.
        if (o.sqrMagnitude < 0.04f) o = vent.transform.up;
        HomeClientRpc(m, o.normalized, floor);
        return true;
    }

    [ClientRpc]
    private void HomeClientRpc(Vector3 mouthAt, Vector3 outward, Vector3 floorAt)
    {
        mouth = mouthAt;
        // Guards against a zero direction, which would break the yaw and trail maths below.
        outDir = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.up;
        floor = floorAt;
        homed = true;
        // Sit on the vent.  Zeroing yaw would leave it pointing away from the duct.
        Vector3 flat = new Vector3(outDir.x, 0, outDir.z);
        // Only the horizontal part of outDir sets the yaw, so a straight-up outDir gives yaw 0.
        float yaw = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat).eulerAngles.y : 0f;
        transform.position   = mouthAt;
        transform.rotation    = Quaternion.Euler(0, yaw, 0);
        // These are set to match the transform so the networked position and rotation agree with
        // the new vent spot.
        serverPosition       = mouthAt;
        targetYRotation      = yaw;
        // Mid-strike the body is left visible; Retreat hides it once the tail is back inside.
        if (strike == null) SetOut(false);
        Play("eel_rattle", 0.7f, UnityEngine.Random.Range(0.85f, 1.1f), false);
    }

    public override void DoAIInterval()
    {
        base.DoAIInterval();
        if (isEnemyDead || !homed || removing || StartOfRound.Instance.allPlayersDead) return;
        // State 1 is the strike and state 2 the retreat. Only idle state 0 reaches the timers, so
        // cooldown does not count down during a strike.
        if (currentBehaviourStateIndex != 0) return;          // it is striking/retreating

        // Each call treats itself as AIIntervalTime seconds for every timer below.
        float t = AIIntervalTime;
        if (cooldown > 0f) cooldown -= t;
        rattleTimer -= t;
        if (rattleTimer <= 0f)
        {
            rattleTimer = UnityEngine.Random.Range(10f, 22f);
            RattleClientRpc();
        }

        // Restless homing: now and then it abandons its vent and picks another one.
        // It still never leaves the building.
        if (PipeEelSettings.Relocate > 0f)
        {
            relocateTimer -= t;
            if (relocateTimer <= 0f)
            {
                // The next relocation is 0.8 to 1.3 times the setting: with 45 s, somewhere
                // between 36 and 58.5 s.
                relocateTimer = PipeEelSettings.Relocate * UnityEngine.Random.Range(0.8f, 1.3f);
                // Lean its new spot towards someone so the move is worth seeing.
                PlayerControllerB lead = StartOfRound.Instance.allPlayerScripts
                    .Where(p => Alive(p) && p.isInsideFactory).OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                // Leans towards a random living player who is indoors, or towards its own mouth if
                // there is none. Returning skips any strike this interval.
                PickVent(lead != null ? lead.transform.position : mouth, true);
                return;
            }
        }

        // A stun blocks the strike roll but not the rattle or relocation timers.
        if (cooldown > 0f || stunNormalizedTimer > 0f) return;
        rollTimer -= t;
        if (rollTimer > 0f) return;
        // A single roll covers all players at once, so with intervals shorter than a second it
        // fires about once a second.
        rollTimer = 1f;

        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // The lip is 0.35 m out of the vent. Range is measured from the lip to 1 m above the
        // player's feet, and line of sight to 1.1 m, ignoring triggers.
        Vector3 lip = mouth + outDir * 0.35f;
        var near = StartOfRound.Instance.allPlayerScripts.Where(p => Alive(p) && p.isInsideFactory
            && p.inAnimationWithEnemy == null && !p.inSpecialInteractAnimation
            && Vector3.Distance(p.transform.position + Vector3.up, lip) < PipeEelSettings.TriggerRange
            && !Physics.Linecast(lip, p.transform.position + Vector3.up * 1.1f, mask, QueryTriggerInteraction.Ignore)).ToList();
        // Random.value above StrikeChance skips the roll, so 0.35 means roughly a 35% chance per
        // roll.
        if (near.Count == 0 || UnityEngine.Random.value > PipeEelSettings.StrikeChance) return;

        var victim = near[UnityEngine.Random.Range(0, near.Count)];
        // The path is computed once on the server and sent in the RPC, so all clients drag along
        // identical points.
        Vector3[] path = DragPath(victim.transform.position);
        // Both timers restart when the strike starts, but they only tick again once the state is
        // back to 0.
        cooldown = PipeEelSettings.Cooldown;
        relocateTimer = PipeEelSettings.Relocate;
        SwitchToBehaviourState(1);
        StrikeClientRpc((int)victim.playerClientId, path);
    }

    // Takes the longest complete NavMesh path from the victim towards the vent floor
    // or one of six random headings, then cuts it to the wanted drag length.
    private Vector3[] DragPath(Vector3 from)
    {
        float want = UnityEngine.Random.Range(PipeEelSettings.DragMin, PipeEelSettings.DragMax);
        NavMeshPath path = new NavMeshPath();
        // The vent floor is tried first, then six points want metres from the victim at random
        // headings.
        List<Vector3> dests = new List<Vector3> { floor };
        for (int d = 0; d < 6; d++)
        {
            float heading = UnityEngine.Random.Range(0f, 360f);
            dests.Add(from + Quaternion.Euler(0, heading, 0) * Vector3.forward * want);
        }
        Vector3[] best = null;
        float bestLen = 0f;
        foreach (Vector3 dest in dests)
        {
            if (!NavMesh.SamplePosition(dest, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
            // If the victim's own spot is not within 2 m of the NavMesh, the search stops and the
            // fallback below is used.
            if (!NavMesh.SamplePosition(from, out NavMeshHit start, 2f, NavMesh.AllAreas)) break;
            if (!NavMesh.CalculatePath(start.position, hit.position, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete) continue;
            Vector3[] c = path.corners;
            float len = 0f;
            for (int i = 1; i < c.Length; i++) len += Vector3.Distance(c[i - 1], c[i]);
            // Keeps the longest complete path and stops early once one reaches 60% of want; with
            // want 8 that is 4.8 m.
            if (len > bestLen) { bestLen = len; best = c; }
            if (len >= want * 0.6f) break;          // long enough
        }
        // The fallback is two copies of the victim's position: total length 0, so Strike drags for
        // 0.8 s without moving them.
        if (best == null || best.Length < 2) return new[] { from, from };

        List<Vector3> cut = new List<Vector3> { best[0] };
        float done = 0f;
        // Trims the path to want metres. For corners at 0, 5 and 12 m with want 8, it keeps the 5
        // m corner, then adds a point 3/7 of the way along the 7 m leg.
        for (int i = 1; i < best.Length && done < want; i++)
        {
            float seg = Vector3.Distance(best[i - 1], best[i]);
            if (done + seg > want) { cut.Add(Vector3.Lerp(best[i - 1], best[i], (want - done) / seg)); done = want; }
            else { cut.Add(best[i]); done += seg; }
        }
        // Caps the RPC payload at 24 points.
        return cut.Take(24).ToArray();
    }

    [ClientRpc]
    private void RattleClientRpc()
    {
        // Only rattles while hidden, so a strike in progress stays silent apart from its own
        // sounds.
        if (!outNow) Play("eel_rattle", 0.9f, UnityEngine.Random.Range(0.8f, 1.15f), false);
    }

    [ClientRpc]
    private void StrikeClientRpc(int victimId, Vector3[] path)
    {
        PlayerControllerB victim = PlayerById(victimId);
        if (victim == null || path == null || path.Length < 1) return;
        // A new strike replaces one still running on this client.
        if (strike != null) StopCoroutine(strike);
        strike = StartCoroutine(Strike(victim, path));
    }

    // The trail is a polyline of way-points the head hands to whoever is behind it.
    private void ResetTrail()
    {
        // Refills the trail as a straight line into the duct, 0.2 m behind the mouth, long enough
        // for head offset plus every segment plus one. With 12 segments of 0.5 m and an offset of
        // 0.675 m that is 7.175 m, or 72 points at 0.1 m spacing.
        trail.Clear();
        float len = segOffset + segLen * (segs.Length + 1);
        for (float s = 0f; s <= len; s += SampleStep)
            trail.Add(mouth - outDir * (0.2f + s));
    }

    private void PushHead(Vector3 h)
    {
        // Moves under 5 cm are dropped so a still head does not pile up duplicate points. The
        // oldest tail point falls off past the cap.
        if (trail.Count == 0 || Vector3.Distance(trail[0], h) > 0.05f) trail.Insert(0, h);
        if (trail.Count > MaxTrailPoints) trail.RemoveAt(trail.Count - 1);
    }

    private IEnumerator Strike(PlayerControllerB p, Vector3[] path)
    {
        released = false;
        // Only the victim's own client moves the player; the other clients only pose the body.
        bool local = IsLocal(p);
        ResetTrail();
        PushHead(mouth);
        SetOut(true);
        Play("eel_screech", 1f, UnityEngine.Random.Range(0.95f, 1.1f), true);

        // LUNGE.
        Vector3 origin = mouth, ctrl = mouth + outDir * 1.6f;
        // The lunge takes 0.42 s along a quadratic Bezier: from the mouth, through a control point
        // 1.6 m out, to the chest. The target is re-read each frame, so the head follows a moving
        // player. At v = 0.5 the head sits at 0.25·origin + 0.5·ctrl + 0.25·target.
        float t = 0f, dur = 0.42f;
        while (t < dur && !released)
        {
            t += Time.deltaTime;
            float v = Mathf.Clamp01(t / dur);
            Vector3 target = p.transform.position + Vector3.up * 1.1f;   // chest
            Vector3 h = (1 - v) * (1 - v) * origin + 2 * (1 - v) * v * ctrl + v * v * target;
            PushHead(h);
            yield return null;
        }
        // Falls back to Retreat without grabbing if a hit released it, the victim died, or another
        // enemy already holds the victim.
        if (released || !Alive(p) || (p.inAnimationWithEnemy != null && p.inAnimationWithEnemy != this))
        {
            yield return Retreat();
            yield break;
        }

        LockVictim(p);
        Play("eel_grab", 1.1f, 1f, false);
        Shake(p.transform.position, 3f, 8f);
        // Half on the grab, half on release / arrival.
        HurtLocal(p, Mathf.CeilToInt(PipeEelSettings.Damage * 0.5f), PipeEelSettings.CanKill, CauseOfDeath.Strangulation);

        // DRAG.
        float total = 0f;
        for (int i = 1; i < path.Length; i++) total += Vector3.Distance(path[i - 1], path[i]);
        // Paths under 0.5 m, including the zero-length fallback, drag for 0.8 s instead of
        // DragTime.
        float dragDur = total < 0.5f ? 0.8f : PipeEelSettings.DragTime;
        t = 0f;
        float dragSfx = 0f;
        while (t < dragDur && !released && Alive(p))
        {
            t += Time.deltaTime;
            // SmoothStep eases the drag in and out: halfway through the time gives half the
            // distance, with slower starts and ends.
            float d = total * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / dragDur));
            dragSfx -= Time.deltaTime;
            if (dragSfx <= 0f) { dragSfx = 0.6f; Play("eel_drag", 0.8f, UnityEngine.Random.Range(0.9f, 1.1f), false); }
            if (local) PutLocal(p, Along(path, d));
            Vector3 chest = p.transform.position + Vector3.up * 0.9f;
            // Places the head 0.35 m ahead of the chest in the drag direction, so the mouth leads
            // the victim along the path.
            Vector3 ahead = Along(path, d + 0.6f) - Along(path, d);
            PushHead(chest + ahead.normalized * 0.35f);
            yield return null;
        }
        // The remainder is dealt whenever the victim is still alive, whether the drag finished or
        // a hit set released.
        if (Alive(p)) HurtLocal(p, PipeEelSettings.Damage - Mathf.CeilToInt(PipeEelSettings.Damage * 0.5f), PipeEelSettings.CanKill, CauseOfDeath.Strangulation);
        FreeVictimLocal();
        yield return Retreat();
    }

    private IEnumerator Retreat()
    {
        // Only the server switches state; clients follow the synced state.
        if (IsServer && !isEnemyDead) SwitchToBehaviourState(2);
        Play("eel_hurt", 0.6f, 1.3f, true);
        yield return new WaitForSeconds(0.25f);
        // Eats the trail from the head end at RetreatSpeed metres per second, so the body streams
        // back along the route it came out by.
        while (trail.Count > 1 && !isEnemyDead)
        {
            float budget = RetreatSpeed * Time.deltaTime;
            while (budget > 0f && trail.Count > 1)
            {
                float seg = Vector3.Distance(trail[0], trail[1]);
                if (seg <= budget) { budget -= seg; trail.RemoveAt(0); }
                else { trail[0] = Vector3.MoveTowards(trail[0], trail[1], budget); budget = 0f; }
            }
            // Stops once the head is more than 0.6 m behind the mouth along outDir, which means it
            // is back inside the duct.
            if (Vector3.Dot(trail[0] - mouth, outDir) < -0.6f) break;  // tail gone
            yield return null;
        }
        // Killed mid-retreat, it stays out and visible so MobUpdate can settle the corpse.
        if (isEnemyDead) yield break;
        SetOut(false);
        strike = null;
        // Returning to state 0 lets DoAIInterval tick its timers and roll strikes again.
        if (IsServer) SwitchToBehaviourState(0);
    }

    private static Vector3 Along(Vector3[] path, float d)
    {
        // Along walks the polyline by distance; any distance past the end clamps to the last
        // point, and zero-length legs return their end point.
        if (path.Length == 1) return path[0];
        for (int i = 1; i < path.Length; i++)
        {
            float seg = Vector3.Distance(path[i - 1], path[i]);
            if (d <= seg) return Vector3.Lerp(path[i - 1], path[i], seg > 0.0001f ? d / seg : 1f);
            d -= seg;
        }
        return path[path.Length - 1];
    }

    // Position on the trail at distance `s`, counted from the head.
    private Vector3 At(float s)
    {
        // A distance beyond the trail's end carries on straight into the duct along -outDir, so
        // trailing segments line up with the vent axis.
        if (trail.Count == 0) return mouth;
        for (int i = 1; i < trail.Count; i++)
        {
            float seg = Vector3.Distance(trail[i - 1], trail[i]);
            if (s <= seg) return Vector3.Lerp(trail[i - 1], trail[i], seg > 0.0001f ? s / seg : 1f);
            s -= seg;
        }
        return trail[trail.Count - 1] - outDir * s;
    }

    // A forward vector may come out near-zero, which LookRotation refuses with a
    // log error every frame.
    private static Quaternion Look(Vector3 fwd, float roll)
    {
        if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
        // A near-vertical forward swaps the up hint to right, which keeps LookRotation well
        // defined.
        Vector3 up = Mathf.Abs(fwd.normalized.y) < 0.95f ? Vector3.up : Vector3.right;
        return Quaternion.LookRotation(fwd, up) * Quaternion.Euler(0, 0, roll);
    }

    // Every part explicitly posed, every frame, along the trail.
    protected override void MobUpdate(float dt)
    {
        if (!outNow || trail.Count == 0 || head == null) return;

        // Dying, the body settles onto the floor below each way-point that is
        // out of the vent.
        if (isEnemyDead && deadT < SettleSeconds)
        {
            deadT += dt;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            for (int i = 0; i < trail.Count; i++)
            {
                // Way-points less than 0.1 m out of the mouth plane count as still in the vent and
                // are not dropped.
                if (Vector3.Dot(trail[i] - mouth, outDir) < 0.1f) continue;
                // Casts down 6 m from 0.2 m above each point and moves it towards the floor plus
                // 0.15 m at 6 m/s, for up to 1.5 s after death.
                if (Physics.Raycast(trail[i] + Vector3.up * RayUp, Vector3.down, out RaycastHit hit, RayDown, mask, QueryTriggerInteraction.Ignore))
                    trail[i] = Vector3.MoveTowards(trail[i], hit.point + Vector3.up * GroundOffset, 6f * dt);
            }
        }

        // The slither phase freezes once dead.
        wiggle += dt * (isEnemyDead ? 0f : 9f);

        Vector3 h = At(0f);
        head.position = h;
        head.rotation = Look(h - At(0.25f), 0f);

        for (int i = 0; i < segs.Length; i++)
        {
            // Segment i starts segOffset + i·segLen behind the head and aims back at the point one
            // segLen further: for i = 2, at 1.675 m and 2.175 m.
            float d = segOffset + segLen * i;
            Vector3 p0 = At(d), p1 = At(d + segLen);
            // A ±12° sine yaw, shifted 0.7 rad per segment, makes the wave travel down the body.
            float yaw = isEnemyDead ? 0f : Mathf.Sin(wiggle - i * 0.7f) * 12f;   // slither
            segs[i].position = p0;
            segs[i].rotation = Look(p0 - p1, 0f) * Quaternion.Euler(0, yaw, 0);
        }

        if (hitbox) { hitbox.position = h; hitbox.rotation = head.rotation; }
        if (scanT) scanT.position = h + Vector3.up * 0.3f;
    }

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        // Hits while hidden do nothing beyond the base call.
        if (isEnemyDead || !outNow) return;
        Play("eel_hurt", 1f, UnityEngine.Random.Range(0.9f, 1.1f), true);
        // Only the owner changes HP; a hit that does not kill broadcasts the release to every
        // client.
        if (!IsOwner) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
        else ReleaseClientRpc();
    }

    [ClientRpc]
    private void ReleaseClientRpc()
    {
        released = true;
        FreeVictimLocal();
    }

    public override void KillEnemy(bool destroy = false)
    {
        // Setting released before the base kill ends any lunge or drag loop that is still running
        // elsewhere.
        released = true;
        if (strike != null) { StopCoroutine(strike); strike = null; }
        base.KillEnemy(destroy);
        Play("eel_hurt", 1.2f, 0.7f, true);
        if (scan) scan.subText = "Dead.";
    }

    /// <summary>
    /// Spacing between the initial trail points, in metres.
    /// </summary>
    private const float SampleStep = 0.1f;
    /// <summary>
    /// Upper limit on trail length; PushHead drops the oldest points beyond it.
    /// </summary>
    private const int MaxTrailPoints = 3000;
    /// <summary>
    /// Metres of trail eaten per second while retreating.
    /// </summary>
    private const float RetreatSpeed = 10f;
    private const float SettleSeconds = 1.5f;
    private const float RayUp = 0.2f;
    private const float RayDown = 6f;
    private const float GroundOffset = 0.15f;

    private Transform head;
    private Transform[] segs;
    private Transform hitbox;
    private Transform scanT;
    private Vector3 mouth;
    private Vector3 floor;
    private bool homed;
    private bool outNow;
    private Coroutine strike;
    private float relocateTimer;
    private float rollTimer;
    private bool released;
    private float wiggle;
    private float deadT;

    private float segLen = 0.5f;
    private float segOffset = 0.675f;      // head-to-Seg00 resting gap, from the rig
    private Vector3 outDir = Vector3.forward;
    private readonly List<Vector3> trail = new List<Vector3>();
    /// <summary>
    /// Counted down by idle AI intervals, so the first strike roll comes about 10 s after spawning
    /// and the first rattle about 8 s.
    /// </summary>
    private float cooldown = 10f;
    private float rattleTimer = 8f;
}
