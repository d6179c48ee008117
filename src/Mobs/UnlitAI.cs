/*
 * An indoor enemy that stands still while a torch beam or a nearby lit lamp is on it and otherwise
 * goes after the nearest player, speeding up when that player's torch is not lit. Register turns
 * config entries into the static UnlitSettings values that every instance reads, builds the enemy
 * through MobFactory, and lists it with LethalLib and MobSpawns. DoAIInterval picks one of three
 * behaviour states: 0 for creep or wander, 1 for held by light, and 2 for rush. It also sets agent
 * speed and target, while ClientRpcs replay lamp kills and rush effects on the clients. A
 * collision deals damage and asks the server for a backoff that DoAIInterval then honours.
 * MobUpdate runs every frame and handles cooldowns, torch jamming, battery drain, sounds and a
 * procedural pose keyed off the state index.
 */
using System.Collections;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using MobPack.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace MobPack.Mobs
{
    /// <summary>
    /// The defaults here match the config defaults; Register overwrites most of them with clamped
    /// values, but it never sets LampRange or RushRange.
    /// </summary>
    internal static class UnlitSettings
    {
        internal static float CreepSpeed = 3.2f;
        internal static float RushSpeed = 9f;
        internal static float BeamRange = 18f;
        internal static float BeamAngle = 22f;
        internal static float PushRange = 7f;
        internal static float LampRange = 3f;
        internal static float KillLightRadius = 8f;
        internal static float JamRadius = 12f;
        internal static float DrainMultiplier = 3f;
        internal static float RushRange = 25f;
        internal static int ContactDamage = 30;
        internal static int RushDamage = 70;
        internal static int HP = 6;
    }

    public class UnlitAI : MobAI
    {
        /// <summary>
        /// These start values hold back the first breath by 3 seconds and the first whisper by 8
        /// seconds after spawn.
        /// </summary>
        private float whisperCd = 8f, breathCd = 3f;
        /// <summary>
        /// These are rig part indices looked up once in OnMobStart and used by every rig.Pose call.
        /// </summary>
        private int iBody, iHead, iArmL, iArmR, iLegL, iLegR;
        /// <summary>
        /// The timers count down in seconds; deadT instead rises from 0 to 1 during the death
        /// collapse.
        /// </summary>
        private float walkPhase, walkAmt, contactCd, lampCd, jamCd, wanderT, eyeT, deadT;
        private Vector3 lastPos;
        /// <summary>
        /// Starting at -1 lets MobUpdate record the first state it sees without playing the state-1
        /// hiss, which needs lastState &gt;= 0.
        /// </summary>
        private int lastState = -1;
        /// <summary>
        /// This holds the seconds left in the retreat that HitSoundServerRpc starts after a hit;
        /// DoAIInterval counts it down.
        /// </summary>
        private float backoff;

        internal static void Register(ConfigFile cfg)
        {
            // When disabled nothing is built or registered, and UnlitSettings keeps its defaults.
            if (!cfg.Bind("Unlit", "Enabled", true, "Add the Unlit (indoor): a shadow that only moves in darkness. Keep your torch on it.").Value) return;
            int rarity = cfg.Bind("Unlit", "Rarity", 30, "Indoor spawn weight on each allowed moon (vanilla indoor weights are roughly 10-100). 0 = never spawns.").Value;
            string moons = cfg.Bind("Unlit", "Moons", "All", "Moons it spawns on: All, or comma-separated planet-name fragments. Prefix ! to exclude. Never the Company.").Value;
            int max = Mathf.Max(1, cfg.Bind("Unlit", "MaxCount", 2, "Most Unlit alive at once.").Value);
            // Each value is clamped to a range, so a CreepSpeed of 20 in the config becomes 15 and
            // 0.1 becomes 0.5.
            UnlitSettings.CreepSpeed = Mathf.Clamp(cfg.Bind("Unlit", "CreepSpeed", 3.2f, "Speed while creeping through the dark (player walk ~4.6).").Value, 0.5f, 15f);
            UnlitSettings.RushSpeed = Mathf.Clamp(cfg.Bind("Unlit", "RushSpeed", 9f, "Speed when it rushes someone whose torch is off or dead.").Value, 1f, 25f);
            UnlitSettings.BeamRange = Mathf.Clamp(cfg.Bind("Unlit", "BeamRange", 18f, "How far a torch beam holds it (metres).").Value, 2f, 60f);
            UnlitSettings.BeamAngle = Mathf.Clamp(cfg.Bind("Unlit", "BeamAngle", 22f, "Half-angle of the beam cone that counts as 'in the light' (degrees from where the player looks).").Value, 5f, 60f);
            UnlitSettings.PushRange = Mathf.Clamp(cfg.Bind("Unlit", "PushRange", 7f, "Within this distance of the torch it is pushed back instead of just frozen.").Value, 0f, 30f);
            UnlitSettings.ContactDamage = Mathf.Max(0, cfg.Bind("Unlit", "ContactDamage", 30, "Damage when it touches you while creeping. Player health is 100.").Value);
            UnlitSettings.RushDamage = Mathf.Max(0, cfg.Bind("Unlit", "RushDamage", 70, "Damage when it hits you during a rush. 100 = kill.").Value);
            UnlitSettings.KillLightRadius = Mathf.Clamp(cfg.Bind("Unlit", "KillLightRadius", 8f, "Facility lights within this radius flicker and die. 0 = leave lights alone.").Value, 0f, 30f);
            UnlitSettings.JamRadius = Mathf.Clamp(cfg.Bind("Unlit", "FlashlightJamRadius", 12f, "Torches within this radius flicker. 0 = no flicker.").Value, 0f, 40f);
            UnlitSettings.DrainMultiplier = Mathf.Clamp(cfg.Bind("Unlit", "FlashlightDrainMultiplier", 3f, "Torch batteries within the jam radius drain this many times faster. 1 = normal.").Value, 1f, 20f);
            UnlitSettings.HP = Mathf.Max(1, cfg.Bind("Unlit", "HP", 6, "Shovel hits to kill it.").Value);
            // The spec reads UnlitSettings.HP and CreepSpeed, so the lines setting them must run
            // before this one.
            MobFactory.Build<UnlitAI>(new MobSpec { id = "Unlit", enemyName = "Unlit", model = "Unlit", keyword = "unlit", outside = false, hp = UnlitSettings.HP, maxCount = max, power = 2f, agentRadius = 0.45f, agentHeight = 2.4f, speed = UnlitSettings.CreepSpeed, angular = 360f, accel = 30f, hitCenter = new Vector3(0, 1.2f, 0), hitSize = new Vector3(0.9f, 2.4f, 0.9f), scanPos = new Vector3(0, 2.1f, 0), scanHeader = "???", scanSub = "Keep the light on it.", audioMax = 30f, voiceMax = 22f,
                bestiary = "THE UNLIT\n\nSigurd's danger level: 70%\n\nScientific name: Umbra famelica\n\nNobody has a photo of one. Every photo is black.\n\nIt does not like light. A torch beam pins it in place, and up close the light drives it back. It hates the facility lamps too - they flicker and die when it is near, and torches start to stutter and drain.\n\nIf your torch goes out, it comes for you. Fast. Carry spare batteries. Never walk alone in the dark." }, out var type, out var node, out var kw);
            // The moon filter string goes only into the MobSpawns entry on the next line; here it
            // is registered with LevelTypes.None.
            Enemies.RegisterEnemy(type, rarity, Levels.LevelTypes.None, Enemies.SpawnType.Default, node, kw);
            // A negative rarity is stored as 0 in this entry.
            MobSpawns.Entries.Add(new MobSpawns.Entry { type = type, rarity = Mathf.Max(0, rarity), moons = moons, outside = false });
            Plugin.Log.LogInfo($"Unlit registered (weight {rarity}, moons '{moons}', beam {UnlitSettings.BeamRange}m/{UnlitSettings.BeamAngle}deg).");
        }

        /// <summary>
        /// Part indices, HP and creep speed are set per instance from the current static settings.
        /// </summary>
        protected override void OnMobStart()
        {
            iBody = rig.PartIndex("Body"); iHead = rig.PartIndex("Head");
            iArmL = rig.PartIndex("ArmL"); iArmR = rig.PartIndex("ArmR");
            iLegL = rig.PartIndex("LegL"); iLegR = rig.PartIndex("LegR");
            enemyHP = UnlitSettings.HP;
            lastPos = transform.position;
            if (agent) agent.speed = UnlitSettings.CreepSpeed;
        }

        /// <summary>
        /// This point is about chest height; it is used for beam checks, lamp searches and the line
        /// of sight to a rush target.
        /// </summary>
        private Vector3 Center => transform.position + Vector3.up * 1.4f;

        /// <summary>
        /// Checks run in priority order and each branch returns: stunned, held by light, backing
        /// off, no target (wander), then rush or creep toward the target.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();
            if (isEnemyDead || removing || StartOfRound.Instance.allPlayersDead || agent == null) return;
            float dt = AIIntervalTime;
            // A stun stops everything below, including lamp killing.
            if (stunNormalizedTimer > 0f) { agent.speed = 0f; return; }

            // 1) If anyone has it in their torch beam or it stands by a lit lamp, freeze (close to the torch = pushed back).
            PlayerControllerB beamer = null; float beamDist = 999f;
            // The loop keeps the closest player whose beam covers it; 999 only means none has been
            // found yet.
            foreach (var p in Horror.Players())
            {
                // Players judged to be in a different area cannot hold it with their torch.
                if (!Horror.SameArea(p.transform.position, transform.position)) continue;
                // Two probe points are tried, chest height and 0.4 m up, so a beam aimed low at
                // the feet still counts.
                if (Horror.InBeam(p, Center, UnlitSettings.BeamRange, UnlitSettings.BeamAngle) || Horror.InBeam(p, transform.position + Vector3.up * 0.4f, UnlitSettings.BeamRange, UnlitSettings.BeamAngle))
                { float d = Vector3.Distance(p.transform.position, transform.position); if (d < beamDist) { beamDist = d; beamer = p; } }
            }
            // A lit lamp within LampRange (3 m by default) holds it too, but only while the power
            // is on.
            bool litByLamps = Horror.PowerOn() && Horror.NearestLamp(Center, UnlitSettings.LampRange, true) != null;

            // 2) It hates the lamps: close to one they stutter and die.
            lampCd -= dt;
            // Lamp killing runs every 1.3 s and comes before the light check, so it keeps going
            // even while the creature is frozen.
            if (lampCd <= 0f && UnlitSettings.KillLightRadius > 0f && Horror.PowerOn())
            {
                lampCd = 1.3f;
                var lamp = Horror.NearestLamp(Center, UnlitSettings.KillLightRadius, true);
                // Only a position is sent; each client finds its own lamp within 1.5 m of it.
                if (lamp != null) KillLampClientRpc(lamp.transform.position);
            }

            if (beamer != null || litByLamps)
            {
                if (currentBehaviourStateIndex != 1) SwitchToBehaviourState(1);
                movingTowardsTargetPlayer = false;
                // A beamer 5 m away (under PushRange 7) makes it walk 4 m directly away, snapped
                // to the NavMesh within 3 m, at speed 2.8. At 10 m, or when only lamps hold it, it
                // just stops and drops its path.
                if (beamer != null && beamDist < UnlitSettings.PushRange)
                {
                    Vector3 away = transform.position - beamer.transform.position; away.y = 0f;
                    // This guards against a zero direction when standing on the beamer's spot by
                    // falling back to stepping backwards.
                    if (away.sqrMagnitude < 0.01f) away = -transform.forward;
                    if (NavMesh.SamplePosition(transform.position + away.normalized * 4f, out NavMeshHit nh, 3f, -1)) { agent.speed = 2.8f; SetDestinationToPosition(nh.position); }
                    else agent.speed = 0f;
                }
                else { agent.speed = 0f; if (agent.isOnNavMesh) agent.ResetPath(); moveTowardsDestination = false; }
                return;
            }

            // 3) Stepped back off: leave it a few seconds.
            if (backoff > 0f) { backoff -= dt; movingTowardsTargetPlayer = false; agent.speed = UnlitSettings.CreepSpeed; if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0); return; }

            // 4) Target the nearest player, dark or not.
            PlayerControllerB target = Horror.Nearest(transform.position, 70f);
            // With no player within 70 m it wanders at 60 % of creep speed, picking a random AI
            // node every 12 to 25 s; wanderT starts at 0, so the first pick is immediate.
            if (target == null)
            {
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
                agent.speed = UnlitSettings.CreepSpeed * 0.6f; movingTowardsTargetPlayer = false;
                wanderT -= dt;
                if (wanderT <= 0f && allAINodes != null && allAINodes.Length > 0) { wanderT = Random.Range(12f, 25f); SetDestinationToPosition(allAINodes[Random.Range(0, allAINodes.Length)].transform.position, true); }
                return;
            }
            float d2 = Vector3.Distance(target.transform.position, transform.position);
            // 5) Rush when the target's torch is off or dead and it can see them close by.
            bool rushable = !Horror.TorchLit(target) && d2 < UnlitSettings.RushRange && !Physics.Linecast(Center, target.gameplayCamera.transform.position, Horror.SightMask, QueryTriggerInteraction.Ignore);
            if (rushable)
            {
                // The roar and shake fire only on entering the rush state, not on every interval
                // during it.
                if (currentBehaviourStateIndex != 2) { SwitchToBehaviourState(2); RushClientRpc(); }
                agent.speed = UnlitSettings.RushSpeed;
            }
            else
            {
                if (currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
                agent.speed = UnlitSettings.CreepSpeed;
            }
            // Movement itself is left to the base class chasing targetPlayer.
            targetPlayer = target; movingTowardsTargetPlayer = true;
        }

        [ClientRpc]
        private void KillLampClientRpc(Vector3 at)
        {
            // The client-side search uses a 1.5 m radius around the position the server sent.
            var lamp = Horror.NearestLamp(at, 1.5f, false);
            if (lamp != null) StartCoroutine(KillLamp(lamp));
        }

        /// <summary>
        /// The lamp flickers and plays a sound, then turns off 0.7 s later. Animator exceptions are
        /// swallowed so the coroutine still finishes, and the null check covers a lamp destroyed
        /// during the wait.
        /// </summary>
        private IEnumerator KillLamp(Animator lamp)
        {
            try { lamp.SetTrigger("Flicker"); } catch { }
            var snd = MobAudio.Get("unlit_flicker");
            if (snd != null) AudioSource.PlayClipAtPoint(snd, lamp.transform.position, 0.7f * Plugin.MasterVolume);
            yield return new WaitForSeconds(0.7f);
            if (lamp != null) { try { lamp.SetBool("on", false); } catch { } }
        }

        [ClientRpc]
        private void RushClientRpc()
        {
            // The pitch is varied a little on each rush so repeated roars differ.
            Play("unlit_rush", 1.2f, Random.Range(0.92f, 1.05f));
            MobAI.Shake(transform.position, 6f, 16f);
        }

        /// <summary>
        /// No damage is dealt while held by light (state 1) or within 1.2 s of the last hit.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            base.OnCollideWithPlayer(other);
            if (isEnemyDead || contactCd > 0f || currentBehaviourStateIndex == 1) return;
            var player = MeetsStandardPlayerCollisionConditions(other);
            if (player == null) return;
            contactCd = 1.2f;
            int dmg = currentBehaviourStateIndex == 2 ? UnlitSettings.RushDamage : UnlitSettings.ContactDamage;
            Vector3 from = player.transform.position - transform.position; from.y = 0f;
            // A player at 60 health hit by a rush (70) is killed outright; one at 100 health hit
            // while it creeps (30) drops to 70 and is knocked back.
            if (dmg >= 100 || player.health - dmg <= 0) player.KillPlayer(from.normalized * 8f, true, CauseOfDeath.Mauling);
            else player.DamagePlayer(dmg, true, true, CauseOfDeath.Mauling, 0, false, from.normalized * 5f);
            // This is sent from whichever client detected the contact; RequireOwnership = false
            // allows that.
            HitSoundServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void HitSoundServerRpc()
        {
            HitSoundClientRpc();
            // Step back so it does not hit again the frame it connects.
            backoff = 3.5f; movingTowardsTargetPlayer = false;
            // It flees toward a far AI node, and for 3.5 s DoAIInterval keeps it out of the chase.
            var far = ChooseFarthestNodeFromPosition(transform.position, false, 0, false, 50, 20);
            if (far != null) SetDestinationToPosition(far.position, true);
        }

        [ClientRpc]
        private void HitSoundClientRpc()
        {
            Play("unlit_hit", 1f, Random.Range(0.9f, 1.1f), false);
            Play("unlit_hiss", 0.8f, 0.9f);
        }

        /// <summary>
        /// Every client that runs this plays the hiss, but HP is reduced only on the owner; at
        /// force 1 per hit, the default HP of 6 takes six hits.
        /// </summary>
        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            Play("unlit_hiss", 1f, Random.Range(1f, 1.2f));
            if (!IsOwner) return;
            enemyHP -= force;
            if (enemyHP <= 0) KillEnemyOnOwnerClient();
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            Play("unlit_hiss", 1.3f, 0.6f);
            // The scan node is updated on each client that runs KillEnemy.
            if (scan) scan.subText = "Gone.";
        }

        protected override void MobUpdate(float dt)
        {
            if (contactCd > 0f) contactCd -= dt;
            // TickJams runs every frame, even after death.
            Horror.TickJams();

            if (isEnemyDead)
            {
                // deadT reaches 1 after about 1.7 s (1 / 0.6), tipping the body 70°, sinking it
                // 1.2 and shrinking the model to 10 %.
                deadT = Mathf.MoveTowards(deadT, 1f, dt * 0.6f);
                rig.Pose(iBody, new Vector3(70f * deadT, 0f, 0f), new Vector3(0f, -1.2f * deadT, 0f));
                rig.model.localScale = Vector3.one * Mathf.Max(0.05f, 1f - deadT * 0.9f);
                return;
            }

            int s = currentBehaviourStateIndex;
            if (s != lastState)
            {
                if (s == 1 && lastState >= 0) Play("unlit_hiss", 0.6f, Random.Range(0.8f, 1f));
                lastState = s;
            }

            // Torches near it stutter while it is active.
            jamCd -= dt;
            // Every 0.25 s, torches of all players within JamRadius are jammed, with no same-area
            // check.
            if (jamCd <= 0f && UnlitSettings.JamRadius > 0f)
            {
                jamCd = 0.25f;
                foreach (var p in Horror.Players())
                {
                    var fl = Horror.Torch(p);
                    if (fl != null && Vector3.Distance(p.transform.position, transform.position) < UnlitSettings.JamRadius)
                        Horror.Jam(fl, 0.8f);
                }
            }

            // Near it a torch runs down faster.
            var lp = MobAI.LocalPlayer;
            // Drain applies only to the local player's own torch, within JamRadius or 6 m,
            // whichever is larger. It removes an extra (DrainMultiplier − 1) × dt / batteryUsage
            // of charge: with 3 and a batteryUsage of 100, that is 0.02 per second.
            if (lp != null && UnlitSettings.DrainMultiplier > 1f && Vector3.Distance(lp.transform.position, transform.position) < Mathf.Max(UnlitSettings.JamRadius, 6f))
            {
                var fl = Horror.Torch(lp);
                if (fl != null && fl.IsOwner && fl.insertedBattery != null && fl.insertedBattery.charge > 0f && fl.itemProperties != null && fl.itemProperties.batteryUsage > 0f)
                    fl.insertedBattery.charge = Mathf.Max(0f, fl.insertedBattery.charge - dt * (UnlitSettings.DrainMultiplier - 1f) / fl.itemProperties.batteryUsage);
            }

            breathCd -= dt;
            if (breathCd <= 0f) { breathCd = Random.Range(4.5f, 7f); Play("unlit_breath", 0.7f, Random.Range(0.85f, 1f)); }
            whisperCd -= dt;
            // The timer resets only when the local player is within 16 m, so a whisper plays as
            // soon as they come close. Random.Range(0, 4) picks one of four clips, numbered 0 to
            // 3.
            if (whisperCd <= 0f)
            {
                if (lp != null && Vector3.Distance(lp.transform.position, transform.position) < 16f)
                { whisperCd = Random.Range(9f, 18f); Play("unlit_whisper" + Random.Range(0, 4), 0.8f, Random.Range(0.9f, 1.05f)); }
            }

            // Its eyes come and go.
            eyeT -= dt;
            // The flag is false throughout a rush and otherwise true about a quarter of the time,
            // rerolled every 0.1 to 1.6 s.
            if (eyeT <= 0f) { eyeT = Random.Range(0.1f, 1.6f); rig.Swap("unlit_eye", "shadow", s != 2 && Random.value < 0.25f); }

            // Pose: it stays low, head up, the limbs do not quite sit right.
            Vector3 mv = transform.position - lastPos; lastPos = transform.position;
            // Speed comes from movement across the ground since the last frame, so the pose works
            // on clients that do not steer the agent.
            float spd = dt > 0f ? new Vector3(mv.x, 0f, mv.z).magnitude / dt : 0f;
            // walkAmt eases to 1 when moving faster than 0.2 and back to 0, taking a third of a
            // second either way.
            walkAmt = Mathf.MoveTowards(walkAmt, spd > 0.2f ? 1f : 0f, dt * 3f);
            walkPhase += dt * Mathf.Clamp(spd, 0f, 10f) * 1.1f;
            float sw = Mathf.Sin(walkPhase * Mathf.PI) * walkAmt;
            // While held by light the body trembles fast, at 47 rad/s with a ±3° swing.
            float jitter = s == 1 ? Mathf.Sin(Time.time * 47f) * 3f : 0f;
            float crouch = s == 2 ? 28f : 8f * walkAmt;
            rig.Pose(iBody, new Vector3(crouch + jitter + Mathf.Sin(Time.time * 2.1f) * 1.5f, 0f, sw * 4f));
            rig.Pose(iHead, new Vector3(s == 2 ? -25f : -6f, Mathf.Sin(Time.time * 0.7f) * 18f + jitter * 2f, Mathf.Sin(Time.time * 0.5f) * 10f));
            // The arms reach forward −70° in a rush and −20° while held, then swing opposite each
            // other with the gait.
            float arm = s == 2 ? -70f : s == 1 ? -20f : 0f;
            rig.Pose(iArmL, new Vector3(arm - 25f * sw, 0f, -8f));
            rig.Pose(iArmR, new Vector3(arm + 25f * sw, 0f, 8f));
            rig.Pose(iLegL, new Vector3(30f * sw, 0f, 0f));
            rig.Pose(iLegR, new Vector3(-30f * sw, 0f, 0f));
        }
    }
}
