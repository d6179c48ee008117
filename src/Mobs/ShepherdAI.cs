/*
 * Defines the Weeping Shepherd, an indoor enemy that walks to a lair far from the main entrance
 * while crying, then hunts players who come within range. Register reads and clamps config values
 * into ShepherdSettings, which the AI reads at runtime, then builds and registers the enemy with
 * LethalLib and MobSpawns. On the owner, DoAIInterval switches between state 0 (crying) and state
 * 1 (hunting) and triggers client RPCs for the cry and moan sounds. MobUpdate runs per frame on
 * every client and poses the body, head and eight arms from measured movement and the hunting
 * state. Collisions and hits drive the attack and damage paths.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Random = UnityEngine.Random;

namespace MobPack.Mobs
{
    /// <summary>
    /// Runtime tuning shared by every Shepherd; the defaults here apply until Register overwrites
    /// them from config.
    /// </summary>
    internal static class ShepherdSettings
    {
        internal static float CryMin = 14f, CryMax = 28f, CryRange = 70f;
        internal static float AggroRange = 11f, Speed = 2.4f, CorneredSpeed = 5.5f, CorneredRange = 4.5f;
        internal static int Damage = 100, HP = 10;
    }

    // The Weeping Shepherd. Cries out in the distance while it walks to its lair, and
    // when someone comes close enough, it HUNTS them. Slow — a player walks faster —
    // but it keeps coming, and once its prey is cornered it lunges.
    public class ShepherdAI : MobAI
    {
        internal static void Register(ConfigFile cfg)
        {
            // When disabled, nothing below runs, so the enemy is never built, registered or added
            // to spawns.
            var on = cfg.Bind("WeepingShepherd", "Enabled", true,
                "Add the Weeping Shepherd (indoor): crying lures you deep into the facility, where something with too many arms waits.").Value;
            if (!on) return;
            int rarity = cfg.Bind("WeepingShepherd", "Rarity", 20,
                "Indoor spawn weight on each allowed moon. 0 = never spawns.").Value;
            string moons = cfg.Bind("WeepingShepherd", "Moons", "All",
                "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            int maxCount = Mathf.Max(1, cfg.Bind("WeepingShepherd", "MaxCount", 1,
                "Most Shepherds alive at once.").Value);
            // The chained assignment stores the clamped minimum in both CryMin and s, so the
            // maximum's lower bound follows it. For example, min 2 and max 1 both end up at 3.
            var s = ShepherdSettings.CryMin = Mathf.Clamp(cfg.Bind("WeepingShepherd", "CryIntervalMin", 14f,
                "Shortest gap between crying fits (seconds).").Value, 3f, 300f);
            ShepherdSettings.CryMax = Mathf.Clamp(cfg.Bind("WeepingShepherd", "CryIntervalMax", 28f,
                "Longest gap between crying fits (seconds).").Value, s, 600f);
            ShepherdSettings.CryRange = Mathf.Clamp(cfg.Bind("WeepingShepherd", "CryHearingRange", 70f,
                "How far away the crying can be heard (metres).").Value, 10f, 200f);
            ShepherdSettings.AggroRange = Mathf.Clamp(cfg.Bind("WeepingShepherd", "AggroRange", 11f,
                "Players closer than this get hunted.").Value, 2f, 50f);
            ShepherdSettings.Speed = Mathf.Clamp(cfg.Bind("WeepingShepherd", "Speed", 2.4f,
                "Hunting speed. Slow on purpose (player walk ~4.6).").Value, 0.5f, 15f);
            ShepherdSettings.CorneredSpeed = Mathf.Clamp(cfg.Bind("WeepingShepherd", "LungeSpeed", 5.5f,
                "Speed when its prey is within LungeRange (cornered).").Value, 0.5f, 20f);
            ShepherdSettings.CorneredRange = Mathf.Clamp(cfg.Bind("WeepingShepherd", "LungeRange", 4.5f,
                "Distance at which it lunges.").Value, 1f, 15f);
            ShepherdSettings.Damage = Mathf.Max(1, cfg.Bind("WeepingShepherd", "Damage", 100,
                "Damage when it catches you. 100 = kill.").Value);
            ShepherdSettings.HP = Mathf.Max(1, cfg.Bind("WeepingShepherd", "HP", 10,
                "Shovel hits to kill it.").Value);

            var spec = new MobSpec
            {
                id = "WeepingShepherd",
                enemyName = "Weeping Shepherd",
                model = "Shepherd",
                keyword = "shepherd",
                outside = false,
                hp = ShepherdSettings.HP,
                maxCount = maxCount,
                power = 2.0f,
                agentRadius = 0.7f,
                agentHeight = 3.4f,
                speed = ShepherdSettings.Speed,
                angular = 160f,
                accel = 10f,
                hitCenter = new Vector3(0f, 1.7f, 0f),
                hitSize = new Vector3(1.4f, 3.4f, 1.4f),
                scanPos = new Vector3(0f, 3.1f, 0f),
                scanHeader = "Weeping Shepherd",
                scanSub = "That isn't your friend crying.",
                audioMax = 30f,
                voiceMax = ShepherdSettings.CryRange,
                bestiary =
                    "THE WEEPING SHEPHERD\n\n" +
                    "Sigurd's danger level: 75%\n\nScientific name: Pastor lacrimosus\n\n" +
                    "You will hear it long before you see it: someone crying, far away, " +
                    "deeper in. It sounds like one of us. It is not one of us.\n\n" +
                    "It waits in the deepest part of the building. Tall, robed, carrying something " +
                    "like a shepherd's crook - and far too many arms. It is slow. Do not let it " +
                    "corner you.\n\nCount your crew before you go looking for whoever is crying."
            };
            MobFactory.Build<ShepherdAI>(spec, out var type, out var node, out var kw);
            Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.None,
                Enemies.SpawnType.Default, node, kw);
            // The spawn entry floors the weight at 0, so a configured -5 is stored as 0.
            MobSpawns.Entries.Add(new MobSpawns.Entry
            {
                type = type,
                rarity = Mathf.Max(0, rarity),
                moons = moons,
                outside = false
            });
            Plugin.Log.LogInfo($"Weeping Shepherd registered (weight {rarity}, moons '{moons}', " +
                               $"cry {ShepherdSettings.CryMin}-{ShepherdSettings.CryMax}s, " +
                               $"aggro {ShepherdSettings.AggroRange}m).");
        }

        /// <summary>
        /// Rig part indices looked up once in OnMobStart, including one per arm Arm0 to Arm7.
        /// </summary>
        private int iBody, iHead; private int[] iArms;
        private Vector3 lair; private bool hasLair;
        /// <summary>
        /// cryCd starts at 6 so the first cry comes soon after spawning. moanCd and rustleCd only
        /// gate sounds played locally in MobUpdate. lostT counts time without a valid target, and
        /// contactCd blocks repeated attacks.
        /// </summary>
        private float cryCd = 6f, moanCd = 5f, rustleCd = 3f, lostT, contactCd;
        private float walkPhase, walkAmt, stepSide, reachAmt, deadT;
        private Vector3 lastPos;

        protected override void OnMobStart()
        {
            iBody = rig.PartIndex("Body");
            iHead = rig.PartIndex("Head");
            iArms = Enumerable.Range(0, 8).Select(i => rig.PartIndex("Arm" + i)).ToArray();
            enemyHP = ShepherdSettings.HP;
            lastPos = transform.position;
            // Its crying should be heard from around the corner.
            if (creatureVoice)
            {
                // Logarithmic rolloff with a 6 m minimum keeps the crying loud well past the first
                // corner, and it fades out by CryRange.
                creatureVoice.rolloffMode = AudioRolloffMode.Logarithmic;
                creatureVoice.minDistance = 6f;
                creatureVoice.maxDistance = ShepherdSettings.CryRange;
                creatureVoice.priority = 40;
            }
        }

        /// <summary>
        /// Sets hasLair first, so this lookup runs once even if it throws. The lair then falls back
        /// to the spawn position.
        /// </summary>
        private void PickLair()
        {
            hasLair = true;
            lair = transform.position;
            try
            {
                // Uses the EntranceTeleport with entranceId 0 whose isEntranceToBuilding is false
                // as the reference point, or the Shepherd's own position if there is none. The
                // lair is the AI node farthest from it.
                var entrance = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .FirstOrDefault(t => t.entranceId == 0 && !t.isEntranceToBuilding);
                Vector3 far = entrance != null ? entrance.transform.position : transform.position;
                var node = ChooseFarthestNodeFromPosition(far, false, 0, false);
                if (node != null) lair = node.position;
            }
            catch { }
        }

        public override void DoAIInterval()
        {
            base.DoAIInterval();
            // Stops all decisions once the enemy is dead, being removed, or every player is dead,
            // and when there is no navmesh agent.
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead || agent == null) return;
            float dt = AIIntervalTime;
            if (!hasLair) PickLair();

            // While stunned the agent is held still, and neither state runs, so a stun also delays
            // target pickup.
            if (stunNormalizedTimer > 0f)
            {
                agent.speed = 0f;
                return;
            }

            // Asks Horror.Nearest for a player inside the factory within AggroRange. Both states
            // use this result.
            var heard = Horror.Nearest(transform.position, ShepherdSettings.AggroRange, p => p.isInsideFactory);

            // ---- CRYING: the default behaviour. It walks toward its lair, crying, and
            // the crying is what brings people to it.
            if (currentBehaviourStateIndex == 0)
            {
                // Any player within range ends crying at once: the Shepherd locks on, switches to
                // hunting and moans on all clients.
                if (heard != null)
                {
                    targetPlayer = heard;
                    SwitchToBehaviourState(1);
                    MoanClientRpc();
                    return;
                }
                movingTowardsTargetPlayer = false;
                float d = Vector3.Distance(transform.position, lair);
                agent.speed = ShepherdSettings.Speed;
                // Within 2 m of the lair it stops moving and its cry timer runs at full rate.
                // While walking the timer drains at 0.35 of real time, so a 14 s gap lasts 40 s on
                // the way there.
                if (d > 2f) SetDestinationToPosition(lair, true);
                else { agent.speed = 0f; cryCd -= dt; }   // pauses a while at the lair
                if (d > 2f) cryCd -= dt * 0.35f;
                if (cryCd <= 0f)
                {
                    cryCd = Random.Range(ShepherdSettings.CryMin, ShepherdSettings.CryMax);
                    // Random.Range with ints excludes the upper bound, so this picks cry 0, 1 or
                    // 2.
                    CryClientRpc(Random.Range(0, 3));
                }
                return;
            }

            // ---- HUNTING: slow and steady, speeding up once its prey is within lunge range.
            var p2 = targetPlayer;
            // The target counts as lost if it is null, dead, has left the building, or is farther
            // than 2.2 × AggroRange (24.2 m at the default 11 m).
            if (p2 == null || !Horror.Alive(p2) || !p2.isInsideFactory
                || Vector3.Distance(p2.transform.position, transform.position) > ShepherdSettings.AggroRange * 2.2f)
            {
                // A newly heard player becomes the target straight away and the lost timer resets.
                if (heard != null) { targetPlayer = heard; lostT = 0f; }
                else
                {
                    lostT += dt;
                    agent.speed = ShepherdSettings.Speed * 0.6f;   // slows down while its prey is lost
                    // After more than 5 s without prey it goes back to crying. The next cry comes
                    // 4 to 10 s later, sooner than a normal interval.
                    if (lostT > 5f)
                    {
                        lostT = 0f;
                        targetPlayer = null;
                        movingTowardsTargetPlayer = false;
                        SwitchToBehaviourState(0);
                        cryCd = Random.Range(4f, 10f);
                    }
                }
                return;
            }
            lostT = 0f;
            float d2 = Vector3.Distance(p2.transform.position, transform.position);
            // Prey within CorneredRange makes it lunge. With defaults, speed goes from 2.4 to 5.5
            // once the player is closer than 4.5 m.
            agent.speed = (d2 < ShepherdSettings.CorneredRange) ? ShepherdSettings.CorneredSpeed : ShepherdSettings.Speed;
            // Steering toward targetPlayer is left to the base class's follow-target movement.
            movingTowardsTargetPlayer = true;
        }

        [ClientRpc]
        private void CryClientRpc(int i)
        {
            // The clamp keeps the clip name within shep_cry0 to shep_cry2 whatever index arrives.
            Play("shep_cry" + Mathf.Clamp(i, 0, 2), 1.1f, Random.Range(0.97f, 1.03f), true, 0f);
        }

        [ClientRpc]
        private void MoanClientRpc()
        {
            // Stopping the voice first cuts off any crying still playing, so the moan marks the
            // switch to hunting.
            if (creatureVoice) creatureVoice.Stop();
            Play("shep_moan", 1.1f, Random.Range(0.9f, 1.0f), true, 0f);
        }

        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            // contactCd, counted down in MobUpdate, lets a touch attack at most once every 1.2 s.
            if (isEnemyDead || contactCd > 0f) return;
            var p = MeetsStandardPlayerCollisionConditions(other);
            if (p == null) return;
            contactCd = 1.2f;
            AttackServerRpc();
            // Kills outright when Damage is 100 or more, or when the hit would leave the player at
            // 0 health or less. For example, 40 damage against 30 health kills. Otherwise it deals
            // damage with a push of 6 away from the Shepherd.
            if (ShepherdSettings.Damage >= 100 || p.health - ShepherdSettings.Damage <= 0)
                p.KillPlayer((p.transform.position - transform.position).normalized * 6f + Vector3.up * 3f, true, CauseOfDeath.Drowning, 0);
            else
                p.DamagePlayer(ShepherdSettings.Damage, true, true, CauseOfDeath.Drowning, 0, false, (p.transform.position - transform.position).normalized * 6f);
        }

        /// <summary>
        /// RequireOwnership is false so whichever client detected the collision can ask the server
        /// to play the attack on every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void AttackServerRpc() { AttackClientRpc(); }

        [ClientRpc]
        private void AttackClientRpc()
        {
            Play("shep_attack", 1.3f, Random.Range(0.95f, 1.05f), true, 0f);
            // Setting reachAmt above 1 holds the arms fully out, because the pose clamps it. The
            // body lean uses the raw value, reaching 12° instead of 8°.
            reachAmt = 1.5f;
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // The hurt moan plays on every client that receives the hit, but only the owner
            // changes HP.
            Play("shep_moan", 0.9f, 1.25f, true, 0f);
            if (!IsOwner) return;
            // Each hit takes off its force. With HP 10, ten hits of force 1 kill it.
            enemyHP -= force;
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
            else if (playerWhoHit != null && currentBehaviourStateIndex == 0)
            {
                targetPlayer = playerWhoHit;
                SwitchToBehaviourState(1);
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            if (creatureVoice) creatureVoice.Stop();
            // The slowed 0.7 pitch moan plays after the voice is stopped, so it is the last sound
            // it makes.
            Play("shep_moan", 1.2f, 0.7f, true, 0f);
            if (scan) scan.subText = "It has stopped crying.";
        }

        protected override void MobUpdate(float dt)
        {
            if (contactCd > 0f) contactCd -= dt;

            if (isEnemyDead)
            {
                // The death pose blends in over 2 s: the body tips back 80° and sinks 1.6 while
                // the arms drop 40°.
                deadT = Mathf.MoveTowards(deadT, 1f, dt * 0.5f);
                rig.Pose(iBody, new Vector3(-80f * deadT, 0f, 0f), new Vector3(0f, -1.6f * deadT, 0f));
                for (int i = 0; i < iArms.Length; i++) rig.Pose(iArms[i], new Vector3(40f * deadT, 0f, 0f));
                return;
            }

            bool chasing = currentBehaviourStateIndex == 1;

            Vector3 step = transform.position - lastPos;
            lastPos = transform.position;
            // Speed is measured from horizontal movement since the last frame, so the walk
            // animation follows actual motion rather than the agent's set speed.
            float speedMeasured = dt > 0f ? new Vector3(step.x, 0f, step.z).magnitude / dt : 0f;
            walkAmt = Mathf.MoveTowards(walkAmt, speedMeasured > 0.15f ? 1f : 0f, dt * 2f);
            // At 2.4 m/s the phase advances 1.32 per second. The sine flips sign once per phase
            // unit, so a step lands about every 0.76 s.
            walkPhase += dt * Mathf.Clamp(speedMeasured, 0f, 8f) * 0.55f;
            float sway = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            // stepSide starts at 0, and Mathf.Sign never returns 0, so the first side change
            // always plays a step sound.
            if (walkAmt > 0.4f && Mathf.Sign(sway) != stepSide)
            {
                stepSide = Mathf.Sign(sway);
                Play("shep_step", 0.8f, Random.Range(0.85f, 1.0f), false, 0f);
            }
            // reachAmt moves toward 1 while hunting and toward 0 otherwise, at 1.5 per second.
            // After an attack's 1.5 it takes 1 s to fully relax.
            reachAmt = Mathf.MoveTowards(reachAmt, chasing ? 1f : 0f, dt * 1.5f);

            float t = Time.time;
            rig.Pose(iBody,
                new Vector3(4f * walkAmt + 8f * reachAmt, Mathf.Sin(t * 0.3f) * 6f * (1f - reachAmt), sway * 2f),
                new Vector3(0f, Mathf.Abs(sway) * 0.05f, 0f));
            // While hunting the head looks up at -12° and stops rolling. While crying it hangs
            // forward at about 14° and sways.
            rig.Pose(iHead,
                new Vector3(chasing ? -12f : 14f + Mathf.Sin(t * 0.8f) * 6f, Mathf.Sin(t * 0.45f) * 15f,
                    chasing ? 0f : Mathf.Sin(t * 0.6f) * 18f));
            for (int i = 0; i < iArms.Length; i++)
            {
                // Even arms go on one side and odd arms on the other. Integer division gives rows
                // 0 to 3, and lower rows reach further. For example, arm 7 reaches to about -90°
                // and 61° sideways.
                float side = (i % 2 == 0) ? -1f : 1f;
                float row = i / 2;
                float idleY = Mathf.Sin(t * (0.7f + 0.13f * i) + i) * 10f;
                float idleZ = side * 3f;
                float reachY = -60f - 10f * row + Mathf.Sin(t * 3f + i) * 8f;
                float reachZ = side * (25f + 12f * row);
                float y = Mathf.Lerp(idleY, reachY, Mathf.Clamp01(reachAmt));
                float z = Mathf.Lerp(idleZ, reachZ, Mathf.Clamp01(reachAmt));
                // Arm 1 ignores its idle sway and only lifts from 0° to -30° as reachAmt rises.
                if (i == 1) y = Mathf.Lerp(0f, -30f, Mathf.Clamp01(reachAmt));
                rig.Pose(iArms[i], new Vector3(y, 0f, z));
            }

            var player = MobAI.LocalPlayer;
            // These sounds are played locally for a player within 14 m, with no RPC, so each
            // client times its own rustles and chase moans.
            if (player != null && Vector3.Distance(player.transform.position, transform.position) < 14f)
            {
                rustleCd -= dt;
                if (rustleCd <= 0f) { rustleCd = Random.Range(2.5f, 5f); Play("shep_rustle", 0.6f, Random.Range(0.85f, 1.1f), false, 0f); }
                if (chasing)
                {
                    moanCd -= dt;
                    if (moanCd <= 0f) { moanCd = Random.Range(6f, 11f); Play("shep_moan", 0.8f, Random.Range(0.9f, 1.05f), true, 0f); }
                }
            }
        }
    }
}
