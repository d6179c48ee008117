/*
 * Adds a large indoor enemy that turns off the facility power shortly after it spawns, then moves
 * toward recent noises and deals heavy contact damage while the power stays off. Register reads
 * config into LightsOutSettings and registers the enemy once at load. OnMobStart lets only one
 * instance per round survive, and the server then cuts power through a client RPC. The owner's
 * DetectNoise stores the loudest recent noise, and DoAIInterval uses it to choose between retreat,
 * hunt and prowl, re-checking the breaker every interval. MobUpdate runs on every client and
 * drives the procedural pose, footsteps and ambient sounds from movement and the synced behaviour
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;

namespace MobPack.Mobs
{
    /// <summary>
    /// Lights Out. An indoor mob. When it spawns, the facility power goes off and
    /// every light inside goes dark. It stalks in the dark by sound, and its touch is
    /// lethal. The only way to make it retreat is to put the lights back on: find the
    /// breaker box, throw every switch back up.
    /// </summary>
    public class LightsOutAI : MobAI
    {
        /// <summary>
        /// Behaviour state indices passed to SwitchToBehaviourState; clients read
        /// currentBehaviourStateIndex for animation, sound and damage choices.
        /// </summary>
        private const int StProwl = 0;
        private const int StHunt = 1;
        private const int StWeak = 2;

        /// <summary>
        /// Rig part indices, resolved once in OnMobStart and used by every rig.Pose call in
        /// MobUpdate.
        /// </summary>
        private int iBody;
        private int iHead;
        private int iArmL;
        private int iArmR;
        private int iLegL;
        private int iLegR;

        /// <summary>
        /// The tracked noise: where it was, when it was stored (Time.time), and its
        /// loudness-over-distance score. noiseAt starts at -99 so no hunt begins until a noise is
        /// heard.
        /// </summary>
        private Vector3 noisePos;
        private float noiseAt = -99f;
        private float noiseLoud;
        /// <summary>
        /// Seconds until the next wander or retreat destination is chosen; it counts down in
        /// DoAIInterval and is reset to a random span.
        /// </summary>
        private float wanderT;
        /// <summary>
        /// Per-instance delay between contact hits, counted down each frame in MobUpdate.
        /// </summary>
        private float contactCd;
        private float walkPhase;
        private float walkAmt;
        private float stepSide;
        /// <summary>
        /// Attack lunge weight, set to 1 by AttackClientRpc and eased back to 0 over half a second
        /// to drive the strike pose.
        /// </summary>
        private float lunge;
        private float sniffCd = 4f;
        private float rumbleCd = 6f;
        /// <summary>
        /// Death pose progress from 0 to 1; at 0.8 per second the collapse takes 1.25 seconds.
        /// </summary>
        private float deadT;
        private float powerCheck;
        private bool cut;
        private Vector3 lastPos;

        /// <summary>
        /// Map seed of the last round that kept an instance. It is static, so it is shared by all
        /// instances in the process; -1 means no round yet.
        /// </summary>
        private static int roundGuard = -1;

        internal static void Register(ConfigFile cfg)
        {
            // If disabled, it returns before any registration, so the enemy never exists in the
            // spawn pools.
            bool enabled = cfg.Bind("LightsOut", "Enabled", true, "Add Lights Out (indoor, 1 per round): cuts the facility power, then hunts by sound. Turn the breaker back on to weaken it.").Value;
            if (!enabled)
            {
                return;
            }

            // Rarity is sent unclamped to LethalLib and clamped at 0 for the moon-filtered
            // MobSpawns entry.
            int rarity = cfg.Bind("LightsOut", "Rarity", 15, "Indoor spawn weight on each allowed moon. 0 = never spawns. At most one per round regardless.").Value;
            string moons = cfg.Bind("LightsOut", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            LightsOutSettings.CutPower = cfg.Bind("LightsOut", "CutPower", true, "Cut the facility power when it spawns (the breaker box can turn it back on).").Value;
            LightsOutSettings.RetreatWhenPowered = cfg.Bind("LightsOut", "WeakenWhenPowered", true, "With the power on it is slow, weak and retreats.").Value;
            // Values out of range are clamped rather than rejected: a HearingRange of 200 becomes
            // 100, and a Damage of 0 becomes 1.
            LightsOutSettings.HearingRange = Mathf.Clamp(cfg.Bind("LightsOut", "HearingRange", 30f, "Noises within this many metres (scaled by loudness) draw it in.").Value, 5f, 100f);
            LightsOutSettings.Speed = Mathf.Clamp(cfg.Bind("LightsOut", "HuntSpeed", 5.5f, "Speed when charging a noise in the dark.").Value, 1f, 20f);
            LightsOutSettings.Damage = Mathf.Max(1, cfg.Bind("LightsOut", "Damage", 100, "Damage on contact in the dark. 100 = kill.").Value);
            LightsOutSettings.WeakDamage = Mathf.Max(0, cfg.Bind("LightsOut", "WeakDamage", 20, "Damage on contact when the power is on.").Value);
            LightsOutSettings.HP = Mathf.Max(1, cfg.Bind("LightsOut", "HP", 8, "Shovel hits to kill it (hits count double with the power on).").Value);

            var spec = new MobSpec
            {
                id = "LightsOut",
                enemyName = "Lights Out",
                model = "LightsOut",
                keyword = "lights out",
                outside = false,
                hp = LightsOutSettings.HP,
                maxCount = 1,
                power = 3f,
                agentRadius = 0.9f,
                agentHeight = 2.6f,
                speed = LightsOutSettings.ProwlSpeed,
                angular = 200f,
                accel = 12f,
                hitCenter = new Vector3(0f, 1.3f, 0.2f),
                hitSize = new Vector3(1.8f, 2.4f, 2.6f),
                scanPos = new Vector3(0f, 2.4f, 0.4f),
                scanHeader = "Lights Out",
                scanSub = "Don't make a sound. Find the breaker.",
                audioMax = 25f,
                voiceMax = 30f,
                bestiary =
                    "LIGHTS OUT\n\n" +
                    "Sigurd's danger level: 95% (dark) / 20% (lit)\n\n" +
                    "Scientific name: Unknown\n\n" +
                    "When it arrives, the power goes. Every light in the building, all at once.\n\n" +
                    "It is huge, it has no eyes, and it is almost completely silent. It finds you by the noise you make - " +
                    "running, talking, dropping things. In the dark its touch kills.\n\n" +
                    "It hates the light. Someone has to find the breaker box and throw the switches back. Then run the other way.",
            };

            // Build creates the EnemyType and terminal entries from the spec. MaxCount is set
            // again on the result so the spawner caps it at one.
            MobFactory.Build<LightsOutAI>(spec, out EnemyType type, out TerminalNode node, out TerminalKeyword keyword);
            type.MaxCount = 1;

            // LevelTypes.None adds it to no level through LethalLib; moon selection is left to the
            // MobSpawns entry added next.
            Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.None, Enemies.SpawnType.Default, node, keyword);
            MobSpawns.Entries.Add(new MobSpawns.Entry { type = type, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });
            Plugin.Log.LogInfo($"Lights Out registered (weight {rarity}, moons '{moons}', cut power {LightsOutSettings.CutPower}).");
        }

        protected override void OnMobStart()
        {
            iBody = rig.PartIndex("Body");
            iHead = rig.PartIndex("Head");
            iArmL = rig.PartIndex("ArmL");
            iArmR = rig.PartIndex("ArmR");
            iLegL = rig.PartIndex("LegL");
            iLegR = rig.PartIndex("LegR");
            enemyHP = LightsOutSettings.HP;
            lastPos = transform.position;

            if (IsServer)
            {
                // With no StartOfRound the seed is 0, which differs from the initial -1, so the
                // first instance is still allowed.
                int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
                // Two checks: another live instance that is not being removed, or an earlier
                // instance already recorded for this seed, even if it has since died.
                bool already = MobCleanup.Mobs.OfType<LightsOutAI>().Any(o => o != null && o != this && !o.removing);
                if (already || roundGuard == seed)
                {
                    Plugin.Log.LogInfo("[MobPack] Lights Out: already had one this round, removing the extra.");
                    // Removal waits half a second instead of happening at once, which gives the
                    // spawn time to finish.
                    StartCoroutine(RemoveSoon());
                    return;
                }
                roundGuard = seed;
                StartCoroutine(CutSoon());
            }
        }

        private IEnumerator RemoveSoon()
        {
            yield return new WaitForSeconds(0.5f);
            RemoveSelf();
        }

        // Give the level a couple of seconds to settle before killing the lights, so
        // the breaker box exists and everyone is spawned.
        private IEnumerator CutSoon()
        {
            yield return new WaitForSeconds(2.5f);
            // Conditions are checked after the wait, because the mob may have died or been removed
            // in the meantime.
            if (isEnemyDead || removing || !LightsOutSettings.CutPower)
            {
                yield break;
            }
            if (Horror.Box == null)
            {
                Plugin.Log.LogInfo("[MobPack] Lights Out: no breaker box on this level, power left alone.");
                yield break;
            }
            // If the power is already off, no RPC is sent, so the cut sound does not play and cut
            // stays false.
            if (!Horror.PowerOn())
            {
                yield break; // already out, nothing to do
            }
            PowerOffClientRpc();
        }

        [ClientRpc]
        private void PowerOffClientRpc()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                return;
            }
            try
            {
                // Every client flips its own breaker switches. Only non-server clients also raise
                // the power event and turn off their lights themselves.
                rm.TurnBreakerSwitchesOff();
                if (!IsServer) // the host's own call already did it
                {
                    rm.onPowerSwitch.Invoke(false);
                    rm.TurnOnAllLights(false);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[MobPack] Lights Out power cut: {e.Message}");
            }
            // Set even if the calls above threw, so the flag shows that the cut was attempted on
            // this client.
            cut = true;
            PlayerControllerB p = LocalPlayer;
            if (p != null && p.isInsideFactory)
            {
                Horror.PlayUI("lo_powerdown", 0.8f);
            }
            Plugin.Log.LogInfo("[MobPack] Lights Out cut the facility power.");
        }

        /// <summary>
        /// Weak needs both the config option and live power, so with WeakenWhenPowered off it stays
        /// in its dark behaviour even when the lights are on.
        /// </summary>
        private bool Weak => LightsOutSettings.RetreatWhenPowered && Horror.PowerOn();

        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // Only the owner tracks noise, since only the owner runs DoAIInterval. Sounds repeated
            // more than 15 times in one spot are ignored.
            if (!IsOwner || isEnemyDead || noiseID == 7771 || timesPlayedInOneSpot > 15)
            {
                return;
            }
            float dist = Vector3.Distance(noisePosition, transform.position);
            // Loudness is clamped to 0.1–1.2 only when scaling the range: with a range of 30, a
            // 0.5 noise is heard within 15 m and a 1.0 noise within 30 m.
            float range = LightsOutSettings.HearingRange * Mathf.Clamp(noiseLoudness, 0.1f, 1.2f);
            if (dist > range)
            {
                return;
            }
            // Distance is floored at 1 m. Example: loudness 0.5 at 10 m scores 0.05, while 1.0 at
            // 4 m scores 0.25 and replaces it.
            float score = noiseLoudness / Mathf.Max(1f, dist);
            // A stored noise holds for 2 seconds against weaker ones. After that, any audible
            // noise replaces it.
            if (Time.time - noiseAt > 2f || score > noiseLoud)
            {
                noisePos = noisePosition;
                noiseAt = Time.time;
                noiseLoud = score;
            }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead || agent == null)
            {
                return;
            }
            float dt = AIIntervalTime;
            // A stunned mob stops in place and makes no other decision this interval.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                return;
            }

            // powerCheck counts down here and is not read anywhere in this class.
            powerCheck -= dt;
            // Weak is evaluated every interval, so turning the breaker on or off changes the
            // behaviour within one AI tick.
            bool weak = Weak;

            if (weak)
            {
                // Lights came back on: fall back, slowly. It will be back when the power goes.
                if (currentBehaviourStateIndex != StWeak)
                {
                    SwitchToBehaviourState(StWeak);
                    WeakClientRpc(true);
                    // Zeroing the timer forces a retreat destination on the first weak interval.
                    wanderT = 0f;
                }
                agent.speed = LightsOutSettings.WeakSpeed;
                movingTowardsTargetPlayer = false;
                wanderT -= dt;
                // Drift away from the nearest player every so often, never run.
                PlayerControllerB near = Horror.Nearest(transform.position, 40f);
                // A new target is picked when the timer runs out or when it is within 1.5 m of the
                // current one. Without a player within 40 m, no new destination is set.
                if (wanderT <= 0f || (agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 1.5f))
                {
                    if (near != null)
                    {
                        wanderT = UnityEngine.Random.Range(8f, 14f);
                        // It retreats to a node far from the nearest player. The random offset of
                        // 0 to 3 varies which far node is chosen.
                        Transform n = ChooseFarthestNodeFromPosition(near.transform.position, false, UnityEngine.Random.Range(0, 4), false, 50, -1);
                        if (n != null)
                        {
                            SetDestinationToPosition(n.position, true);
                        }
                    }
                }
                return;
            }

            // On leaving the weak state the rumble RPC plays, and it falls through to prowl or
            // hunt in the same interval.
            if (currentBehaviourStateIndex == StWeak)
            {
                SwitchToBehaviourState(StProwl);
                WeakClientRpc(false);
            }

            // Fresh noise beats everything.
            bool hunting = (Time.time - noiseAt) < 6f;
            // A noise keeps it hunting for 6 seconds after it was stored. DetectNoise can keep
            // refreshing that window while sounds continue.
            if (hunting)
            {
                if (currentBehaviourStateIndex != StHunt)
                {
                    SwitchToBehaviourState(StHunt);
                }
                agent.speed = LightsOutSettings.Speed;
                movingTowardsTargetPlayer = false;
                SetDestinationToPosition(noisePos);
                if (Vector3.Distance(transform.position, noisePos) < 1.5f)
                {
                    // Resetting noiseAt ends the hunt on the next interval. A new noise restores
                    // it.
                    noiseAt = -99f; // got there, nothing to see - back to prowling
                }
                return;
            }

            if (currentBehaviourStateIndex != StProwl)
            {
                SwitchToBehaviourState(StProwl);
            }
            agent.speed = LightsOutSettings.ProwlSpeed;
            movingTowardsTargetPlayer = false;

            // No noise: close in on a player that is right next to it.
            PlayerControllerB p = Horror.Nearest(transform.position, 3f);
            // Without noise it only chases players within 3 m, so a quiet player farther away is
            // not pursued.
            if (p != null)
            {
                SetDestinationToPosition(p.transform.position);
                return;
            }
            wanderT -= dt;
            if (wanderT <= 0f || (agent.isOnNavMesh && !agent.pathPending && agent.remainingDistance < 1.5f))
            {
                if (allAINodes != null && allAINodes.Length > 0)
                {
                    wanderT = UnityEngine.Random.Range(10f, 20f);
                    // It wanders to a random node within 40 m. If no node is that close, it picks
                    // any node on the map.
                    List<GameObject> near = allAINodes.Where(n => n != null && Vector3.Distance(n.transform.position, transform.position) < 40f).ToList();
                    GameObject pick = near.Count > 0 ? near[UnityEngine.Random.Range(0, near.Count)] : allAINodes[UnityEngine.Random.Range(0, allAINodes.Length)];
                    SetDestinationToPosition(pick.transform.position, true);
                }
            }
        }

        [ClientRpc]
        private void WeakClientRpc(bool weak)
        {
            // The RPC argument picks the sound: the retreat cue when weakened, a lower-pitched
            // rumble when the power is back off.
            Play(weak ? "lo_retreat" : "lo_rumble", 1.2f, weak ? 1f : 0.8f);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            if (isEnemyDead || contactCd > 0f)
            {
                return;
            }
            PlayerControllerB hit = MeetsStandardPlayerCollisionConditions(other);
            if (hit == null)
            {
                return;
            }
            // The weak case is taken from the synced state, not from Weak, so each client uses the
            // state the owner last set.
            bool weak = currentBehaviourStateIndex == StWeak;
            // The cooldown is set before the damage check, so a WeakDamage of 0 still starts a
            // 2-second pause.
            contactCd = weak ? 2f : 1f;
            int dmg = weak ? LightsOutSettings.WeakDamage : LightsOutSettings.Damage;
            if (dmg <= 0)
            {
                return;
            }
            AttackServerRpc();
            Vector3 away = (hit.transform.position - transform.position).normalized;
            // Damage of 100 or more, or any hit that would bring health to 0 or below, calls
            // KillPlayer with a stronger upward fling than the DamagePlayer knockback.
            if (dmg >= 100 || hit.health - dmg <= 0)
            {
                hit.KillPlayer(away * 10f + Vector3.up * 4f, true, CauseOfDeath.Mauling, 0, default, false);
            }
            else
            {
                hit.DamagePlayer(dmg, true, true, CauseOfDeath.Mauling, 0, false, away * 6f);
            }
        }

        /// <summary>
        /// Any client can call this, since the colliding client is usually not the owner. It relays
        /// to every client for the attack sound, lunge pose and screen shake.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void AttackServerRpc() => AttackClientRpc();

        [ClientRpc]
        private void AttackClientRpc()
        {
            Play("lo_attack", 1.3f, UnityEngine.Random.Range(0.9f, 1.05f));
            lunge = 1f;
            Shake(transform.position, 4f, 12f);
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead)
            {
                return;
            }
            // The hurt sound plays on every client that receives the hit, but HP is only changed
            // by the owner.
            Play("lo_hurt", 1f, UnityEngine.Random.Range(0.9f, 1.1f));
            if (!IsOwner)
            {
                return;
            }
            // With the lights on it is already weak and takes double damage.
            int dmg = force * (currentBehaviourStateIndex == StWeak ? 2 : 1);
            enemyHP -= dmg;
            if (enemyHP <= 0)
            {
                KillEnemyOnOwnerClient();
            }
            else if (playerWhoHit != null && currentBehaviourStateIndex != StWeak)
            {
                // A hit that does not kill in the dark counts as a loudness-99 noise at the
                // attacker, so it hunts them for up to 6 seconds.
                noisePos = playerWhoHit.transform.position;
                noiseAt = Time.time;
                noiseLoud = 99f;
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Play("lo_hurt", 1.3f, 0.6f);
            // Only the scan text changes on death; the power stays as it was.
            if (scan)
            {
                scan.subText = "Dead. The lights stay out until you fix them.";
            }
        }

        protected override void MobUpdate(float dt)
        {
            // The contact cooldown counts down per frame on every client, so each one times its
            // own contact hits.
            if (contactCd > 0f)
            {
                contactCd -= dt;
            }
            if (isEnemyDead)
            {
                // Death animation tips the body 70 degrees and drops it 1.1 units as deadT reaches
                // 1.
                deadT = Mathf.MoveTowards(deadT, 1f, dt * 0.8f);
                rig.Pose(iBody, new Vector3(0f, 0f, 70f * deadT), new Vector3(0f, -1.1f * deadT, 0f));
                return;
            }

            int state = currentBehaviourStateIndex;

            // Walk cycle.
            Vector3 d = transform.position - lastPos;
            lastPos = transform.position;
            // Speed comes from horizontal movement per frame, so it also works on clients that
            // only receive synced positions.
            float spd = dt > 0f ? new Vector3(d.x, 0f, d.z).magnitude / dt : 0f;
            walkAmt = Mathf.MoveTowards(walkAmt, spd > 0.15f ? 1f : 0f, dt * 2.5f);
            // The phase advances by 0.6 per m/s, and one stride is 2 phase units: at 5 m/s that is
            // 3 units, or 1.5 strides, per second.
            walkPhase += dt * Mathf.Clamp(spd, 0f, 12f) * 0.6f;
            float ph = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            float sw = Mathf.Cos(walkPhase * Mathf.PI) * walkAmt;

            // A footstep plays each time the sine's sign flips, which is twice per stride, once
            // the walk weight passes 0.4. Steps are louder while hunting.
            if (walkAmt > 0.4f && Mathf.Sign(ph) != stepSide)
            {
                // A heavy footfall.
                stepSide = Mathf.Sign(ph);
                Play("lo_step", state == StHunt ? 0.5f : 0.3f, UnityEngine.Random.Range(0.8f, 1f), false, 0f);
            }
            lunge = Mathf.MoveTowards(lunge, 0f, dt * 2f);

            // Retreating: lower, head up. Hunting: head weaving, sniffing. Lunges forward on an attack.
            float weakW = state == StWeak ? 1f : 0f;
            // Body pitch mixes lunge lean, a backward tilt when weak and a slow idle sway. Height
            // bobs with the stride and drops 0.25 when weak.
            rig.Pose(iBody, new Vector3(-6f * lunge + 10f * weakW + Mathf.Sin(Time.time * 2.6f) * 2.5f, 0f, ph * 3f), new Vector3(0f, Mathf.Abs(sw) * 0.08f - 0.25f * weakW + Mathf.Sin(Time.time * 2.6f) * 0.02f, 0.3f * lunge));
            // The head sweeps side to side, faster while hunting. Only in the hunt state does it
            // add a quick nodding weave.
            rig.Pose(iHead, new Vector3(-20f * lunge + 15f * weakW + (state == StHunt ? Mathf.Sin(Time.time * 6f) * 6f : 0f), Mathf.Sin(Time.time * (state == StHunt ? 2.2f : 0.6f)) * 20f, 0f));
            // Arms swing with the walk; they strike forward at the end of a lunge.
            rig.Pose(iArmL, new Vector3(-24f * ph - 40f * lunge, 0f, 0f));
            rig.Pose(iArmR, new Vector3(24f * ph - 40f * lunge, 0f, 0f));
            rig.Pose(iLegL, new Vector3(24f * ph, 0f, 0f));
            rig.Pose(iLegR, new Vector3(-24f * ph, 0f, 0f));

            // Its breathing in the dark.
            PlayerControllerB me = LocalPlayer;
            // Ambient sounds play only for a local player within 12 m. While weak, the sniff timer
            // keeps running but no sniff plays.
            if (me != null && Vector3.Distance(me.transform.position, transform.position) < 12f)
            {
                sniffCd -= dt;
                if (sniffCd <= 0f && state != StWeak)
                {
                    sniffCd = UnityEngine.Random.Range(3f, 6f);
                    Play("lo_sniff", 0.5f, UnityEngine.Random.Range(0.8f, 1f), false, 0f);
                }
                rumbleCd -= dt;
                if (rumbleCd <= 0f)
                {
                    rumbleCd = UnityEngine.Random.Range(7f, 12f);
                    Play("lo_rumble", 0.45f, UnityEngine.Random.Range(0.85f, 1f));
                }
            }
        }
    }
}
