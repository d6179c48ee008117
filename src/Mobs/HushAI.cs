/*
 * Hush is an indoor enemy that stays frozen while any player can see any of three points on its
 * body, and jumps toward players only while nobody can. Register reads the config into
 * HushSettings, builds the enemy with MobFactory and adds its spawn entries. Each AI interval,
 * DoAIInterval tracks how long it has been unwatched, picks the nearest lone player (or else the
 * nearest player) and calls Hop. Once it is close, it hops just behind the target and arms on
 * them; if that player is still alone after 1.5 unwatched seconds, KillClientRpc runs. Hop applies
 * the move locally and HopClientRpc repeats it on every client; MobUpdate only handles posing and
 * breathing sounds.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MobPack.Mobs
{
    /// <summary>
    /// Hush. While anyone can see it, it does not move. While nobody can see it, it
    /// slides closer. It only ever touches someone who is alone.
    ///
    /// It never takes a step while it is being looked at - moves always happen
    /// out of view.
    /// </summary>
    public class HushAI : MobAI
    {
        /// <summary>
        /// Rig part indices, filled in by OnMobStart and used only by the posing in MobUpdate.
        /// </summary>
        private int iBody, iHead, iArmL, iArmR;
        private float breathCd = 2f;
        private float unseenT;
        private float cooldown;
        /// <summary>
        /// Player id of the latest hop's target, as sent in HopClientRpc; -1 until the first hop.
        /// </summary>
        private int targetId = -1;
        /// <summary>
        /// Id of the lone player it has reached and may kill, or -1 when it is not armed; armedT
        /// counts unwatched seconds since arming.
        /// </summary>
        private int armedId = -1;
        private float armedT;
        /// <summary>
        /// Unwatched seconds needed before the next hop, rerolled after each hop attempt.
        /// </summary>
        private float hopDelay = 1f;
        private float tilt, tiltTarget, tiltT;

        internal static void Register(ConfigFile cfg)
        {
            // If Hush is disabled, nothing below runs, so no settings, enemy or spawn entry exist
            // for it.
            if (!cfg.Bind("Hush", "Enabled", true, "Add Hush (indoor): a faceless thing that only moves when nobody is looking at it.").Value) return;
            int rarity = cfg.Bind("Hush", "Rarity", 25, "Indoor spawn weight on each allowed moon. 0 = never spawns.").Value;
            string moons = cfg.Bind("Hush", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            int maxCount = Mathf.Max(1, cfg.Bind("Hush", "MaxCount", 1, "Most Hush alive at once.").Value);

            // Out-of-range config values are clamped rather than rejected; for example, a
            // StepDistance of 50 becomes 30.
            HushSettings.AloneRadius = Mathf.Clamp(cfg.Bind("Hush", "AloneRadius", 12f, "A player counts as alone when no teammate is within this many metres. Only lone players get attacked.").Value, 0f, 60f);
            HushSettings.Damage = Mathf.Max(1, cfg.Bind("Hush", "Damage", 100, "Damage to a lone player it reaches. 100 = kill.").Value);
            HushSettings.Step = Mathf.Clamp(cfg.Bind("Hush", "StepDistance", 7f, "How far it can move each time nobody is looking (metres).").Value, 1f, 30f);
            HushSettings.UnseenDelay = Mathf.Clamp(cfg.Bind("Hush", "UnseenDelay", 0.8f, "Seconds it must be unwatched before it moves.").Value, 0.2f, 10f);
            HushSettings.ViewAngle = Mathf.Clamp(cfg.Bind("Hush", "ViewAngle", 70f, "Half-angle (degrees) of a player's view that counts as looking at it.").Value, 20f, 120f);
            HushSettings.HP = Mathf.Max(1, cfg.Bind("Hush", "HP", 12, "Shovel hits to kill it.").Value);

            // Speed and angular speed are 0, so the agent never walks it; every move goes through
            // Hop.
            MobFactory.Build<HushAI>(new MobSpec
            {
                id = "Hush", enemyName = "Hush", model = "Hush", keyword = "hush", outside = false,
                hp = HushSettings.HP, maxCount = maxCount, power = 2f,
                agentRadius = 0.4f, agentHeight = 2.9f,
                speed = 0f, angular = 0f, accel = 8f,
                hitCenter = new Vector3(0, 1.5f, 0), hitSize = new Vector3(0.9f, 3.0f, 0.8f),
                scanPos = new Vector3(0, 2.6f, 0), scanHeader = "Hush", scanSub = "Don't look away.",
                audioMax = 30f, voiceMax = 14f,
                bestiary = "HUSH\n\n" +
                           "Sigurd's danger level: 85% (alone) / 5% (in a group)\n\n" +
                           "Scientific name: Unknown\n\n" +
                           "Very tall, very thin, very pale. No face. It waits at the far end of corridors.\n\n" +
                           "It does not move while anyone is looking at it. Look away - even to check your scanner - and it will be closer. It only ever touches people who are on their own.\n\n" +
                           "Stay together. Walk backwards. Someone always watches the corridor."
            }, out EnemyType et, out TerminalNode tn, out TerminalKeyword tk);

            // The enemy is registered with LevelTypes.None, and the MobSpawns entry below carries
            // the weight (floored at 0) and the moon filter.
            LethalLib.Modules.Enemies.RegisterEnemy(et, rarity, LethalLib.Modules.Levels.LevelTypes.None,
                LethalLib.Modules.Enemies.SpawnType.Default, tn, tk);
            MobSpawns.Entries.Add(new MobSpawns.Entry { type = et, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });
            Plugin.Log.LogInfo($"Hush registered (weight {rarity}, moons '{moons}', step {HushSettings.Step}m, alone {HushSettings.AloneRadius}m).");
        }

        protected override void OnMobStart()
        {
            iBody = rig.PartIndex("Body"); iHead = rig.PartIndex("Head");
            iArmL = rig.PartIndex("ArmL"); iArmR = rig.PartIndex("ArmR");
            enemyHP = HushSettings.HP;
            DetachAgent();
        }

        // Points on its body a player needs to miss to count it as "unseen".
        private Vector3[] Points(Vector3 at)
        {
            return new[]
            {
                at + Vector3.up * 2.7f,
                at + Vector3.up * 1.6f,
                at + Vector3.up * 0.3f,
            };
        }

        private static bool AnyoneSees(Vector3[] pts)
        {
            // It counts as seen if any player sees any of the points, within ViewRange and the
            // ViewAngle half-angle.
            return Horror.Players().Any(p => pts.Any(pt => Horror.Sees(p, pt, HushSettings.ViewRange, HushSettings.ViewAngle)));
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            DetachAgent();

            // A dead, removed or game-over state stops all AI, including the cooldown countdown.
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead) return;

            float dt = AIIntervalTime;
            if (cooldown > 0f) cooldown -= dt;

            // While stunned it neither moves nor arms, but the cooldown still runs down.
            if (stunNormalizedTimer > 0f) return;

            // --- Being watched: stay exactly where it is.
            if (AnyoneSees(Points(transform.position)))
            {
                unseenT = 0f;
                armedT = 0f;
                // State 0 means watched and holding still, and state 1 means hunting; being seen
                // resets both timers but keeps armedId.
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
                return;
            }

            unseenT += dt;

            // --- Armed on a lone player: it takes the last step into the room with them.
            if (armedId >= 0)
            {
                var armed = Horror.ById(armedId);
                // The armed target is dropped if it no longer resolves, has died, or has moved
                // more than 3.5 m away.
                bool gone = armed == null || !Horror.Alive(armed) || Vector3.Distance(armed.transform.position, transform.position) > 3.5f;
                if (gone)
                {
                    armedId = -1;
                    armedT = 0f;
                }
                else
                {
                    armedT += dt;
                    // Because being seen zeroes armedT, the kill needs 1.5 seconds of continuous
                    // unwatched time after arming.
                    if (armedT >= 1.5f)
                    {
                        // Aloneness is checked again at the moment of the kill; a teammate who
                        // arrived in time makes it give up with the normal cooldown instead of
                        // double.
                        if (Horror.Alone(armed, HushSettings.AloneRadius))
                        {
                            KillClientRpc(armedId);
                            cooldown = HushSettings.Cooldown * 2f;
                        }
                        else
                            cooldown = HushSettings.Cooldown;
                        armedId = -1;
                        armedT = 0f;
                        unseenT = 0f;
                    }
                    return;
                }
            }

            // With the default UnseenDelay of 0.8, hopDelay is rerolled between 0.8 and 2.4 s; the
            // first hop uses 1 s.
            if (unseenT < hopDelay || cooldown > 0f) return;
            unseenT = 0f;
            hopDelay = UnityEngine.Random.Range(HushSettings.UnseenDelay, HushSettings.UnseenDelay * 3f);

            // Prefer a lone player; otherwise anyone (it will arm on someone alone anyway).
            var lone = Horror.Nearest(transform.position, 120f, p => Horror.Alone(p, HushSettings.AloneRadius));
            var tgt = lone ?? Horror.Nearest(transform.position, 120f, null);
            if (tgt == null) return;

            if (currentBehaviourStateIndex != 1) SwitchToBehaviourState(1);

            Vector3 to = tgt.transform.position;
            Vector3 from = transform.position;

            // Far away: a whole Step along the corridor. Close: step to just behind them,
            // facing them when it arrives.
            float left;
            var far = Horror.AlongPath(from, to, 0f, out left);
            if (!far.HasValue) return;
            // With the default 7 m step, a remaining path length of 8.2 m or less switches it from
            // corridor hops to the final approach.
            if (left <= HushSettings.Step + 1.2f)
            {
                bool alone = Horror.Alone(tgt, HushSettings.AloneRadius);
                // It looks for a navmesh spot 1.1 m behind where the target faces, within 1.5 m;
                // if none exists, it falls back to 1.1 m short of the target on the straight line
                // from itself.
                if (!NavMesh.SamplePosition(to - tgt.transform.forward * 1.1f, out var b, 1.5f, NavMesh.AllAreas))
                    b.position = to - (to - from).normalized * 1.1f;
                // A watched spot holds it, as on a far hop.
                if (AnyoneSees(Points(b.position))) return;
                // Kind 2 marks an approach on a lone player, 1 an approach on someone in company,
                // and 0 a far hop; clients play the stinger for kinds above 0.
                Hop(b.position, to, alone ? 2 : 1, Horror.IdOf(tgt));
                if (alone) { armedId = Horror.IdOf(tgt); armedT = 0f; }
                else cooldown = HushSettings.Cooldown;
                return;
            }

            // How far along the corridor the edge is, and whether anyone can see there.
            foreach (var frac in new[] { 1f, 0.7f, 0.45f })
            {
                float len;
                var p = Horror.AlongPath(from, to, HushSettings.Step * frac, out len);
                if (!p.HasValue) continue;
                if (!AnyoneSees(Points(p.Value)))
                {
                    Hop(p.Value, to, 0, Horror.IdOf(tgt));
                    return;
                }
            }
            // No unseen step free this time - it holds.
        }

        // Jumps straight to the new spot on every client, so the move itself is never seen.
        private void Hop(Vector3 to, Vector3 lookAt, int kind, int target)
        {
            Vector3 d = lookAt - to; d.y = 0f;
            // Under 0.1 m of horizontal offset, it keeps its current yaw instead of calling
            // LookRotation on a near-zero vector.
            float yaw = d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d).eulerAngles.y : transform.eulerAngles.y;

            transform.position = to;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            try
            {
                // The agent is warped only if it is enabled and on the navmesh, and any exception
                // from the warp is swallowed, so the transform move above always stands.
                if (agent != null && agent.enabled && agent.isOnNavMesh) agent.Warp(to);
            }
            catch { }
            HopClientRpc(to, yaw, kind, target);
        }

        [ClientRpc]
        private void HopClientRpc(Vector3 to, float yaw, int kind, int target)
        {
            transform.position = to;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Setting serverPosition and targetYRotation keeps the base enemy's synced position
            // and rotation in step with the jump.
            serverPosition = to;
            targetYRotation = yaw;
            targetId = target;
            // Each hop picks a new head tilt of up to 22 degrees either way, which MobUpdate eases
            // toward.
            tiltTarget = UnityEngine.Random.Range(-22f, 22f);

            var lp = LocalPlayer;
            if (lp == null) return;
            float d = Vector3.Distance(lp.transform.position, to);

            // The targeted player hears the stinger on an approach hop and not the creak; other
            // players within 14 m hear the creak.
            if (kind > 0 && Horror.IdOf(lp) == target)
            {
                Play("hush_stinger", 1.2f, UnityEngine.Random.Range(0.95f, 1.05f));
                return;
            }
            if (d < 14f) Play("hush_creak", 0.6f, UnityEngine.Random.Range(0.8f, 1.1f));
        }

        [ClientRpc]
        private void KillClientRpc(int id)
        {
            Play("hush_kill", 1.2f, 1f, true);

            var p = Horror.ById(id);
            // The kill sound plays everywhere, but damage is applied only where IsLocal holds for
            // that player, and never to a player who is already dead.
            if (p == null || !IsLocal(p) || p.isPlayerDead) return;
            // A Damage of 100 or more always kills; otherwise it kills only if health would reach
            // 0. For example, 40 damage leaves a player at 100 on 60, but kills one at 30.
            bool full = HushSettings.Damage >= 100 || p.health - HushSettings.Damage <= 0;
            if (full) p.KillPlayer(Vector3.up * 2f, true, CauseOfDeath.Strangulation);
            else p.DamagePlayer(HushSettings.Damage, true, true, CauseOfDeath.Strangulation);
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            Play("hush_creak", 1f, 1.4f);
            // Only the owner subtracts HP, by the hit's force, so the default 12 HP takes twelve
            // force-1 hits.
            if (!IsOwner) return;
            enemyHP -= force;
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Play("hush_kill", 0.8f, 0.7f, true);
            if (scan) scan.subText = "Still. Finally.";
        }

        protected override void MobUpdate(float dt)
        {
            if (isEnemyDead)
            {
                // The dead pose tips the body 80 degrees and lowers it 1.4 m each frame, and skips
                // the rest of the update.
                rig.Pose(iBody, new Vector3(0f, 0f, 80f), new Vector3(0f, -1.4f, 0f));
                return;
            }

            var lp = LocalPlayer;
            breathCd -= dt;
            // The countdown keeps running while the local player is out of range, so the breath
            // plays as soon as they come within 10 m, then waits 5 to 8 s.
            if (breathCd <= 0f && lp != null && Vector3.Distance(lp.transform.position, transform.position) < 10f)
            {
                breathCd = UnityEngine.Random.Range(5f, 8f);
                Play("hush_breath", 0.9f, UnityEngine.Random.Range(0.9f, 1f), true);
            }

            // A slow, unnatural tilt of the head - it is too tall and the head is wrong.
            tiltT -= dt;
            if (tiltT <= 0f) tiltT = UnityEngine.Random.Range(3f, 9f);
            // The tilt moves at 4 degrees per second, so easing from 0 to 20 degrees takes 5
            // seconds; the body leans back by 8% of the tilt.
            tilt = Mathf.MoveTowards(tilt, tiltTarget, dt * 4f);
            rig.Pose(iHead, new Vector3(8f, 0f, tilt));
            rig.Pose(iBody, new Vector3(0f, 0f, -tilt * 0.08f));
            rig.Pose(iArmL, new Vector3(0f, 0f, -2f));
            rig.Pose(iArmR, new Vector3(0f, 0f, 2f));
        }
    }
}
