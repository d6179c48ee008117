/*
 * Registers a configurable outdoor mob and runs its behaviour. Register reads config into
 * BellwetherSettings, builds the enemy through MobFactory, and records it with LethalLib and
 * MobSpawns. During play, DoAIInterval counts down to a ring. A ring switches to behaviour state
 * 1, halts the agent, broadcasts RingClientRpc, makes an audible noise and starts Lure, which
 * redirects nearby enemies for LureSeconds. After a 3.5 s hold it returns to state 0 and wanders
 * between AI nodes kept clear of the ship. MobUpdate animates every frame from position deltas and
 * the shared state index, while contact and hit handlers use contactCd and enemyHP.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MobPack.Mobs
{
    // Bellwether: a big, slow outdoor wanderer. Every so often it stops and RINGS (a deep bell);
    // outdoor enemies within PullRadius of it drop what they were doing and come over (ones already
    // chasing a player only when OverrideChasing is set). The Bellwether itself barely does anything
    // otherwise; standing under it as it walks past is the hazard.
    public class BellwetherAI : MobAI
    {
        // part ids
        int iBody, iNeck, iHead, iBell, iClapper, iFL, iFR, iBL, iBR, iFLL, iFRL, iBLL, iBRL;
        /// <summary>
        /// Point the ring noise comes from; when it is null, a point 4 m above the mob is used
        /// instead.
        /// </summary>
        Transform bellMouth;

        /// <summary>
        /// Seconds until the next ring. It keeps counting down during the ringing hold, so the 3.5
        /// s pause eats into the next interval.
        /// </summary>
        float ringTimer;
        /// <summary>
        /// swing is the bell angle in degrees and swingVel its rate, integrated as a damped spring
        /// in MobUpdate; rings, hits and strides add impulses to swingVel.
        /// </summary>
        float walkPhase, walkAmt, swing, swingVel;
        /// <summary>
        /// contactCd counts down per frame in MobUpdate; nodeTimer counts down per AI interval and
        /// forces a new wander pick at zero.
        /// </summary>
        float contactCd, nodeTimer;
        /// <summary>
        /// Sign of the last stride's lift, so step sound and shake fire only when the sign flips.
        /// </summary>
        float stepSide;
        /// <summary>
        /// Death pose progress, moved from 0 to 1 over 2 s.
        /// </summary>
        float deadT;
        float ringHold;   // stopped-to-ring pause remaining
        /// <summary>
        /// Only counts down while wandering, so the first groan comes after roughly 20 s of
        /// unstunned, non-ringing time.
        /// </summary>
        float groanTimer = 20f;
        Vector3 lastPos;
        /// <summary>
        /// Handle of the running Lure coroutine, kept so a new ring or a death can stop it.
        /// </summary>
        Coroutine lure;

        /// <summary>
        /// Returns before building anything when disabled. Each value is clamped after reading, and
        /// RingMax uses RingMin as its lower bound, so a config of min 40 and max 30 yields 40–40.
        /// </summary>
        internal static void Register(ConfigFile cfg)
        {
            if (!cfg.Bind("Bellwether", "Enabled", true,
                    "Add the Bellwether (outdoor): a huge slow ram that rings a bell, pulling nearby enemies toward it.").Value) return;
            var rarity = cfg.Bind("Bellwether", "Rarity", 20,
                "Outdoor spawn weight on each allowed moon. Higher = more common (vanilla outdoor weights are roughly 10-80). 0 = never spawns.").Value;
            var moons = cfg.Bind("Bellwether", "Moons", "All",
                "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Always outdoors.").Value;
            var maxCount = Mathf.Max(1, cfg.Bind("Bellwether", "MaxCount", 1,
                "Most Bellwethers alive at once.").Value);
            BellwetherSettings.RingMin = Mathf.Clamp(cfg.Bind("Bellwether", "RingIntervalMin", 25f,
                "Shortest gap between bell rings (seconds).").Value, 5f, 600f);
            BellwetherSettings.RingMax = Mathf.Clamp(cfg.Bind("Bellwether", "RingIntervalMax", 45f,
                "Longest gap between bell rings (seconds).").Value, BellwetherSettings.RingMin, 900f);
            BellwetherSettings.LureEnemies = cfg.Bind("Bellwether", "LureEnemies", true,
                "Each ring pulls nearby outdoor enemies toward the Bellwether. false = it just rings (and makes noise).").Value;
            BellwetherSettings.PullRadius = Mathf.Clamp(cfg.Bind("Bellwether", "PullRadius", 90f,
                "Enemies within this many metres are pulled toward it.").Value, 5f, 400f);
            BellwetherSettings.LureSeconds = Mathf.Clamp(cfg.Bind("Bellwether", "LureSeconds", 12f,
                "How long each ring keeps pulling enemies.").Value, 1f, 120f);
            BellwetherSettings.OverrideChasing = cfg.Bind("Bellwether", "OverrideChasing", false,
                "Also pull enemies that are already chasing a player (can save, or doom, someone).").Value;
            BellwetherSettings.ContactDamage = Mathf.Max(0, cfg.Bind("Bellwether", "ContactDamage", 10,
                "Damage while standing under/against it (once per ContactCooldown). Player health is 100. 0 = harmless.").Value);
            BellwetherSettings.ContactCooldown = Mathf.Clamp(cfg.Bind("Bellwether", "ContactCooldown", 2f,
                "Seconds between contact damage ticks.").Value, 0.2f, 30f);
            BellwetherSettings.Speed = Mathf.Clamp(cfg.Bind("Bellwether", "Speed", 1.6f,
                "Walking speed (player walk is ~4.6).").Value, 0.2f, 8f);
            BellwetherSettings.HP = Mathf.Max(1, cfg.Bind("Bellwether", "HP", 20,
                "Shovel hits to kill it.").Value);
            float scale = BellwetherSettings.Scale = Mathf.Clamp(cfg.Bind("Bellwether", "Scale", 1.6f,
                "Size multiplier. 1.0 = the 1.0.0 size (~6.4 m tall); 1.6 = ~10.3 m. Its collider, contact-damage area, scan node and bell sound scale with it.").Value, 0.5f, 3f);
            // The distance is scaled by scale/1.6, then clamped: 28 at scale 0.8 becomes 14, and
            // at scale 3 becomes 52.5.
            BellwetherSettings.ShipKeepAway = Mathf.Clamp(cfg.Bind("Bellwether", "ShipKeepAway", 28f,
                "It never wanders closer than this many metres to the ship (so it doesn't walk through it). Scaled with Scale/1.6.").Value * (scale / 1.6f), 8f, 120f);

            // Geometry grows with scale, but the agent radius is capped: at 1.6 it is 2.08, and
            // from about 1.85 upward it stays at 2.4. audioMax at 1.6 is 220×√1.6 ≈ 278.
            var spec = new MobSpec
            {
                id = "Bellwether", enemyName = "Bellwether",
                model = "Bellwether", keyword = "bellwether", outside = true, hp = BellwetherSettings.HP,
                maxCount = maxCount, power = 1f,
                agentRadius = Mathf.Min(1.3f * scale, 2.4f), agentHeight = 6f * scale, speed = BellwetherSettings.Speed, angular = 45f, accel = 3f,
                hitCenter = new Vector3(0, 3.4f, 0) * scale, hitSize = new Vector3(2.3f, 6.8f, 3.8f) * scale,
                scanPos = new Vector3(0, 5.6f, 0.5f) * scale, scanHeader = "Bellwether", scanSub = "Don't stand under it.",
                audioMax = Mathf.Min(220f * Mathf.Sqrt(scale), 400f), voiceMax = 90f * Mathf.Sqrt(scale),
                bestiary = "BELLWETHER\n\nSigurd's danger level: 15% (by itself)\n\nScientific name: Ovis campanifera gigas\n\n" +
                    "A placid grazing animal the size of a house, carried on four absurdly long legs, with " +
                    "a great iron bell hanging from its neck. Nobody knows whether the bell grows there or " +
                    "whether someone put it on one.\n\n" +
                    "Every half-minute or so it stops and rings. Everything else that lives outside hears it " +
                    "and comes. The Bellwether itself is almost harmless (just don't stand under it), but the " +
                    "company it keeps is not. Use the ringing to know where the herd is gathering - or stay " +
                    "well away.",
            };
            var ai = MobFactory.Build<BellwetherAI>(spec, out var enemy, out var node, out var keyword);
            enemy.isOutsideEnemy = true;
            // The visual model is scaled here, separately from the collider and agent sizes set in
            // the spec.
            ai.rig.model.localScale = Vector3.one * scale;
            // Registered with LevelTypes.None. The moon filter and rarity are carried in the
            // MobSpawns entry added next.
            LethalLib.Modules.Enemies.RegisterEnemy(enemy, rarity,
                LethalLib.Modules.Levels.LevelTypes.None, LethalLib.Modules.Enemies.SpawnType.Outside,
                node, keyword);
            // Only this entry clamps rarity to zero or more; the LethalLib call above gets it
            // unclamped.
            MobSpawns.Entries.Add(new MobSpawns.Entry { type = enemy, rarity = Mathf.Max(0, rarity), moons = moons, outside = true });
            Plugin.Log.LogInfo($"Bellwether registered (scale {scale}, weight {rarity}, moons '{moons}', ring {BellwetherSettings.RingMin}-{BellwetherSettings.RingMax}s, pull {BellwetherSettings.PullRadius}m).");
        }

        /// <summary>
        /// Part indices are resolved by name once, so the rig must name its parts exactly this way.
        /// lastPos starts at the spawn point so the first frame's speed is zero.
        /// </summary>
        protected override void OnMobStart()
        {
            iBody = rig.PartIndex("Body");
            iNeck = rig.PartIndex("Neck");
            iHead = rig.PartIndex("Head");
            iBell = rig.PartIndex("Bell");
            iClapper = rig.PartIndex("Clapper");
            iFL = rig.PartIndex("LegFL"); iFR = rig.PartIndex("LegFR"); iBL = rig.PartIndex("LegBL"); iBR = rig.PartIndex("LegBR");
            iFLL = rig.PartIndex("LegFLLower"); iFRL = rig.PartIndex("LegFRLower");
            iBLL = rig.PartIndex("LegBLLower"); iBRL = rig.PartIndex("LegBRLower");
            bellMouth = rig.Anchor("BellMouth");
            enemyHP = BellwetherSettings.HP;
            lastPos = transform.position;
            // The first ring comes sooner than later ones: 8 s up to RingMin.
            ringTimer = Random.Range(8f, BellwetherSettings.RingMin);
            if (agent) agent.speed = BellwetherSettings.Speed;
            if (creatureSFX) creatureSFX.priority = 64;
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Nothing runs once dead, being removed, or after every player is dead.
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead) return;
            float dt = AIIntervalTime;
            // While stunned the agent is halted and every timer pauses. Speed is restored at the
            // end of a ringing hold or on the next wandering interval.
            if (stunNormalizedTimer > 0)
            {
                if (agent) agent.speed = 0f;
                return;
            }
            ringTimer -= dt;
            // State 1 means ringing. MobUpdate reads the same index to pose the head and turn the
            // body.
            if (currentBehaviourStateIndex == 1)   // ringing: hold still briefly
            {
                ringHold -= dt;
                if (ringHold <= 0)
                {
                    SwitchToBehaviourState(0);
                    if (agent) agent.speed = BellwetherSettings.Speed;
                }
                return;
            }
            // Ring order: schedule the next ring, start the hold, switch state, stop and clear the
            // path, then play effects, noise and the lure.
            if (ringTimer <= 0f)
            {
                ringTimer = Random.Range(BellwetherSettings.RingMin, BellwetherSettings.RingMax);
                ringHold = 3.5f;
                SwitchToBehaviourState(1);
                // ResetPath keeps the agent from resuming its old destination when speed returns.
                if (agent) { agent.speed = 0f; if (agent.isOnNavMesh) agent.ResetPath(); }
                RingClientRpc();
                Vector3 bm = bellMouth ? bellMouth.position : transform.position + Vector3.up * 4f;
                // Noise radius is min(PullRadius, 60×Scale). With defaults that is min(90, 96) =
                // 90. Any exception from the call is swallowed.
                try { RoundManager.Instance.PlayAudibleNoise(bm, Mathf.Min(BellwetherSettings.PullRadius, 60f * BellwetherSettings.Scale), 1f, 0, false, 7771); } catch { }
                if (BellwetherSettings.LureEnemies)
                {
                    // A new ring restarts the pull, so only one Lure runs per Bellwether even when
                    // LureSeconds exceeds the ring gap.
                    if (lure != null) StopCoroutine(lure);
                    lure = StartCoroutine(Lure());
                }
                return;
            }
            groanTimer -= dt;
            if (groanTimer <= 0f)
            {
                groanTimer = Random.Range(18f, 40f);
                GroanClientRpc();
            }
            if (agent) agent.speed = BellwetherSettings.Speed;
            // keep away from the ship, wander, occasionally stop
            var ship = ShipPos();
            var keepAway = BellwetherSettings.ShipKeepAway;
            // Inside the keep-away circle it heads outward to about keepAway+12 m from the ship.
            // At 20 m with keepAway 28, it aims 20 m further out, sampled within 12 m.
            if (FlatDist(transform.position, ship) < keepAway)
            {
                var away = transform.position - ship; away.y = 0f;
                // Directly above the ship centre there is no outward direction, so it uses
                // forward.
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                // nodeTimer is set to 8, so after leaving the circle it keeps this escape path for
                // up to 8 s unless it arrives first.
                if (NavMesh.SamplePosition(transform.position + away.normalized * (keepAway + 12f - FlatDist(transform.position, ship)), out var nh, 12f, -1)) { SetDestinationToPosition(nh.position, true); nodeTimer = 8f; return; }
            }
            nodeTimer -= dt;
            // Picks again when the timer runs out or the current path is within 2 m of its end.
            if (nodeTimer <= 0f || (agent && agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 2f))
            {
                nodeTimer = Random.Range(25f, 45f);
                // Falls back to a tag search when allAINodes is unset or empty.
                var nodes = allAINodes != null && allAINodes.Length > 0 ? allAINodes : GameObject.FindGameObjectsWithTag("OutsideAINode");
                if (nodes != null && nodes.Length > 0)
                {
                    // Prefers nodes 8–70 m away whose straight line stays beyond 0.75×keepAway of
                    // the ship. Otherwise it takes any node clear of the ship by keepAway+4. With
                    // neither, the old path stands.
                    var safe = nodes.Where(n => n != null && FlatDist(n.transform.position, ship) > keepAway + 4f).ToList();
                    var here = safe.Where(n => { float d = Vector3.Distance(n.transform.position, transform.position); return d > 8f && d < 70f && !PathPassesShip(transform.position, n.transform.position, ship, keepAway * 0.75f); }).ToList();
                    var pick = here.Count > 0 ? here[Random.Range(0, here.Count)]
                             : safe.Count > 0 ? safe[Random.Range(0, safe.Count)] : null;
                    if (pick != null) SetDestinationToPosition(pick.transform.position, true);
                }
            }
        }

        /// <summary>
        /// Without a ship the far-off fallback point puts every distance check well beyond
        /// keep-away, so ship avoidance does nothing.
        /// </summary>
        static Vector3 ShipPos()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return new Vector3(9999f, 0f, 9999f);
            if (sor.shipBounds != null) return sor.shipBounds.bounds.center;
            if (sor.elevatorTransform != null) return sor.elevatorTransform.position;
            return new Vector3(9999f, 0f, 9999f);
        }

        /// <summary>
        /// Horizontal distance; height is ignored.
        /// </summary>
        static float FlatDist(Vector3 a, Vector3 b) { a.y = 0f; b.y = 0f; return Vector3.Distance(a, b); }

        // Does the straight segment a->b pass within r of the ship (XZ)?
        static bool PathPassesShip(Vector3 a, Vector3 b, Vector3 ship, float r)
        {
            a.y = b.y = ship.y = 0f;
            // Projects the ship onto the segment, with t clamped to 0–1. From (0,0) to (10,0) with
            // the ship at (5,3), t = 0.5, the closest point is (5,0) and the distance is 3.
            // Segments under 0.1 m use a alone.
            var ab = b - a; float t = ab.sqrMagnitude > 0.01f ? Mathf.Clamp01(Vector3.Dot(ship - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector3.Distance(a + ab * t, ship) < r;
        }

        // Pull outdoor enemies toward this spot for a while. Only enemies this client owns are
        // redirected. Already-dead ones skipped.
        IEnumerator Lure()
        {
            // Re-scans every 0.5 s until LureSeconds elapse, so enemies that wander into range
            // later are pulled too. Only the first scan's count is logged.
            float until = Time.time + BellwetherSettings.LureSeconds;
            int pulled = 0; bool logged = false;
            while (Time.time < until && !isEnemyDead && !removing)
            {
                pulled = 0;
                var enemies = RoundManager.Instance != null ? RoundManager.Instance.SpawnedEnemies : null;
                if (enemies != null)
                    foreach (var e in enemies.ToList())
                    {
                        // Skips other Bellwethers, dead or non-owned or indoor enemies, those
                        // without a usable agent, those mid special animation, and those beyond
                        // PullRadius.
                        if (e == null || e == this || e is BellwetherAI) continue;
                        if (e.isEnemyDead || !e.IsOwner || !e.isOutside) continue;
                        if (e.agent == null || !e.agent.enabled || !e.agent.isOnNavMesh) continue;
                        if (e.inSpecialAnimation) continue;
                        if (Vector3.Distance(e.transform.position, transform.position) > BellwetherSettings.PullRadius) continue;
                        // Enemies moving toward a target player are left alone unless
                        // OverrideChasing is on, in which case that flag is cleared.
                        if (!BellwetherSettings.OverrideChasing && e.movingTowardsTargetPlayer && e.targetPlayer != null) continue;
                        try
                        {
                            if (e.currentSearch != null && e.currentSearch.inProgress) e.StopSearch(e.currentSearch, true);
                            if (BellwetherSettings.OverrideChasing) e.movingTowardsTargetPlayer = false;
                            // Spreads pulled enemies on a 6 m ring by index. Index 3 gives 141°.
                            // The point is snapped within 6 m on the enemy's own area mask, or
                            // kept raw if sampling fails.
                            Vector3 dest = transform.position + Quaternion.Euler(0f, (e.thisEnemyIndex * 47) % 360, 0f) * Vector3.forward * 6f;
                            if (NavMesh.SamplePosition(dest, out var h, 6f, e.agent.areaMask)) dest = h.position;
                            e.SetDestinationToPosition(dest, false);
                            pulled++;
                        }
                        catch { }
                    }
                if (!logged) { logged = true; Plugin.Log.LogInfo($"[MobPack] Bellwether rang: pulling {pulled} enemies for {BellwetherSettings.LureSeconds}s."); }
                yield return new WaitForSeconds(0.5f);
            }
            lure = null;
        }

        [ClientRpc]
        void RingClientRpc()
        {
            // On a server or host outside the Execute stage the call is sent to clients. Effects
            // run only when the handler below re-enters it in the Execute stage on a client or
            // host.
            var nm = NetworkManager; if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Execute && (nm.IsServer || nm.IsHost))
            {
                var p = __beginSendClientRpc(3659756068u, default, RpcDelivery.Reliable);
                __endSendClientRpc(ref p, 3659756068u, default, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!nm.IsClient && !nm.IsHost)) return;
            // Resets the stage so a later direct call sends again instead of executing.
            __rpc_exec_stage = __RpcExecStage.Send;
            float sc = BellwetherSettings.Scale;
            swingVel += 260f;                                          // bell strikes
            // At Scale 1.6 the volume is min(1.3×1.265, 2) ≈ 1.64 and pitch is about 1/1.151 ≈
            // 0.87 of the random base.
            Play("bell_ring", Mathf.Min(1.3f * Mathf.Sqrt(sc), 2f), Random.Range(0.97f, 1.03f) / Mathf.Pow(sc, 0.3f), false, 0f);    // pitch falls as it gets bigger
            // Shake radius and strength scale linearly: 12.8 and 48 at Scale 1.6.
            MobAI.Shake(transform.position, 8f * sc, 30f * sc);                   // heavy bell, long felt radius
        }

        [ClientRpc]
        void GroanClientRpc()
        {
            var nm = NetworkManager; if (nm == null || !nm.IsListening) return;
            if (__rpc_exec_stage != __RpcExecStage.Execute && (nm.IsServer || nm.IsHost))
            {
                var p = __beginSendClientRpc(3019314371u, default, RpcDelivery.Reliable);
                __endSendClientRpc(ref p, 3019314371u, default, RpcDelivery.Reliable);
            }
            if (__rpc_exec_stage != __RpcExecStage.Execute || (!nm.IsClient && !nm.IsHost)) return;
            __rpc_exec_stage = __RpcExecStage.Send;
            Play("bell_groan", 1f, Random.Range(0.85f, 1.05f), true, 0f);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // One damage tick per ContactCooldown, and none when ContactDamage is 0.
            if (isEnemyDead || contactCd > 0 || BellwetherSettings.ContactDamage <= 0) return;
            var player = MeetsStandardPlayerCollisionConditions(other);
            if (player == null) return;
            // The cooldown starts before damage so repeated collision calls in the same window do
            // nothing.
            contactCd = BellwetherSettings.ContactCooldown;
            // Pushes horizontally away from the mob's origin. A player exactly at the origin gets
            // a zero push.
            var away = player.transform.position - transform.position; away.y = 0f;
            player.DamagePlayer(BellwetherSettings.ContactDamage, true, true, CauseOfDeath.Crushing, 0, false, away.normalized * 6f);
            player.externalForceAutoFade += away.normalized * 6f;
            Play("bell_step", 1f, 0.8f, false, 0f);
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            // The sound and swing play on every client that runs this, but HP is reduced only on
            // the owner.
            if (isEnemyDead) return;
            Play("bell_hurt", 1f, Random.Range(0.9f, 1.1f), true, 0f);
            swingVel += 60f;
            if (!IsOwner) return;
            // Damage equals force, so with the default HP of 20, twenty force-1 hits kill it.
            enemyHP -= force;
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
        }

        public override void KillEnemy(bool destroy = false)
        {
            // Stops pulling before the base kill so enemies are no longer redirected after death.
            if (lure != null) { StopCoroutine(lure); lure = null; }
            base.KillEnemy(destroy);
            Play("bell_hurt", 1.3f, 0.6f / Mathf.Pow(BellwetherSettings.Scale, 0.2f), true, 0f);
            Play("bell_small", 1f, 0.8f, false, 0f);
            if (scan) scan.subText = "Dead.";
        }

        protected override void MobUpdate(float dt)
        {
            if (contactCd > 0) contactCd -= dt;
            // bell swing: spring back toward rest
            swingVel += (-swing * 9f - swingVel * 0.9f) * dt;
            swing += swingVel * dt;
            swing = Mathf.Clamp(swing, -45f, 45f);
            rig.Pose(iBell, new Vector3(swing, 0f, swing * 0.15f));
            rig.Pose(iClapper, new Vector3(-swing * 0.6f, 0f, 0f));

            // Smoothstep of deadT eases the collapse pose over 2 s. The top leg joints splay
            // outward by side sign.
            if (isEnemyDead)
            {
                deadT = Mathf.MoveTowards(deadT, 1f, dt * 0.5f);
                float e = deadT * deadT * (3f - 2f * deadT);
                rig.Pose(iBody, new Vector3(0f, 0f, 18f * e), new Vector3(0f, -3.9f * e, 0f));
                foreach (var (top, lower, sign) in new[] { (iFL, iFLL, -1f), (iFR, iFRL, 1f), (iBL, iBLL, -1f), (iBR, iBRL, 1f) })
                { rig.Pose(top, new Vector3(-60f * e, 0f, sign * 35f * e), new Vector3(0f, -3.6f * e, 0f)); rig.Pose(lower, new Vector3(120f * e, 0f, 0f)); }
                rig.Pose(iNeck, new Vector3(30f * e, 0f, 0f)); rig.Pose(iHead, new Vector3(20f * e, 0f, 15f * e));
                return;
            }
            // Speed comes from transform displacement rather than the agent, so every client
            // animates alike.
            Vector3 d = transform.position - lastPos; lastPos = transform.position;
            float spd = dt > 0 ? new Vector3(d.x, 0, d.z).magnitude / dt : 0f;
            // walkAmt eases 0↔1 at 1.5 per second, crossing the 0.15 m/s movement threshold.
            walkAmt = Mathf.MoveTowards(walkAmt, spd > 0.15f ? 1f : 0f, dt * 1.5f);
            // At speed 1.6 and Scale 1.6 the phase grows 0.45 per second. One sine cycle takes 2
            // phase units, about 4.4 s, with two step events.
            walkPhase += dt * Mathf.Clamp(spd, 0f, 5f) * 0.45f / BellwetherSettings.Scale;
            float lift = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            // step shake on each stride: thunder through the ground a player standing near can feel
            if (walkAmt > 0.4f && Mathf.Sign(lift) != stepSide)
            {
                stepSide = Mathf.Sign(lift);
                float sc = BellwetherSettings.Scale;
                Play("bell_step", Mathf.Min(0.9f * Mathf.Sqrt(sc), 1.4f), Random.Range(0.85f, 1.05f) / Mathf.Pow(sc, 0.3f), false, 0f);
                MobAI.Shake(transform.position, 0f, 14f * sc);
                swingVel += 10f * stepSide;
            }
            // Diagonal leg pairs swing opposite each other.
            rig.Pose(iFL, new Vector3(-16f * lift, 0f, 0f)); rig.Pose(iBR, new Vector3(-16f * lift, 0f, 0f));
            rig.Pose(iFR, new Vector3(16f * lift, 0f, 0f));  rig.Pose(iBL, new Vector3(16f * lift, 0f, 0f));
            // Lower-leg bend is a quarter cycle ahead of lift; each diagonal pair bends only on
            // its half.
            float bend = Mathf.Cos(walkPhase * Mathf.PI) * walkAmt;
            rig.Pose(iFLL, new Vector3(Mathf.Max(0f, bend) * 22f, 0f, 0f));
            rig.Pose(iBRL, new Vector3(Mathf.Max(0f, bend) * 22f, 0f, 0f));
            rig.Pose(iFRL, new Vector3(Mathf.Max(0f, -bend) * 22f, 0f, 0f));
            rig.Pose(iBLL, new Vector3(Mathf.Max(0f, -bend) * 22f, 0f, 0f));
            rig.Pose(iBody, new Vector3(0f, 0f, lift * 2.5f), new Vector3(0f, Mathf.Abs(bend) * 0.12f - 0.06f * walkAmt + Mathf.Sin(Time.time * 0.9f) * 0.03f * (1f - walkAmt), 0f));
            bool ringing = currentBehaviourStateIndex == 1;
            // Grazing sway fades out as walking takes over.
            float graze = Mathf.Sin(Time.time * 0.35f) * (1f - walkAmt);
            rig.Pose(iNeck, new Vector3((ringing ? -12f : 6f * graze) + 2f * bend, 0f, 0f));
            rig.Pose(iHead, new Vector3(ringing ? -14f : 4f * graze, Mathf.Sin(Time.time * 0.21f) * 10f, 0f));
            // Only the owner turns the body, 6° per second while ringing.
            if (ringing && IsOwner) transform.rotation *= Quaternion.Euler(0f, 6f * dt, 0f);   // slow turn while ringing
        }

        // ── networking ────────────────────────────────────────────────────────────────────────
        protected override void __initializeVariables() { base.__initializeVariables(); }
        /// <summary>
        /// Maps each message id to its handler so clients can dispatch the two ClientRpcs.
        /// </summary>
        protected override void __initializeRpcs()
        {
            __registerRpc(3659756068u, __rpc_handler_3659756068, "RingClientRpc");
            __registerRpc(3019314371u, __rpc_handler_3019314371, "GroanClientRpc");
            base.__initializeRpcs();
        }
        /// <summary>
        /// Runs the Rpc in the Execute stage, then restores Send.
        /// </summary>
        static void __rpc_handler_3659756068(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var nm = target.NetworkManager; if (nm == null || !nm.IsListening) return;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((BellwetherAI)target).RingClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }
        static void __rpc_handler_3019314371(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
        {
            var nm = target.NetworkManager; if (nm == null || !nm.IsListening) return;
            target.__rpc_exec_stage = __RpcExecStage.Execute;
            ((BellwetherAI)target).GroanClientRpc();
            target.__rpc_exec_stage = __RpcExecStage.Send;
        }
        protected internal override string __getTypeName() => "BellwetherAI";
    }
}
